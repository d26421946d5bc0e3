/*
 * Runs a sign-up form: fields are checked locally, an optional age becomes an approximate birth
 * date, and gender becomes a number before Sessions.SignUp is awaited. A loading overlay covers
 * the page until the outcome is known; success closes the hosting window, otherwise a banner shows
 * the reason.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

using RalriRix.API;
using RalriRix.Models;

namespace RalriRix.Views {
    public partial class SignUpPage : Page {
        /// <summary>Constructor.</summary>
        public SignUpPage() {
            Loaded += SignUpPage_Loaded;
            InitializeComponent();
        }

        #region Event handlers

        private void SignUpPage_Loaded(object sender, RoutedEventArgs e) {
            FirstName.Focus();
        }

        private void Password_Changed(object sender, RoutedEventArgs e) {
            // PasswordBox has no placeholder, so this one shows only while the password is empty.
            PasswordPlaceholder.Visibility = (Password.Password == "" ? Visibility.Visible : Visibility.Collapsed);
        }

        async private void SignUp_Click(object sender, RoutedEventArgs e) {
            // Shown first; each early return below hides it again.
            LoadingOverlay.Visibility = Visibility.Visible;

            // Validate form.
            if (string.IsNullOrWhiteSpace(FirstName.Text) || string.IsNullOrWhiteSpace(LastName.Text) || string.IsNullOrWhiteSpace(Username.Text) || !Utilities.IsEmail(Email.Text) || Password.Password.Length < 8) {
                // Reached for a blank name or username, an email Utilities.IsEmail rejects, or a
                // password under eight characters.
                ErrorBanner.Text = "Please complete the required fields";
                ErrorBanner.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            DateTime? dateOfBirth = null;
            try {
                // Age is optional; left blank, dateOfBirth stays null.
                if (!string.IsNullOrWhiteSpace(Age.Text)) {
                    var age = int.Parse(Age.Text);
                    // Out-of-range ages throw so they share the catch with int.Parse failures; age
                    // 30 gives the current date moved back 30 years.
                    if (age < 13 || age > 200) throw new Exception();
                    dateOfBirth = DateTime.Now.AddYears(-age);
                }
            } catch {
                ErrorBanner.Text = "Please enter a valid age";
                ErrorBanner.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // IsChecked is nullable, so == true counts null as unchecked; male is 1, female 2,
            // neither 0.
            int gender = (GenderMale.IsChecked == true ? 1 : (GenderFemale.IsChecked == true ? 2 : 0));

            // Call sign up method.
            var status = await Sessions.SignUp(Username.Text, Email.Text, Password.Password, FirstName.Text, LastName.Text, dateOfBirth, gender);
            if (status == Sessions.SignUpStatus.Normal) {
                Window.GetWindow(this).Close();
            } else if (status == Sessions.SignUpStatus.EmailUsed) {
                ErrorBanner.Text = "Email is already in use";
            } else if (status == Sessions.SignUpStatus.UsernameUsed) {
                ErrorBanner.Text = "Username is already in use";
            }
            // Any other status keeps the previous banner text.
            ErrorBanner.Visibility = Visibility.Visible;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }

        private void Gender_Checked(object sender, RoutedEventArgs e) {
            var button = sender as ToggleButton;
            // Checking one toggle clears the other, so at most one stays checked.
            if (button == GenderMale) {
                GenderFemale.IsChecked = false;
            } else {
                GenderMale.IsChecked = false;
            }
        }

        private void Login_Clicked(object sender, RoutedEventArgs e) {
            NavigationService.GoBack();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            // The hyperlink's Tag holds the target, which Process.Start opens with its default
            // handler.
            Process.Start((sender as System.Windows.Documents.Hyperlink).Tag as string);
        }

        #endregion
    }
}
