// The tray's own sign-in (SignInForm as TrayApp.ShowSignIn opens it) against the stand-in server.
using System;
using System.Linq;
using System.Net;
using WelreNix.PsaTray;
using Xunit;

namespace Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInApprovedInTheBrowserStoresTheKey()
        {
            // With a test folder and this switch the sign-in window starts by itself once shown.
            Environment.SetEnvironmentVariable("LANSAVEL_TRAY_TEST_SIGNIN", "1");
            try
            {
                using (var stub = new StubHost(new { user = new { name = "Jo Tech" }, keys = new string[0] }))
                using (var tray = new TrayHost(stub, signedIn: false))
                {
                    // A plain start without a key opens the sign-in window, which asks the stand-in for a code.
                    Assert.True(Temp.WaitFor(() => stub.Requests("/lansavel/tray/start").Count == 1, 15000), "no sign-in start");
                    SignInForm form = tray.Forms<SignInForm>().Single();
                    string approve = "";
                    Assert.True(Temp.WaitFor(() => (approve = tray.Ui(() => TrayHost.Get<string>(form, "approveUrl"))) != ""));
                    Assert.StartsWith(stub.Url + "/", approve);
                    Assert.Equal("telrezo", stub.Bodies("/lansavel/tray/start")[0]["kind"]);

                    // The person approves the code in their browser.
                    new WebClient().DownloadString(approve);

                    Assert.True(Temp.WaitFor(() => tray.SavedSettings().Key != "", 15000), "no key stored");
                    Settings saved = tray.SavedSettings();
                    Assert.StartsWith("k-", saved.Key);
                    Assert.DoesNotContain(saved.Key, System.IO.File.ReadAllText(System.IO.Path.Combine(tray.Home, "settings.json")));
                    Assert.Equal("Jo Tech", saved.UserName);
                    Assert.Equal(stub.Url, saved.Server);
                    Assert.True(Temp.WaitFor(() => (tray.LastBalloon ?? "").Contains("Signed in as Jo Tech")), tray.LastBalloon);
                    Assert.Empty(tray.Forms<SignInForm>());
                    // The new key is one the stand-in accepts: the poll that follows is answered.
                    Assert.Contains("Signed in as Jo Tech", tray.Ui(() => { TrayHost.Call(tray.App, "BuildMenu"); return tray.Menu.Items[0].Text; }));
                    Assert.True(Temp.WaitFor(() => stub.Requests("/hgpsa/tray/status").Any(r => (bool)r["auth"])));
                }
            }
            finally { Environment.SetEnvironmentVariable("LANSAVEL_TRAY_TEST_SIGNIN", null); }
        }
    }
}
