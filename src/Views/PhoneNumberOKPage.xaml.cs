/*
 * Confirmation page bound to AppInfo.Instance whose Continue button closes the window hosting it.
 */
using System.Windows;
using System.Windows.Controls;
using RalriRix.API;

namespace RalriRix.Views
{
	public partial class PhoneNumberOKPage : Page
	{
		public PhoneNumberOKPage()
		{
			this.DataContext = AppInfo.Instance;

			InitializeComponent();
		}

		private void Continue_Click(object sender, RoutedEventArgs e)
		{
			Window.GetWindow(this).Close();
		}
	}
}
