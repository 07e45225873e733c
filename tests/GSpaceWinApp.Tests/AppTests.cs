/*
 * xUnit tests for settings persistence, the bucket name dialog, the token store used with Google's
 * flow, and a full sign-in from the main window. The sign-in test runs against a local sign-in
 * server started from a Python script. Parallel runs are turned off because the tests change
 * process-wide environment variables. The static constructor points XDG_CONFIG_HOME at a new
 * temporary folder, so on Mono the ApplicationData folder resolves there for every test.
 */
using System.Diagnostics;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSpaceWinApp.Tests
{
    public class AppTests
    {
        // keep off the user's own settings and tokens (Mono's ApplicationData)
        static AppTests()
        {
            // The GUID gives each test run its own empty folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "gspace-tests-" + Guid.NewGuid()));
        }

        /// <summary>
        /// With the default empty file name, the result is the folder path itself.
        /// </summary>
        private static string AppData(string folder, string file = "") =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder, file);

        [Fact]
        public void SettingsComeBackWithTheSecretOnlyEncrypted()
        {
            // Round trip: the three values come back unchanged, and the secret must not appear as
            // plain text in the saved file.
            new AppConfig { ClientId = "id-1", BucketName = "bucket-1", ClientSecret = "secret-1" }.Save();
            var loaded = AppConfig.Load();
            Assert.Equal(("id-1", "bucket-1", "secret-1"), (loaded.ClientId, loaded.BucketName, loaded.ClientSecret));
            Assert.DoesNotContain("secret-1", File.ReadAllText(AppData("GSpaceWinApp", "config.json")));

            // A corrupt file makes Load return a config with no client ID rather than throw.
            File.WriteAllText(AppData("GSpaceWinApp", "config.json"), "{ not json");
            Assert.Null(AppConfig.Load().ClientId);
        }

        [Theory]
        [InlineData("  name  ", DialogResult.OK, "name")]
        [InlineData("   ", DialogResult.OK, null)]
        [InlineData("name", DialogResult.Cancel, null)]
        public void BucketNameDialogGivesTheTrimmedNameOnlyOnOk(string typed, DialogResult button, string? expected)
        {
            // ShowDialog blocks, so the timer ticks inside the dialog's message loop, checking
            // every 100 ms until the dialog is open.
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.OfType<BucketNameDialog>().FirstOrDefault();
                if (dlg == null) return;
                timer.Stop();
                dlg.Controls.OfType<TextBox>().Single().Text = typed;
                // The button is found by its DialogResult; for example "  name  " with OK gives
                // "name", while "   " with OK gives null.
                dlg.Controls.OfType<Button>().Single(b => b.DialogResult == button).PerformClick();
            };
            timer.Start();
            Assert.Equal(expected, BucketNameDialog.ShowDialogGetName(null!, "old"));
        }

        /// <summary>
        /// A new flow on each call, so each load reads from disk rather than from an earlier
        /// instance.
        /// </summary>
        private static GoogleAuthorizationCodeFlow Flow() => new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = new ClientSecrets { ClientId = "id-1", ClientSecret = "secret-1" },
            DataStore = new ProtectedFileDataStore("test_tokens")
        });

        [Fact]
        public async Task TokensLoadBackForGooglesFlowStoredEncryptedAndCorruptedReadsAsNone()
        {
            // The file the store writes for the key "user".
            var file = AppData("GBucketWinApp", "test_tokens/user");
            await Flow().DataStore.StoreAsync("user", new TokenResponse { AccessToken = "access-1", RefreshToken = "refresh-1" });
            Assert.DoesNotContain("access-1", File.ReadAllText(file));
            var token = await Flow().LoadTokenAsync("user", default);
            Assert.Equal(("access-1", "refresh-1"), (token.AccessToken, token.RefreshToken));
            await Flow().DeleteTokenAsync("user", default);
            Assert.Null(await Flow().LoadTokenAsync("user", default));

            // Plain text in place of the stored data must read back as no token.
            File.WriteAllText(file, "not encrypted");
            Assert.Null(await Flow().LoadTokenAsync("user", default));
            await Flow().DataStore.ClearAsync();
            // Clearing the store leaves its folder with no files.
            Assert.Empty(Directory.GetFiles(AppData("GBucketWinApp", "test_tokens")));
        }

        [Fact]
        public void SignInFromTheMainWindowStoresAToken()
        {
            // Walks five folders up from the test output directory to reach stubs.
            var stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs");
            using var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, "signin_server.py"))
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The server prints its port as its first output line, and ReadLine waits for it.
                Environment.SetEnvironmentVariable("GSPACE_SIGNIN_URL", "http://127.0.0.1:" + server.StandardOutput.ReadLine());
                // Putting stubs first on PATH makes the xdg-open that BrowserCodeReceiver starts
                // on Mono resolve there.
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
                using var form = new MainForm();
                form.Show();
                form.clientIdTxt.Text = "id-1";
                form.secretTxt.Text = "secret-1";
                form.signInBtn.PerformClick();
                // Up to 200 rounds of 50 ms (about 10 seconds), pumping messages so the sign-in
                // continuation can set the status.
                for (var i = 0; i < 200 && form.statusLbl.Text != "Signed in"; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal("Signed in", form.statusLbl.Text);
                Assert.True(File.Exists(AppData("GBucketWinApp", "token_store/user")));
            }
            finally
            {
                // Killed in finally so the server stops even when an assertion fails.
                server.Kill();
            }
        }
    }
}
