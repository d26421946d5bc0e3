/*
 * Runs a Facebook OAuth login in an embedded browser, then signs the user into the app's own
 * session API with the resulting Facebook identity. When no account exists yet, it shows a
 * registration form prefilled with a server-suggested username. The Facebook token, user ID, name
 * and email are stored in AppInfo.Instance when the login redirect arrives, and SignUp_Click reads
 * them back later. So the order is: Loaded starts the login, Navigated handles the redirect, and
 * sign-up only works after Navigated has taken the registration branch.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Web;
using Facebook;
using System.Dynamic;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for FacebookLoginPage.xaml
    /// </summary>
    public partial class FacebookLoginPage : Page
    {
        /// <summary>
        /// Replaced with a new client on each Loaded; Navigated sets its token and queries the
        /// profile.
        /// </summary>
        private FacebookClient facebookClient;

        public FacebookLoginPage()
        {
            Loaded += FacebookLogin_Loaded;
            InitializeComponent();
            // Attached once here: Loaded runs on every visit to the page.
            FacebookLoginBrowser.Navigated += WebBrowser_Navigated;
            // Gives HandleMessage the raw window messages of the browser's host window.
            FacebookLoginBrowser.MessageHook += HandleMessage;
        }

        private void FacebookLogin_Loaded(object sender, RoutedEventArgs e)
        {
            // Every visit starts at the Facebook prompt, not at an earlier visit's form.
            FacebookLoginBrowser.Visibility = Visibility.Visible;
            RegistrationForm.Visibility = ErrorBanner.Visibility = LoadingOverlay.Visibility = Visibility.Hidden;
            // With response_type token, the access token comes back inside the redirect URL
            // itself, where FacebookAuthResult reads it.
            facebookClient = new FacebookClient();
            dynamic parameters = new ExpandoObject();
            parameters.client_id = AppInfo.Instance.FacebookAppID;
            // Must match the prefix tested in WebBrowser_Navigated, or the redirect is never
            // recognised.
            parameters.redirect_uri = "https://www.facebook.com/connect/login_success.html";
            parameters.response_type = "token";
            parameters.display = "popup";

            // A c_user cookie that expired a day earlier, in RFC 1123 date format; setting it
            // deletes the stored cookie so an earlier Facebook session is not reused.
            string expireCookie = String.Format("c_user=; expires={0:R}; path=/; domain=.facebook.com", DateTime.UtcNow.AddDays(-1).ToString("R"));
            Application.SetCookie(new Uri("https://www.facebook.com"), expireCookie);
            FacebookLoginBrowser.Navigate(facebookClient.GetLoginUrl(parameters));
        }

        private async void WebBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            // Navigated fires for every page of the Facebook flow; all pages except the success
            // redirect are ignored.
            if (FacebookLoginBrowser.Source.AbsoluteUri.StartsWith("https://www.facebook.com/connect/login_success.html"))
            {
                var oAuthResult = new FacebookAuthResult(FacebookLoginBrowser.Source);
                facebookClient.AccessToken = oAuthResult.AccessToken;
                // Graph "me" returns the signed-in user's profile; its fields are read dynamically
                // below.
                dynamic me = await facebookClient.GetTaskAsync("me");
                // Saved before the session call so SignUp_Click can send them later.
                AppInfo.Instance.FacebookAccessToken = oAuthResult.AccessToken;
                AppInfo.Instance.FacebookUserID = me.id;
                var status = await RalriRix.API.Sessions.FacebookLogin(AppInfo.Instance.FacebookUserID, AppInfo.Instance.FacebookAccessToken);
                switch (status) {
                    case RalriRix.API.Sessions.SessionStatus.Normal: {
                            // Normal means the account already exists, so closing the host window
                            // ends the login.
                            Window.GetWindow(this).Close();
                        }
                        break;
                    // No account is linked to this Facebook user, so the registration form is
                    // shown instead.
                    case RalriRix.API.Sessions.SessionStatus.InvalidUsername: {
                            AppInfo.Instance.FirstName = me.first_name;
                            AppInfo.Instance.LastName = me.last_name;
                            AppInfo.Instance.Email = me.email;
                            var availableUsername = await RalriRix.API.Sessions.GetAvailableUsername(me.username);
                            Username.Text = availableUsername;
                            FacebookLoginBrowser.Visibility = Visibility.Hidden;
                            RegistrationForm.Visibility = Visibility.Visible;
                        }
                        break;
                    case RalriRix.API.Sessions.SessionStatus.InvalidPassword: {
                            // Any status not handled here leaves the browser showing the success
                            // page.
                            NavigationService.GoBack();
                        }
                        break;
                }
            }
        }

        private async void SignUp_Click(object sender, RoutedEventArgs e)
        {
            // Shown while the request runs; every exit path below hides it again.
            LoadingOverlay.Visibility = Visibility.Visible;
            string username = Username.Text.Trim();
            // The empty check runs first, so Substring(0,1) never sees an empty string; for
            // example, "9lives" is rejected because its first character "9" is in the digit
            // string.
            if (username == "" || "0123456789".Contains(username.Substring(0,1))) {
                ErrorBanner.Visibility = Visibility.Visible;
                ErrorBanner.Text = "Error: username must be non-blank and cannot begin with a number.";
                LoadingOverlay.Visibility = Visibility.Hidden;
                return;
            }
            // Uses the profile values saved in WebBrowser_Navigated's registration branch.
            var result = await RalriRix.API.Sessions.FacebookSignUp(username, AppInfo.Instance.Email, AppInfo.Instance.FacebookUserID, AppInfo.Instance.FacebookAccessToken, AppInfo.Instance.FirstName, AppInfo.Instance.LastName);
            switch (result) {
                case RalriRix.API.Sessions.SignUpStatus.Normal:
                    ErrorBanner.Visibility = Visibility.Hidden;
                    LoadingOverlay.Visibility = Visibility.Hidden;
                    Window.GetWindow(this).Close();
                    break;
                default:
                    ErrorBanner.Visibility = Visibility.Visible;
                    // A status not listed here shows the banner with whatever text it held before.
                    switch (result)
                    {
                        case RalriRix.API.Sessions.SignUpStatus.EmailUsed:
                            ErrorBanner.Text = "Email is already registered with RalriRix.";
                            break;
                        case RalriRix.API.Sessions.SignUpStatus.FacebookFailed:
                            ErrorBanner.Text = "Error occurred while registering account using Facebook.";
                            break;
                        case RalriRix.API.Sessions.SignUpStatus.FacebookUsed:
                            ErrorBanner.Text = "Facebook account is already registered with RalriRix.";
                            break;
                        case RalriRix.API.Sessions.SignUpStatus.UsernameUsed:
                            ErrorBanner.Text = "Username is already in use.";
                            break;
                    }
                    LoadingOverlay.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// When the mouse's back button is pressed inside the browser, this hook marks the message as
        /// handled and navigates back off the page.
        /// </summary>
        private IntPtr HandleMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            const int PARENTNOTIFY = 0x0210;
            const int XBUTTONDOWN = 0x020B;
            // For WM_PARENTNOTIFY, the low word of wParam holds the child's event message, and
            // only XBUTTONDOWN is matched, so either extra mouse button qualifies.
            if (msg == PARENTNOTIFY && (wParam.ToInt64() & 0xFFFF) == XBUTTONDOWN)
            {
                // Setting handled stops WPF from passing the message on.
                handled = true;
                NavigationService.GoBack();
            }

            return IntPtr.Zero;
        }
    }
}
