/*
 * Static wrappers over the account and session endpoints of a remote HTTP service, built on the
 * POST, PUT and DELETE helpers inherited from APIBase. Login and sign-up calls send form fields,
 * map the HTTP status or the `error_code` field of the JSON reply to a status enum, and on success
 * write the session id and username into the shared `AppInfo.Instance` before raising a static
 * event. The phone-number calls need that session id and build their URL from the stored username,
 * so they only work after a login or sign-up. Login refuses while a session id is held, so Logout,
 * which clears that state, the local database and the view models, must come in between.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RalriRix.API
{
    /// <summary>
    /// Holds no state of its own: every member is static, and the session lives in
    /// `AppInfo.Instance`.
    /// </summary>
    class Sessions : API.APIBase
    {
        #region Login

        /// <summary>
        /// Login and FacebookLogin choose these values from the HTTP status code, not from the
        /// reply body.
        /// </summary>
        public enum SessionStatus
        {
            InvalidUsername = 0,
            InvalidPassword = 1,
            Normal = 2,
        }

        /// <summary>
        /// The `type` argument is "normal" or "facebook", naming the path that raised the event.
        /// </summary>
        public delegate void LoginHandler(string type, EventArgs args);

        public static event LoginHandler OnLogin;

        /// <summary>
        /// Posts the credentials as form fields to "sessions". A 200 reply is parsed for `id` and
        /// `username`. A 404 gives InvalidUsername, and a 400 or 401 gives InvalidPassword.
        /// </summary>
        public static async Task<SessionStatus> Login(string username, string password)
        {
            // Throws ArgumentException while a session id is stored, so a second login needs
            // Logout first.
            if (AppInfo.Instance.SessionID != null)
                throw new ArgumentException("Error: Already logged into session " + AppInfo.Instance.SessionID);

            const string url = "sessions";
            var data = new Dictionary<string, string>();
            data.Add("username", username);
            data.Add("password", password);

            var response = await POST(url, data);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    string content = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(content);
                    AppInfo.Instance.SessionID = json.id;
                    AppInfo.Instance.Username = json.username;
                    // Saved before the event is raised, so handlers already see the stored
                    // session.
                    AppInfo.Instance.Save();
                    OnLogin("normal", new EventArgs());

                    return SessionStatus.Normal;
                case HttpStatusCode.NotFound:
                    return SessionStatus.InvalidUsername;
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    return SessionStatus.InvalidPassword;
                // For an unlisted code, EnsureSuccessStatusCode throws on anything outside 2xx
                // (e.g. 500). Another 2xx such as 204 returns Normal and fires OnLogin, but
                // nothing is read from the body, so SessionID stays null.
                default:
                    response.EnsureSuccessStatusCode();
                    OnLogin("normal", new EventArgs());
                    return SessionStatus.Normal;
            }
        }

        /// <summary>
        /// Same flow as Login, with the Facebook id and token instead of a password and with
        /// `remember` set to "1". Unlike Login, a 400 is not mapped: it reaches the default branch,
        /// where EnsureSuccessStatusCode throws.
        /// </summary>
        public static async Task<SessionStatus> FacebookLogin(string userID, string accessToken)
        {
            if (AppInfo.Instance.SessionID != null)
                throw new ArgumentException("Error: Already logged into session " + AppInfo.Instance.SessionID);
            const string url = "sessions/facebook";
            var data = new Dictionary<string, string>();
            data.Add("facebook_id", userID);
            data.Add("facebook_token", accessToken);
            data.Add("remember", "1");

            var response = await POST(url, data);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    string content = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(content);
                    AppInfo.Instance.SessionID = json.id;
                    AppInfo.Instance.Username = json.username;
                    AppInfo.Instance.Save();
                    OnLogin("facebook", new EventArgs());
                    return SessionStatus.Normal;
                case HttpStatusCode.NotFound:
                    return SessionStatus.InvalidUsername;
                case HttpStatusCode.Unauthorized:
                    return SessionStatus.InvalidPassword;
                default:
                    response.EnsureSuccessStatusCode();
                    OnLogin("facebook", new EventArgs());
                    return SessionStatus.Normal;
            }
        }
        #endregion

        #region Logout

        public delegate void LogoutHandler(EventArgs args);

        public static event LogoutHandler OnLogout;

        /// <summary>
        /// Any exception from the DELETE is swallowed, so local state is cleared even when the
        /// server cannot be reached. A 400 reply is also tolerated. Any other non-success status
        /// throws before cleanup, which leaves the local session in place.
        /// </summary>
        public static async Task Logout()
        {
            const string url = "sessions";
            HttpResponseMessage response = null;

            try
            {
                response = await DELETE(url);
            }
            catch (Exception)
            {
            }

            if (response != null && response.StatusCode != HttpStatusCode.BadRequest)
                response.EnsureSuccessStatusCode();

            // Background updating is stopped before the session fields are reset and the database
            // is deleted and loaded again.
            RalriRix.Models.BackgroundUpdate.Stop();

            // The Facebook fields become empty strings, while SessionID, Email and PhoneNumber
            // become null. Username, FirstName and LastName are left as they were.
            AppInfo.Instance.FacebookUserID = "";
            AppInfo.Instance.FacebookAccessToken = "";
            AppInfo.Instance.SessionID = null;
            AppInfo.Instance.Email = null;
            AppInfo.Instance.PhoneNumber = null;
            AppInfo.Instance.Save();

            RalriRix.Models.Utilities.DeleteDatabase();
            RalriRix.Models.Utilities.LoadDatabase();

            // Clears the in-memory collections and counters so data from the old session does not
            // carry over into the next one.
            ViewModels.MessagingViewModel.Instance.Conversations.Clear();
            ViewModels.MessagingViewModel.Instance.Messages.Clear();
            ViewModels.MessagingViewModel.Instance.Calls.Clear();
            ViewModels.MessagingViewModel.Instance.CurrentContact = null;
            ViewModels.ContactsViewModel.Instance.Contacts.Clear();
            RalriRix.Models.Conversations.Instance.UnreadConversations = 0;
            RalriRix.Models.Messages.Instance.LatestMessageID = 0;

            // The SIP account is built again, from the settings of the next ready session.
            RalriRix.Calling.Calling.Instance.Uninitialize();
            // The task from App.Initialize is discarded. Logout does not wait for it, so OnLogout
            // may be raised before initialization finishes, and exceptions from that task are not
            // seen here.
            _ = App.Initialize();

            OnLogout(new EventArgs());
        }
        #endregion

        #region Phone Number
        public delegate void ObtainPhoneNumberHandler(string sender, EventArgs args);

        public static event ObtainPhoneNumberHandler OnPhoneNumberObtained;

        /// <summary>
        /// Sends `area_code` with a PUT to the user's phone resource and takes the whole reply body
        /// as the number. Double quotes are stripped, so a JSON string body "\"12345\"" becomes
        /// 12345. An empty or whitespace-only body changes nothing and raises no event.
        /// </summary>
        public static async Task ObtainPhoneNumber(string areaCode)
        {
            if (AppInfo.Instance.SessionID == null)
                throw new ArgumentException("Error: Not logged in");

            // UrlEncode keeps characters in the username from altering the path; for example, "a
            // b" becomes "a+b".
            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/phone";
            var data = new Dictionary<string, string>();
            data["area_code"] = areaCode;

            var response = await PUT(url, data);
            response.EnsureSuccessStatusCode();
            string content = await response.Content.ReadAsStringAsync();

            string phoneNumber = content;
            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                phoneNumber = phoneNumber.Replace("\"", "");
                // Set only in memory: no Save call follows here.
                AppInfo.Instance.PhoneNumber = phoneNumber;
                OnPhoneNumberObtained(phoneNumber, new EventArgs());
            }
        }
        #endregion

        #region Release Phone Number
        public delegate void PhoneNumberReleasedHandler(EventArgs args);

        public static event PhoneNumberReleasedHandler OnPhoneNumberReleased;

        /// <summary>
        /// Reads and parses the body before checking the status, so the server's threshold error
        /// code can be reported as a readable ArgumentException. Any other failure status then
        /// throws from EnsureSuccessStatusCode.
        /// </summary>
        public static async Task ReleasePhoneNumber()
        {
            if (AppInfo.Instance.SessionID == null)
                throw new ArgumentException("Error: Not logged in");

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/phone";

            var response = await DELETE(url);
            string content = await response.Content.ReadAsStringAsync();
            dynamic json = JsonConvert.DeserializeObject(content);
            if (json.error_code == "PHONE_NUMBER_UNREGISTRATION_THRESHOLD_EXCEEDED")
            {
                throw new ArgumentException("Please wait 15 days between releasing phone numbers");
            }
            response.EnsureSuccessStatusCode();
            // Cleared in memory only, without a Save, the same as in ObtainPhoneNumber.
            AppInfo.Instance.PhoneNumber = null;
            OnPhoneNumberReleased(new EventArgs());
        }
        #endregion

        #region Sign Up
        /// <summary>
        /// The non-Normal values come from the `error_code` strings in a 400 reply to SignUp or
        /// FacebookSignUp.
        /// </summary>
        public enum SignUpStatus
        {
            Normal = 0,
            EmailUsed = 1,
            UsernameUsed = 2,
            FacebookUsed = 3,
            FacebookFailed = 4
        }

        public delegate void SignUpHandler(string type, EventArgs args);

        public static event SignUpHandler OnSignUp;

        /// <summary>
        /// Sets AppInfo's Username before the request, and it stays set even if sign-up fails; on
        /// success it is overwritten with the username the server returns. Unlike Login, the new
        /// session is not saved.
        /// </summary>
        public static async Task<SignUpStatus> SignUp(string username, string email, string password, string firstName, string lastName, DateTime? birthday = null, int gender = 0)
        {
            AppInfo.Instance.Username = username;

            string url = "users/" + WebUtility.UrlEncode(username);
            var data = new Dictionary<string, string>();
            data["password"] = password;
            data["email"] = email;
            data["first_name"] = firstName;
            data["last_name"] = lastName;
            if (birthday.HasValue)
            {
                // The date parts are not zero-padded: 7 March 2001 is sent as "2001-3-7".
                data["dob"] = birthday.Value.Year + "-" + birthday.Value.Month + "-" + birthday.Value.Day;
            }
            // Only 1 and 2 are sent. The default 0 and any other value leave `gender` out of the
            // request.
            if (gender == 1 || gender == 2)
            {
                data["gender"] = gender.ToString();
            }

            var response = await PUT(url, data);
            // A 400 whose `error_code` matches none of these falls through to
            // EnsureSuccessStatusCode, which throws.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string badRequestContent = await response.Content.ReadAsStringAsync();
                dynamic badRequestJSON = JsonConvert.DeserializeObject(badRequestContent);
                if (badRequestJSON.error_code == "EMAIL_ADDRESS_IN_USE")
                {
                    return SignUpStatus.EmailUsed;
                }
                else if (badRequestJSON.error_code == "NAME_NOT_AVAILABLE")
                {
                    return SignUpStatus.UsernameUsed;
                }
                else if (badRequestJSON.error_code == "FACEBOOK_VERIFY_FAILED")
                {
                    return SignUpStatus.FacebookFailed;
                }
                else if (badRequestJSON.error_code == "FACEBOOK_ID_IN_USE")
                {
                    return SignUpStatus.FacebookUsed;
                }
            }
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync();
            dynamic json = JsonConvert.DeserializeObject(content);
            AppInfo.Instance.SessionID = json.id;
            AppInfo.Instance.Username = json.username;
            AppInfo.Instance.Email = email;
            AppInfo.Instance.FirstName = firstName;
            AppInfo.Instance.LastName = lastName;

            OnSignUp("normal", new EventArgs());
            return SignUpStatus.Normal;
        }

        /// <summary>
        /// Same reply handling as SignUp, with the Facebook id and token in place of a password.
        /// Username is not preset before the call, and gender and date of birth are not sent.
        /// </summary>
        public static async Task<SignUpStatus> FacebookSignUp(string username, string email, string facebookID, string facebookAccessToken, string firstName, string lastName)
        {
            string url = "users/" + WebUtility.UrlEncode(username);
            var data = new Dictionary<string, string>();
            data["facebook_id"] = facebookID;
            data["facebook_token"] = facebookAccessToken;
            data["email"] = email;
            data["first_name"] = firstName;
            data["last_name"] = lastName;

            var response = await PUT(url, data);
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string badRequestContent = await response.Content.ReadAsStringAsync();
                dynamic badRequestJSON = JsonConvert.DeserializeObject(badRequestContent);
                if (badRequestJSON.error_code == "EMAIL_ADDRESS_IN_USE")
                {
                    return SignUpStatus.EmailUsed;
                }
                else if (badRequestJSON.error_code == "NAME_NOT_AVAILABLE")
                {
                    return SignUpStatus.UsernameUsed;
                }
                else if (badRequestJSON.error_code == "FACEBOOK_VERIFY_FAILED")
                {
                    return SignUpStatus.FacebookFailed;
                }
                else if (badRequestJSON.error_code == "FACEBOOK_ID_IN_USE")
                {
                    return SignUpStatus.FacebookUsed;
                }
            }
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync();
            dynamic json = JsonConvert.DeserializeObject(content);
            AppInfo.Instance.SessionID = json.id;
            AppInfo.Instance.Username = json.username;
            AppInfo.Instance.Email = email;
            AppInfo.Instance.FirstName = firstName;
            AppInfo.Instance.LastName = lastName;

            OnSignUp("facebook", new EventArgs());
            return SignUpStatus.Normal;
        }
        #endregion

        /// <summary>
        /// The form data is empty. The JSON body holds a `base_names` list with one entry, e.g.
        /// {"base_names":["sam"]}. A 404 returns baseName unchanged, and any other failure throws.
        /// Otherwise the result is the `username` field of the reply.
        /// </summary>
        public static async Task<string> GetAvailableUsername(string baseName)
        {
            const string url = "users/suggestions";
            var data = new Dictionary<string, string>();
            var jsonData = new Dictionary<string, object>() { { "base_names", new List<string>() { baseName } } };
            string content = JsonConvert.SerializeObject(jsonData);

            var response = await POST(url, data, content);

            if (response.StatusCode == HttpStatusCode.NotFound)
                return baseName;

            response.EnsureSuccessStatusCode();
            string respContent = await response.Content.ReadAsStringAsync();
            dynamic json = JsonConvert.DeserializeObject(respContent);

            return json.username;
        }

        /// <summary>
        /// Sends the email as a JSON body with empty form data. It returns nothing, and any
        /// non-success status throws through EnsureSuccessStatusCode.
        /// </summary>
        public static async Task ForgotPassword(string email)
        {
            string url = "password_forgot";
            var data = new Dictionary<string, string>();
            Dictionary<string, object> jsonData = new Dictionary<string, object>();
            jsonData.Add("email", email);
            var content = Newtonsoft.Json.JsonConvert.SerializeObject(jsonData);

            var result = await POST(url, data, content);
            result.EnsureSuccessStatusCode();
        }
    }
}
