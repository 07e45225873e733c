/*
 * Collects an OAuth client ID and secret and a bucket name, keeps them in AppConfig, and runs
 * Google's installed-app authorization flow. The constructor fills the fields from a config loaded
 * once, and ChooseBucket and SignInAsync both write to that same instance and save it. SignInAsync
 * uses Google's own endpoints, or endpoints under GSPACE_SIGNIN_URL when that is set. It then
 * authorizes through a token store named "token_store" and a receiver that opens the browser with
 * xdg-open under Mono, and it reports the outcome in the status label.
 */
using System.Diagnostics;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;

namespace GSpaceWinApp
{
    // Main window: client ID and secret, bucket name and sign-in
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once when the form is built and shared by both handlers, so each save also writes
        /// the values the other handler set.
        /// </summary>
        private readonly AppConfig config = AppConfig.Load();
        internal TextBox clientIdTxt, secretTxt;
        internal Label bucketLbl, statusLbl;
        internal Button bucketBtn, signInBtn;

        public MainForm()
        {
            Text = "GSpaceWinApp";
            Width = 420;
            Height = 210;

            Controls.Add(new Label { Text = "Client ID", Left = 12, Top = 15, Width = 85 });
            clientIdTxt = new TextBox { Left = 100, Top = 12, Width = 290, Text = config.ClientId };
            Controls.Add(clientIdTxt);

            Controls.Add(new Label { Text = "Client secret", Left = 12, Top = 45, Width = 85 });
            // The secret is masked, but it is filled in from the saved config.
            secretTxt = new TextBox { Left = 100, Top = 42, Width = 290, UseSystemPasswordChar = true, Text = config.ClientSecret };
            Controls.Add(secretTxt);

            Controls.Add(new Label { Text = "Bucket", Left = 12, Top = 75, Width = 85 });
            // A label, not a text box, so the bucket name changes only through the dialog.
            bucketLbl = new Label { Left = 100, Top = 75, Width = 205, Text = config.BucketName };
            bucketBtn = new Button { Text = "Bucket...", Left = 315, Top = 70, Width = 75 };
            bucketBtn.Click += (s, e) => ChooseBucket();
            Controls.Add(bucketLbl);
            Controls.Add(bucketBtn);

            signInBtn = new Button { Text = "Sign in", Left = 100, Top = 105, Width = 75 };
            // The handler awaits the sign-in, so the status label is set after authorization
            // finishes.
            signInBtn.Click += async (s, e) => await SignInAsync();
            statusLbl = new Label { Text = "Not signed in", Left = 12, Top = 140, Width = 380 };
            Controls.Add(signInBtn);
            Controls.Add(statusLbl);
        }

        private void ChooseBucket()
        {
            // The dialog returns null on Cancel or a blank name, and the trimmed name otherwise;
            // an empty string is passed when no bucket is saved yet.
            var name = BucketNameDialog.ShowDialogGetName(this, config.BucketName ?? string.Empty);
            if (name == null) return;
            config.BucketName = name;
            config.Save();
            bucketLbl.Text = name;
        }

        private async Task SignInAsync()
        {
            // The typed values are saved before signing in, so they persist even if authorization
            // fails.
            config.ClientId = clientIdTxt.Text;
            config.ClientSecret = secretTxt.Text;
            config.Save();

            // GSPACE_SIGNIN_URL points sign-in at a stand-in for Google's servers (see stubs/)
            var url = Environment.GetEnvironmentVariable("GSPACE_SIGNIN_URL");
            var init = url == null ? new GoogleAuthorizationCodeFlow.Initializer() : new SignInInitializer(url);
            // Set after the initializer is chosen, so both kinds of initializer get the secrets.
            init.ClientSecrets = new ClientSecrets { ClientId = config.ClientId, ClientSecret = config.ClientSecret };
            try
            {
                // Asks for read-write Cloud Storage access and keeps the token under the key
                // "user" in the "token_store" store.
                await GoogleWebAuthorizationBroker.AuthorizeAsync(init,
                    new[] { "https://www.googleapis.com/auth/devstorage.read_write" }, "user",
                    CancellationToken.None, new ProtectedFileDataStore("token_store"), new BrowserCodeReceiver());
                statusLbl.Text = "Signed in";
            }
            catch (Exception ex)
            {
                // On failure the exception message replaces the status text.
                statusLbl.Text = ex.Message;
            }
        }
    }

    // Google's flow with its sign-in and token endpoints under another URL
    internal class SignInInitializer : GoogleAuthorizationCodeFlow.Initializer
    {
        /// <summary>
        /// The base constructor takes the authorization, token and revoke URLs in that order.
        /// </summary>
        public SignInInitializer(string url) : base(url + "/auth", url + "/token", url + "/revoke") { }
    }

    // Mono can't shell-execute a URL: start the browser as xdg-open there
    internal class BrowserCodeReceiver : LocalServerCodeReceiver
    {
        protected override bool OpenBrowser(string url)
        {
            // Type.GetType("Mono.Runtime") is non-null only on Mono; other runtimes use the base
            // behaviour.
            if (Type.GetType("Mono.Runtime") == null) return base.OpenBrowser(url);
            // The URL is quoted so its query string reaches xdg-open as one argument; true is
            // returned without checking the process.
            Process.Start("xdg-open", "\"" + url + "\"");
            return true;
        }
    }
}
