/*
 * Code-behind for an in-call menu page whose buttons open the dialer, detach or refocus a separate
 * call window, hang up, and open a credits web page signed with the user's name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RalriRix.API;
using RalriRix.Calling;
using RalriRix.ViewModels;
using RalriRix.Views;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for CallMenuPage.xaml
    /// </summary>
    public partial class CallMenuPage : Page
    {


        public CallMenuPage()
        {
            // Both singletons sit on one anonymous object, so XAML binds through paths under
            // MessagingViewModel and AppInfo.
            DataContext = new
            {
                MessagingViewModel = MessagingViewModel.Instance,
                AppInfo = AppInfo.Instance
            };
            InitializeComponent();
        }

        private void KeypadButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.MiddlePane.Navigate(MainWindow.Pages.DialerPage);
        }

        private void SeperateButton_Click(object sender, RoutedEventArgs e)
        {
            // A closed WPF window cannot be shown again, so an unloaded popout is replaced by a
            // new one; a loaded one is only brought to the front.
            if (!MainWindow.Windows.CallPopout.IsLoaded) {
                MainWindow.Windows.CallPopout = new CallPopout();
                MainWindow.Windows.CallPopout.Show();
            }
            else {
                MainWindow.Windows.CallPopout.Activate();
            }
        }

        private void HangUpButton_Click(object sender, RoutedEventArgs e)
        {
            MessagingViewModel.Instance.CurrentCall.ActiveCall.HangUp();
        }
        private void AddCredits_Click(object sender, RoutedEventArgs e)
        {
            string appKey = "YOUR_APP_KEY";
            var md5 = MD5.Create();
            StringBuilder sb = new StringBuilder();
            // The signature is the MD5 of key, username and secret joined in that order, written
            // as two lowercase hex digits per byte, 32 characters in all.
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(appKey + AppInfo.Instance.Username + "YOUR_APP_SECRET"));
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            System.Diagnostics.Process.Start("https://www.supersonicads.com/delivery/panel.php?applicationKey=" + appKey + "&applicationUserId=" + AppInfo.Instance.Username + "&applicationUserIdSignature=" + sb.ToString());
        }
    }
}
