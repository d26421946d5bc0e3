/*
 * Lets the user request a phone number in a chosen area code during sign-in. GetNumber_Click
 * validates the code, calls Sessions.ObtainPhoneNumber while a loading overlay is shown, and then
 * moves to PhoneNumberOKPage or shows an error banner. Logout_Click ends the session and returns
 * to LoginPage. Both navigate to the page instances held by AuthenticateWindow.Pages.
 */
namespace RalriRix.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Navigation;
    
    
    /// <summary>
    /// PhoneNumberAssignPage
    /// </summary>
    public partial class PhoneNumberAssignPage : System.Windows.Controls.Page {
        public PhoneNumberAssignPage() {
            this.InitializeComponent();
        }
        private async void GetNumber_Click(object sender, System.Windows.RoutedEventArgs e) { 
                // The overlay is shown before validation, so each early return below collapses it
                // again.
                ErrorBanner.Visibility = Visibility.Collapsed;
                LoadingOverlay.Visibility = Visibility.Visible;
                string areaCode = (AreaCode.Text).Trim();
                // After trimming, exactly three digits are needed, and the first must be 2 to 9.
                // For example, " 415 " passes, while "115" and "41" fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(areaCode, "^[2-9][0-9][0-9]$"))
                {
                    ErrorBanner.Text = "Invalid area code";
                    ErrorBanner.Visibility = Visibility.Visible;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }
                try
                {
                                     await RalriRix.API.Sessions.ObtainPhoneNumber(areaCode);
                }
                catch (Exception)
                {
                    ErrorBanner.Text = "Could not obtain phone number";
                    ErrorBanner.Visibility = Visibility.Visible;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }
                
                LoadingOverlay.Visibility = Visibility.Collapsed;
                NavigationService.Navigate(AuthenticateWindow.Pages.PhoneNumberOKPage);
        }
        
        private async void Logout_Click(object sender, System.Windows.RoutedEventArgs e) {
                    // If Logout throws, navigation is skipped, and because the handler is async
                    // void, the exception surfaces on the dispatcher.
                    await RalriRix.API.Sessions.Logout();
                    NavigationService.Navigate(AuthenticateWindow.Pages.LoginPage);
        }
    }
}
