/*
 * Keeps the app's settings (client id, bucket name and client secret) as indented JSON in a
 * per-user application data folder, and also provides a modal dialog that asks for a bucket name.
 * The client secret is only ever written as a base64 string protected with Windows DPAPI for the
 * current user. It is decrypted on each read of ClientSecret. Load and Save create the folder when
 * needed. Load falls back to an empty config on any failure, and Save ignores failures. The dialog
 * returns trimmed text or null.
 */
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GSpaceWinApp
{
    internal class AppConfig
    {
        // keep these non-sensitive in JSON
        public string? ClientId { get; set; }
        public string? BucketName { get; set; }

        // store encrypted base64 string for client secret
        public string? ClientSecretEncrypted { get; set; }

        // runtime-only property (not serialized). Use [JsonIgnore] so it will be
        // ignored by the System.Text.Json serializer when saving.
        [JsonIgnore]
        public string? ClientSecret
        {
            // Each read decrypts again. Null comes back when nothing is stored, or when base64
            // decoding or unprotecting throws, for example when the file was written under another
            // Windows user account.
            get
            {
                if (string.IsNullOrEmpty(ClientSecretEncrypted)) return null;
                try
                {
                    byte[] protectedBytes = Convert.FromBase64String(ClientSecretEncrypted);
                    byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch
                {
                    return null;
                }
            }
            // Null or "" clears the stored secret. Any other value is UTF-8 encoded, protected for
            // the current user and kept as base64 so it serializes as a plain JSON string. If
            // protecting fails, the stored secret is cleared.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    ClientSecretEncrypted = null;
                    return;
                }

                try
                {
                    byte[] plain = Encoding.UTF8.GetBytes(value);
                    byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                    ClientSecretEncrypted = Convert.ToBase64String(protectedBytes);
                }
                catch
                {
                    ClientSecretEncrypted = null;
                }
            }
        }

        // fixed location and file name
        private static string ConfigFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GSpaceWinApp");

        /// <summary>
        /// Resolves to ApplicationData\GSpaceWinApp\config.json for the current user.
        /// </summary>
        private static string ConfigPath => Path.Combine(ConfigFolder, "config.json");

        // Load/save use fixed path
        public static AppConfig Load()
        {
            // Any exception, such as an unreadable file or malformed JSON, yields a fresh default
            // instance, so callers never receive null.
            try
            {
                if (!Directory.Exists(ConfigFolder))
                    Directory.CreateDirectory(ConfigFolder);

                if (!File.Exists(ConfigPath))
                    return new AppConfig();  // returns empty config if missing

                string json = File.ReadAllText(ConfigPath);
                // Deserialize returns null when the file holds the JSON literal null, hence the
                // fallback.
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        public void Save()
        {
            try
            {
                if (!Directory.Exists(ConfigFolder))
                    Directory.CreateDirectory(ConfigFolder);

                // Only ClientId, BucketName and ClientSecretEncrypted are written; JsonIgnore
                // keeps the decrypted ClientSecret out of the file.
                string json = JsonSerializer.Serialize(
                    this,
                    new JsonSerializerOptions { WriteIndented = true });

                // Replaces the whole file. Any exception is discarded, so callers get no signal
                // when nothing was written.
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }
    }

    // Small reusable modal dialog for entering a bucket name
    public class BucketNameDialog : Form
    {
        private TextBox txt;
        private Button okBtn, cancelBtn;

        /// <summary>
        /// Private, so instances are created only through ShowDialogGetName.
        /// </summary>
        private BucketNameDialog(string initial)
        {
            Text = "Enter Bucket Name";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Width = 400;
            Height = 140;

            txt = new TextBox { Left = 12, Top = 12, Width = 360 };
            txt.Text = initial ?? string.Empty;
            Controls.Add(txt);

            // Setting DialogResult on the buttons makes a click close the dialog with that result,
            // with no handler needed.
            okBtn = new Button { Text = "OK", Left = 216, Width = 75, Top = 48, DialogResult = DialogResult.OK };
            cancelBtn = new Button { Text = "Cancel", Left = 297, Width = 75, Top = 48, DialogResult = DialogResult.Cancel };
            Controls.Add(okBtn);
            Controls.Add(cancelBtn);

            // Enter acts as OK and Esc acts as Cancel.
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
        }

        public static string? ShowDialogGetName(IWin32Window owner, string initial)
        {
            // The text must be read before the using scope ends and disposes the form.
            using var dlg = new BucketNameDialog(initial);
            var result = dlg.ShowDialog(owner);
            if (result == DialogResult.OK)
            {
                // Whitespace-only input trims to "" and returns null, the same as Cancel.
                var val = dlg.txt.Text?.Trim();
                return string.IsNullOrEmpty(val) ? null : val;
            }
            return null;
        }
    }
}
