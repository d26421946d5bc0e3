/*
 * Small call window bound to the messaging view model and app info, offering mute, keypad, hang-up
 * and a credits link. It closes itself when the call ends.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using RalriRix.Calling;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    public partial class CallPopout
    {
        public CallPopout()
        {
            InitializeComponent();
            // Bindings in the markup reach the view model through VM and app info through Info.
            DataContext = new { VM = MessagingViewModel.Instance, Info = AppInfo.Instance };
            Calling.Calling.Instance.OnCallEnded += Instance_OnCallEnded;
            // A closed popout cannot be shown again, so it lets go of the call event.
            Closed += (s, e) => Calling.Calling.Instance.OnCallEnded -= Instance_OnCallEnded;
        }

        private void Instance_OnCallEnded(ActiveCall sender, EventArgs args)
        {
            // Close is queued on the application dispatcher, so it runs on the UI thread whichever
            // thread raises the event.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Close()));
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            ActiveCall call = MessagingViewModel.Instance.CurrentCall.ActiveCall;
            // Flips the mute state of the current call.
            call.MicrophoneMuted = !call.MicrophoneMuted;
        }

        private void KeypadButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.Show();
            MainWindow.Instance.Activate();
            // Brings the main window forward with the dialer in its middle pane, while the popout
            // stays open.
            MainWindow.Instance.MiddlePane.Navigate(MainWindow.Pages.DialerPage);
        }

        private void CombineButton_Click(object sender, RoutedEventArgs e)
        {
            // The combine button only closes the popout.
            Close();
        }

        private void HangUpButton_Click(object sender, RoutedEventArgs e)
        {
            MessagingViewModel.Instance.CurrentCall.ActiveCall.HangUp(); 
        }


        private void AddCredits_Click(object sender, RoutedEventArgs e)
        {
            var appKey = "YOUR_APPLICATION_KEY";
            // The signed text is the app key, then the username, then a second key, joined with
            // nothing between.
            var key = appKey + AppInfo.Instance.Username + "YOUR_SECRET_KEY";
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder();
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                foreach (var nextbyte in hash)
                {
                    // Each byte becomes two lowercase hex digits, so the 16-byte MD5 gives a
                    // 32-character signature.
                    sb.Append(nextbyte.ToString("x2"));
                }
                // Opens the URL with the system's default handler, passing key, user ID and
                // signature as query values.
                System.Diagnostics.Process.Start("https://www.supersonicads.com/delivery/panel.php?applicationKey=" + appKey + "&applicationUserId=" + AppInfo.Instance.Username + "&applicationUserIdSignature=" + sb.ToString());
            }
        }
    }
}
