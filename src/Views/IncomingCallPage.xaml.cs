/*
 * Incoming-call screen bound to the shared MessagingViewModel instance, whose buttons answer or
 * reject the call held in that view model's CurrentCall.
 */
using RalriRix.ViewModels;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RalriRix.Views
{
	public partial class IncomingCallPage : Page
	{
		public IncomingCallPage()
		{
			InitializeComponent();
			this.DataContext = MessagingViewModel.Instance;
		}

		private void AcceptButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Both handlers expect CurrentCall and its ActiveCall to be set when pressed.
			MessagingViewModel.Instance.CurrentCall.ActiveCall.Answer();
		}

		private void DeclineButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			MessagingViewModel.Instance.CurrentCall.ActiveCall.Reject();
		}
	}
}
