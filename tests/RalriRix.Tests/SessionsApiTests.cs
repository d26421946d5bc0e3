/*
 * Tests for the Sessions API against the test service from ApiTestBase. Each test calls a Sessions
 * method and then checks two places: the service's store, which holds users and
 * session-to-username entries, and the process-wide AppInfo singleton. Login tests run through
 * LoginType. LoginType subscribes to the static OnLogin event for one call and always unsubscribes
 * afterwards.
 */
using System;
using System.Threading.Tasks;
using RalriRix.API;
using Xunit;

namespace RalriRix.Tests
{
    public class SessionsApiTests : ApiTestBase
    {
        /// <summary>Runs a login that must succeed and returns the type its OnLogin event gave.</summary>
        private static async Task<string> LoginType(Func<Task<Sessions.SessionStatus>> login)
        {
            string loginType = null;
            // OnLogin is static, so the handler is removed in finally. Otherwise it would stay
            // subscribed after a failed assertion and capture events from later tests.
            Sessions.LoginHandler onLogin = (type, e) => loginType = type;
            Sessions.OnLogin += onLogin;
            try
            {
                // The login is awaited inside the try, so the handler is attached before the event
                // can fire.
                Assert.Equal(Sessions.SessionStatus.Normal, await login());
            }
            finally
            {
                Sessions.OnLogin -= onLogin;
            }
            return loginType;
        }

        [Fact]
        public async Task LoginStoresTheSessionAndTheServiceUsername()
        {
            var user = NewUser();

            // Logging in with the upper-cased username must still succeed. The session and AppInfo
            // both end up with the stored spelling, not the typed one.
            Assert.Equal("normal", await LoginType(() => Sessions.Login(user.Username.ToUpperInvariant(), Password)));

            Assert.Equal(user.Username, svc.Store.Sessions[AppInfo.Instance.SessionID]);
            Assert.Equal(user.Username, AppInfo.Instance.Username);
        }

        [Fact]
        public async Task FacebookLoginStoresTheSession()
        {
            var user = NewUser();
            // The Facebook id is set on the stored user after creation, and FacebookLogin must
            // find the user by it.
            user.FacebookId = "fb-1001";

            Assert.Equal("facebook", await LoginType(() => Sessions.FacebookLogin("fb-1001", "fb-token")));

            Assert.Equal(user.Username, svc.Store.Sessions[AppInfo.Instance.SessionID]);
            Assert.Equal(user.Username, AppInfo.Instance.Username);
        }

        [Fact]
        public async Task SignUpCreatesTheUserAndLogsIn()
        {
            var name = NewName();

            // The date of birth 2001-03-07 is expected back as "2001-3-7", without zero padding,
            // and gender 2 as the string "2".
            Assert.Equal(Sessions.SignUpStatus.Normal, await Sessions.SignUp(name, name + "@mail.example", Password, "Ann", "Lee", new DateTime(2001, 3, 7), 2));

            var user = svc.Store.Users[name];
            Assert.Equal((name + "@mail.example", Password, "Ann", "Lee", "2001-3-7", "2"),
                (user.Email, user.Password, user.FirstName, user.LastName, user.Dob, user.Gender));
            Assert.Equal(name, svc.Store.Sessions[AppInfo.Instance.SessionID]);
            Assert.Equal((name, user.Email), (AppInfo.Instance.Username, AppInfo.Instance.Email));
        }

        [Fact]
        public async Task FacebookSignUpCreatesTheUserAndLogsIn()
        {
            var name = NewName();

            Assert.Equal(Sessions.SignUpStatus.Normal, await Sessions.FacebookSignUp(name, name + "@mail.example", "fb-1002", "fb-token", "Ann", "Lee"));

            var user = svc.Store.Users[name];
            // A Facebook sign-up stores no password: the stored Password must be null.
            Assert.Equal(("fb-1002", null, name + "@mail.example"), (user.FacebookId, user.Password, user.Email));
            Assert.Equal(name, svc.Store.Sessions[AppInfo.Instance.SessionID]);
            Assert.Equal((name, user.Email), (AppInfo.Instance.Username, AppInfo.Instance.Email));
        }

        [Fact]
        public async Task ObtainPhoneNumberStoresTheNewNumber()
        {
            // The user starts without a phone number, so ObtainPhoneNumber has one to assign.
            var user = SignIn(phone: false);

            await Sessions.ObtainPhoneNumber("646");

            // "646" acts as a prefix: the assigned number only has to start with it. AppInfo must
            // hold the same number as the store.
            Assert.StartsWith("646", user.Phone);
            Assert.Equal(user.Phone, AppInfo.Instance.PhoneNumber);
        }

        [Fact]
        public async Task ReleasePhoneNumberClearsTheNumber()
        {
            var user = SignIn();

            await Sessions.ReleasePhoneNumber();

            Assert.Null(user.Phone);
            Assert.Null(AppInfo.Instance.PhoneNumber);
        }

        [Fact]
        public async Task GetAvailableUsernameReturnsTheSuggestion()
        {
            NewUser(name: "ann.lee");

            // "ann.lee" is taken, so the lower-cased request "ann.lee" gets the suffix 1.
            Assert.Equal("ann.lee1", await Sessions.GetAvailableUsername("Ann.Lee"));
        }

        [Fact]
        public async Task ForgotPasswordIsAcceptedForAKnownEmail()
        {
            var user = NewUser();

            await Sessions.ForgotPassword(user.Email);
            // The store records that a reset was asked for; the call itself returns nothing to
            // check.
            Assert.True(user.PasswordResetAsked);
        }
    }
}
