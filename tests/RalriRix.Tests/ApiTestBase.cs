using System;
using System.Threading.Tasks;
using MessagingService;
using RalriRix.API;
using Xunit;

namespace RalriRix.Tests
{
    /// <summary>
    /// Starts a messaging service for each test and points the client at it, logged out. The
    /// static events that the program's analytics joins get no-op handlers once, as in the program.
    /// </summary>
    public abstract class ApiTestBase : IDisposable
    {
        protected const string Password = "secret1";
        private static string clientSecret;
        protected readonly MessagingServiceHost svc;

        protected ApiTestBase()
        {
            TestEnvironment.Init();
            if (clientSecret == null)
            {
                clientSecret = AppInfo.Instance.ClientSecret;
                Sessions.OnLogin += (t, e) => { };
                Sessions.OnSignUp += (t, e) => { };
                Sessions.OnLogout += e => { };
                Sessions.OnPhoneNumberObtained += (s, e) => { };
                Sessions.OnPhoneNumberReleased += e => { };
                Users.OnContactRenamed += (s, e) => { };
                Users.OnGroupRenamed += (s, e) => { };
                Users.OnGroupCreated += (s, e) => { };
            }
            svc = MessagingServiceHost.Start("http://127.0.0.1:0");
            AppInfo.Instance.testURL = svc.ApiBaseUrl;
            AppInfo.Instance.Environment = "test";
            LogOut();
        }

        public void Dispose()
        {
            LogOut();
            svc.Dispose();
        }

        private static void LogOut()
        {
            AppInfo.Instance.ClientSecret = clientSecret;
            AppInfo.Instance.PhoneNumber = null;
            AppInfo.Instance.Username = null;
            AppInfo.Instance.SessionID = null;
        }

        protected static string NewName()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>A fresh user of the service (password "secret1"), with a number if asked.</summary>
        protected User NewUser(bool phone = false, string name = null)
        {
            name = name ?? NewName();
            var user = new User { Username = name, Email = name + "@mail.example", Password = Password, FirstName = "Ann", LastName = "Lee" };
            if (phone)
            {
                user.Phone = user.SipUsername = svc.Store.NewNumber("212");
                user.SipPassword = "sip-secret";
            }
            svc.Store.Users[name] = user;
            return user;
        }

        /// <summary>The client logged in as a fresh user, as after Login (and Fetch, with a number).</summary>
        protected User SignIn(bool phone = true)
        {
            var user = NewUser(phone);
            AppInfo.Instance.Username = user.Username;
            AppInfo.Instance.PhoneNumber = user.Phone;
            AppInfo.Instance.SessionID = svc.Store.NewSession(user);
            return user;
        }
    }
}
