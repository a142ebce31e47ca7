/*
 * Drives the Android sign-in, settings, teams and update screens through a Phone, which takes
 * scripted commands such as tap, type, row and menu, then checks what the screens show together
 * with the Session and server state behind them. Each test builds its own Phone in a using block,
 * so it is disposed when the test ends. The Phone collection groups these tests, and xUnit runs
 * the tests of one collection one at a time. Assert checks effects that are already in place after
 * a command; Until waits for effects that depend on the server.
 */
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Preferences;
using Android.Widget;
using Jalvotec.Core;
using Jalvotec.Droid;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// Sign-in, settings and teams screens on the Device against the server.
    /// </summary>
    [Collection("Phone")]
    public class AccountScreensTests
    {
        /// <summary>
        /// Looks a view up by its resource name through IdOf, takes .Value, so the name must
        /// resolve, and casts the view to TextView, so a view of another kind fails the cast.
        /// </summary>
        private static string Text(string id) => ((TextView)AndroidHost.FindView(AndroidHost.IdOf(id).Value)).Text;

        [Fact]
        public void SignInWithAGoodPasswordOpensTheConversations()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            Assert.True(phone.Session.IsLoggedIn);
            // Checks that the login screen has left the back stack, not merely been covered by the
            // conversations screen.
            Assert.DoesNotContain(AndroidHost.BackStack, a => a is LoginActivity);
        }

        [Fact]
        public void WrongPasswordAndEmptyEmailShowTheirMessages()
        {
            using var phone = new Phone();
            // An empty email is rejected on the device, so the message is checked at once and no
            // login attempt is left running.
            phone.Do("tap loginButton");
            Assert.Equal("Please enter a valid email address.", Text("loginMessage"));
            Assert.False(phone.Session.IsLoggingIn);

            phone.Do("type loginEmail anna@example.com");
            phone.Do("type loginPassword wrong-pass");
            phone.Do("tap loginButton");
            // A wrong password is refused only after a server round trip, so the test waits for
            // the message, and the login screen stays on top.
            phone.Until(() => Text("loginMessage") == "Wrong email or password.", "the message shows");
            Assert.IsType<LoginActivity>(phone.Top);
        }

        [Fact]
        public void EnterprisePageSignsIn()
        {
            using var phone = new Phone();
            phone.Do("type loginEmail carol@acme.example");
            // The method spinner appears only some time after the email is typed, so the test
            // waits for it before choosing row 1.
            phone.Until(() => phone.View<Spinner>("loginMethod").Visibility == Android.Views.ViewStates.Visible, "the enterprise method shows");
            phone.Do("row loginMethod 1");
            phone.Do("tap loginButton");
            Assert.IsType<EnterpriseLoginActivity>(phone.Top);

            var page = phone.OffThread(() => new HttpClient().GetStringAsync(phone.View<Android.Webkit.WebView>("webview").Url).Result);
            // Opening that link in the web view is what ends the enterprise sign-in, checked by
            // the wait below.
            phone.Do("open webview " + Regex.Match(page, "href=\"(jalvotec://[^\"]+)\"").Groups[1].Value);

            phone.Until(() => phone.Top is ConversationsActivity && phone.Session.SelfAccountId == Carol, "carol is signed in");
        }

        [Fact]
        public void RestartStaysSignedIn()
        {
            using var phone = new Phone();
            phone.SignIn("bob@example.com", "bob-pass");

            // Starts the app again over the same folder, so the second run starts from whatever
            // the first run stored.
            phone.Start(phone.Folder);

            phone.Until(() => phone.Session.IsLoggedIn && phone.Top is ConversationsActivity, "bob is still signed in");
            Assert.DoesNotContain(AndroidHost.BackStack, a => a is LoginActivity);
        }

        [Fact]
        public void SettingsChangeTheNameTheSoundAndADefaultNoiseLevel()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu openSettings");
            // The version line has the form "v VERSION (REV)", built from the two Configuration
            // constants.
            Assert.Equal("v " + Configuration.VERSION + " (" + Configuration.REV + ")", Text("VersionView"));

            // Settings rows are tapped by their visible labels, so renaming a label breaks these
            // steps.
            phone.Do("tap Display name");
            phone.Do("type valueEditableText Anna Ames");
            phone.Do("done valueEditableText");
            phone.Do("tap Sound");
            phone.Do("tap Unrestricted rooms");
            phone.Do("tap Watch");

            // The name is checked in the roster, which gets it back from the server, not in the
            // edit field.
            phone.Until(() => phone.Session.RosterItemManager.CurrentAccount.Name == "Anna Ames", "the new name comes back");
            // The default passed here is true, so reading false proves the sound switch was
            // written to the shared preferences.
            Assert.False(PreferenceManager.GetDefaultSharedPreferences(Application.Context).GetBoolean("notificationSound", true));
            // A separate session signed in as Anna reads the noise level from the server, proving
            // the setting left this device.
            var otherDevice = phone.OffThread(() => SignedIn(phone.Fixture.NewSession(), "anna@example.com", "anna-pass"));
            phone.Until(() => otherDevice.SettingsController.UnrestrictedNoiseLevel == NoiseLevel.Watch, "the level reaches the server");
        }

        [Fact]
        public void EmailAndPasswordChangeOnlyWithTheCurrentPassword()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu openSettings");

            phone.Do("tap New password");
            phone.Do("type valueEditableText better-pass");
            phone.Do("done valueEditableText");
            // A wrong current password is typed, so the server must refuse the password change.
            phone.Do("type editText wrong-pass");
            phone.Do("tap confirm_button");
            // The refusal shows as a toast whose text starts with this prefix, spelling included.
            phone.Until(() => AndroidHost.Toasts.Any(t => t.Text.StartsWith("An error occured")), "the refusal shows");

            phone.Do("tap Email");
            phone.Do("type valueEditableText ann@example.com");
            phone.Do("done valueEditableText");
            phone.Do("type editText anna-pass");
            phone.Do("tap confirm_button");
            // The confirmation must be an open dialog that shows the new address in parentheses.
            phone.Until(() => AndroidHost.TopDialog != null && AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().Any(v => v.Text.Contains("(ann@example.com)")), "the confirmation shows");

            // The server now maps the new email to Anna's account.
            Assert.Equal(Anna, phone.Fixture.Server.State.AccountIdByEmail("ann@example.com"));
            // Logging in with the new email and the refused password must fail, proving the
            // password change did not go through.
            Assert.Equal(LoginError.BadCredentials, phone.OffThread(() => Login(phone.Fixture.NewSession(), "ann@example.com", "better-pass")));
        }

        [Fact]
        public void SignOutReturnsToTheLogin()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu openSettings");

            // Signing out from the settings menu must lead back to the login screen and clear the
            // session's logged-in state.
            phone.Do("menu SignOutMenuItem");

            phone.Until(() => phone.Top is LoginActivity, "the login shows");
            Assert.False(phone.Session.IsLoggedIn);
        }

        [Fact]
        public void CollapsedTeamsRoomsLeaveTheList()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu openTeams");
            var teams = phone.View<ListView>("research_activity_listview");
            // Waits until both team rows are bound before looking for one by its text.
            phone.Until(() => AndroidHost.Rows(teams).Count == 2, "the teams show");

            // The row is found by its "Acme" text, so the test does not depend on row order; the
            // test expects this tap to collapse that team.
            phone.Do("row research_activity_listview " + AndroidHost.Rows(teams).ToList()
                .FindIndex(r => AndroidHost.AllViews(r).OfType<TextView>().Any(v => v.Text == "Acme")));
            phone.Do("up");

            // GetItemById can return null; with ?. the comparison is then false, so the wait goes
            // on until the room exists and is hidden.
            phone.Until(() => phone.Session.RosterItemManager.GetItemById(News)?.IsVisible == false && phone.Top is ConversationsActivity, "news is hidden");
            // The query is lazy, so each Contains below reads the rows again.
            var rooms = AndroidHost.Rows(phone.View<ListView>("rosterList")).SelectMany(r => AndroidHost.AllViews(r).OfType<TextView>()).Select(v => v.Text);
            Assert.Contains("general", rooms);
            Assert.DoesNotContain("news", rooms);
        }

        [Fact]
        public void UpdateReminderIsOfferedOnTheNextStart()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            // Commit writes the stored reminder version before the restart, so the next start
            // finds it.
            Application.Context.GetSharedPreferences("UpdateChecker", FileCreationMode.Private).Edit()
                .PutString(UpdateOfferingActivity.RemindKey, "9.0.0").Commit();

            phone.Start(phone.Folder);

            phone.Until(() => phone.Top is UpdateOfferingActivity, "the offer shows on top");
            Assert.Contains("9.0.0", Text("offer_update_text"));
            phone.Do("tap Update");
            Assert.Contains(AndroidHost.ExternalRequests, r => r.Intent.Action == Intent.ActionView && r.Intent.Data.ToString().StartsWith("market://"));
        }
    }
}
