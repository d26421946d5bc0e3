/*
 * Login page of the authentication window, bound to AppInfo.Instance. Editing either field marks
 * it invalid while empty and hides the error banner. The login button awaits Sessions.Login and
 * maps the returned status to closing the window or flagging a field. Other buttons navigate to
 * the sign-up or Facebook pages, or open the forgot-password page externally.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RalriRix.API;
using static RalriRix.API.Sessions;
using System.Windows.Media.Animation;
using System.Net.Http;

namespace RalriRix.Views
{
	public partial class LoginPage : Page
	{
		public LoginPage()
		{
			Loaded += LoginPage_Loaded;

			InitializeComponent();

			this.DataContext = AppInfo.Instance;
		}

		private void LoginPage_Loaded(object sender, RoutedEventArgs e)
		{
			// Runs on every load, so returning to this page clears any banner left from an earlier
			// attempt.
			ErrorBanner.Visibility = Visibility.Collapsed;

			// if the user has signed in but the account isn't ready yet,
			// the app should go to the phone number assignment page
			if (!AppInfo.Instance.IsAccountReady && AppInfo.Instance.SessionID != null)
				this.NavigationService.Navigate(Views.AuthenticateWindow.Pages.PhoneNumberAssignPage);
		}

		private void Username_TextChanged(object sender, TextChangedEventArgs e)
		{
			// empty username state
			VisualStateManager.GoToState(Username, Username.Text != "" ? "ValidationNormal" : "ValidationInvalid", true);

			ErrorBanner.Visibility = Visibility.Collapsed;
		}

		private void Password_Changed(object sender, RoutedEventArgs e)
		{
			// A PasswordBox has no placeholder of its own, so a separate element is shown only
			// while the box is empty.
			if (Password.Password != "")
				PasswordPlaceholder.Visibility = Visibility.Collapsed;
			else
				PasswordPlaceholder.Visibility = Visibility.Visible;

			// empty password state
			VisualStateManager.GoToState(Password, Password.Password != "" ? "ValidationNormal" : "ValidationInvalid", true);

			ErrorBanner.Visibility = Visibility.Collapsed;
		}

		private async void Login_Click(object sender, RoutedEventArgs e)
		{
			// The overlay covers the page while the request is pending, and both the completed
			// path and the connection-error path collapse it again.
			LoadingOverlay.Visibility = Visibility.Visible;

			// start login attempt
			try
			{
				SessionStatus sessionStatus = await Sessions.Login(Username.Text, Password.Password);

				// Any status other than the three listed leaves both fields' validation states
				// unchanged.
				switch (sessionStatus)
				{
					case SessionStatus.Normal:
						Window.GetWindow(this).Close();
						break;
					case SessionStatus.InvalidPassword:
						VisualStateManager.GoToState(Password, "ValidationInvalid", true);
						break;
					case SessionStatus.InvalidUsername:
						VisualStateManager.GoToState(Username, "ValidationInvalid", true);
						break;
				}

				ConnectionBanner.Visibility = Visibility.Collapsed;
				ErrorBanner.Visibility = Visibility.Visible;
				LoadingOverlay.Visibility = Visibility.Collapsed;
			}
			catch (HttpRequestException)
			{
				// Only HttpRequestException is treated as a connection problem; any other
				// exception escapes this async void handler with the overlay still visible.
				ConnectionBanner.Visibility = Visibility.Visible;
				LoadingOverlay.Visibility = Visibility.Collapsed;
			}
		}

		private void SignUp_Click(object sender, RoutedEventArgs e)
		{
			this.NavigationService.Navigate(Views.AuthenticateWindow.Pages.SignUpPage);
		}

		private void FacebookLogin_Click(object sender, RoutedEventArgs e)
		{
			this.NavigationService.Navigate(Views.AuthenticateWindow.Pages.FacebookLoginPage);
		}

		private void ForgotPassword_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://www.messenger.example/forgot");
		}
	}
}
