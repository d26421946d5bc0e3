/*
 * Shows a login flow in a frame, choosing the first page by whether a session ID already exists.
 * On closing it either reveals the main window or ends the application.
 */
using System.Windows.Controls;

namespace RalriRix.Views
{
    public partial class AuthenticateWindow
    {
        public class Pages
        {
            /// <summary>
            /// Each page is built once and held statically, so every navigation to it reuses the
            /// same instance and whatever it holds.
            /// </summary>
            public static Page LoginPage = new LoginPage();
            public static Page SignUpPage = new SignUpPage();
            public static Page PhoneNumberAssignPage = new PhoneNumberAssignPage();
            public static Page PhoneNumberOKPage = new PhoneNumberOKPage();
            public static Page FacebookLoginPage = new FacebookLoginPage();
        }

        public AuthenticateWindow()
        {
            // Handlers are attached before InitializeComponent.
            Closing += AuthenticateWindow_Closing;
            Loaded += AuthenticateWindow_Loaded;
            InitializeComponent();
        }

        private void AuthenticateWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (AppInfo.Instance.SessionID != null)
            {
                // Loaded is raised by hand so the main window's load handlers run again with the
                // new session before it is shown.
                MainWindow.Instance.RaiseEvent(new System.Windows.RoutedEventArgs(LoadedEvent));
                MainWindow.Instance.Show();
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        private void AuthenticateWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (AppInfo.Instance.SessionID == null)
            {
                Contents.Navigate(Pages.LoginPage);
            }
            else
            {
                Contents.Navigate(Pages.PhoneNumberAssignPage);
            }
        }
    }
}
