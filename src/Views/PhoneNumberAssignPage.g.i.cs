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
    public class PhoneNumberAssignPage : System.Windows.Controls.Page, System.Windows.Markup.IComponentConnector {
        internal System.Windows.Controls.Border LoadingOverlay;
        internal System.Windows.Media.RotateTransform RotateTransform;
        internal System.Windows.Controls.Button Login;
        internal System.Windows.Controls.TextBox AreaCode;
        internal System.Windows.Controls.TextBlock ErrorBanner;
        private bool _contentLoaded;
        public PhoneNumberAssignPage() {
            this.InitializeComponent();
        }
        private async void GetNumber_Click(object sender, System.Windows.RoutedEventArgs e) { 
                ErrorBanner.Visibility = Visibility.Collapsed;
                LoadingOverlay.Visibility = Visibility.Visible;
                string areaCode = (AreaCode.Text).Trim();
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
                    await RalriRix.API.Sessions.Logout();
                    NavigationService.Navigate(AuthenticateWindow.Pages.LoginPage);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/WelvoLin;component/views/pages/phonenumberassignpage.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\Pages\PhoneNumberAssignPage.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.LoadingOverlay = ((System.Windows.Controls.Border)(target));
            return;
            case 2:
            this.RotateTransform = ((System.Windows.Media.RotateTransform)(target));
            return;
            case 3:
            this.Login = ((System.Windows.Controls.Button)(target));
            
            #line 185 "..\..\..\..\Views\Pages\PhoneNumberAssignPage.xaml"
            this.Login.Click += new System.Windows.RoutedEventHandler(this.GetNumber_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            this.AreaCode = ((System.Windows.Controls.TextBox)(target));
            return;
            case 5:
            this.ErrorBanner = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
