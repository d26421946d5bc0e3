/*
 * Incoming-call notice bound to the messaging view model, offering accept, decline or dismiss. It
 * closes itself when the call is answered or ends.
 */
using System;
using System.Windows;
using RalriRix.Calling;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    public partial class IncomingCallNotification
    {
        public IncomingCallNotification()
        {
            InitializeComponent();
            DataContext = MessagingViewModel.Instance;
            Calling.Calling.Instance.OnCallEnded += Instance_OnCallEnded;
            // Answering elsewhere closes the notice too, through the same handler.
            Calling.Calling.Instance.OnCallAnswered += Instance_OnCallEnded;
            // A closed notice cannot be shown again, so it lets go of the call events.
            Closed += (s, e) =>
            {
                Calling.Calling.Instance.OnCallEnded -= Instance_OnCallEnded;
                Calling.Calling.Instance.OnCallAnswered -= Instance_OnCallEnded;
            };
        }

        private void Instance_OnCallEnded(ActiveCall sender, EventArgs args)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Close()));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing first runs the Closed handler, so both call events are detached before
            // Answer raises any of them.
            Close();
            MessagingViewModel.Instance.CurrentCall.ActiveCall.Answer();
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Rejects the call; the close button only dismisses the notice without rejecting.
            MessagingViewModel.Instance.CurrentCall.ActiveCall.Reject();
        }
    }
}
