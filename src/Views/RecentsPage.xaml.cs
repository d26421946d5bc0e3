/*
 * Code-behind for a page listing recent messages and calls from the shared MessagingViewModel,
 * with type and text filtering, opening a conversation, calling, deleting and voicemail playback.
 * On first load it installs a filter on the list's default collection view that combines the
 * current type predicate with the search text, and creates a 200 ms timer that debounces typing
 * before refreshing that view on the UI thread. The button handlers read the row's
 * MessageViewModel from the button's DataContext and switch the view model's current conversation
 * when it differs from the row. Voicemail controls forward to MainWindow. The timer exists only
 * after Loaded has run, so Search_TextChanged depends on that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using RalriRix.API;
using RalriRix.Calling;
using RalriRix.Models;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    public partial class RecentsPage : Page
    {
        private MessagingViewModel ViewModel;
        private System.Timers.Timer searchTimer;

        public RecentsPage()
        {
            // Set before InitializeComponent so bindings created while the XAML is built already
            // find the shared view model.
            DataContext = ViewModel = MessagingViewModel.Instance;

            this.Loaded += RecentsPage_Loaded;

            InitializeComponent();
        }

        /// <summary>
        /// Loaded can fire again each time the page re-enters the visual tree; this flag keeps the
        /// filter and timer setup to a single run.
        /// </summary>
        private bool firstLoad = true;

        private void RecentsPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstLoad)
            {
                firstLoad = false;

                var view = CollectionViewSource.GetDefaultView(RecentsListBox.ItemsSource);
                // The predicate reads the typeFilter field on every evaluation, so a later
                // reassignment applies on the next Refresh. With search text "ann", a row is kept
                // when it passes the type filter and its lowercased contact value or contact name
                // contains "ann".
                view.Filter =
                    c =>
                    {
                        var item = ((RalriRix.ViewModels.MessageViewModel)c);

                        return typeFilter(item) && (
                            item.ContactValue.ToLower().Contains(ViewModel.RecentsSearchFilter) ||
                            item.Contact.Name.ToLower().Contains(ViewModel.RecentsSearchFilter)
                            );
                    };

                // Debounce: each keystroke stops and restarts this timer, so the view refreshes
                // once, 200 ms after the last keystroke.
                searchTimer = new System.Timers.Timer(200);
                searchTimer.Elapsed += async (s, args) =>
                    {
                        // Stopping makes each burst of typing fire only once; Elapsed runs off the
                        // UI thread, so Refresh is marshalled through the dispatcher.
                        searchTimer.Stop();
                        await Application.Current.Dispatcher.BeginInvoke((Action)(() => view.Refresh()));
                    };

                // Selecting the first row raises SelectionChanged, which opens that row's
                // conversation.
                RecentsListBox.SelectedIndex = 0;
            }
        }

        // BUTTONS
        private async void CallButton_Click(object sender, RoutedEventArgs e)
        {
            var rvm = (RalriRix.ViewModels.MessageViewModel)((Button)sender).DataContext;

            // Switches the current conversation to this row's contact when needed, so MakeCall
            // receives the matching contact.
            if (ViewModel.CurrentContact == null || ViewModel.CurrentContact.ContactValue != rvm.ContactValue)
                await ViewModel.ShowConversation(rvm.ContactValue);

            await Calling.Calling.Instance.MakeCall(ViewModel.CurrentContact);
        }

        private async void ShowButton_Click(object sender, RoutedEventArgs e)
        {
            var rvm = (RalriRix.ViewModels.MessageViewModel)((Button)sender).DataContext;

            if (ViewModel.CurrentContact == null || ViewModel.CurrentContact.ContactValue != rvm.ContactValue)
                await ViewModel.ShowConversation(rvm.ContactValue);

            var window = (MainWindow)Window.GetWindow(this);
            var mPage = window.RightPane.Content as MessagesPage; // find out which page is shown, don't just load

            // When the right pane shows some other page, it navigates to the shared MessagesPage
            // instance.
            if (mPage == null)
                { mPage = (MessagesPage)MainWindow.Pages.MessagesPage; window.RightPane.Navigate(mPage); }

            // Stops when the row's message or call no longer exists in its store.
            if (rvm.Message != null && await Models.Messages.Instance.Get(rvm.Message.ID) == null)
                return;

            if (rvm.Call != null && await Models.Calls.Instance.Get(rvm.Call.ID) == null)
                return;

            // The loop loads older messages while the earliest loaded one is newer than the row
            // and the last load added anything. For example, a row at 10:00 with the earliest
            // loaded at 12:00 keeps loading until the earliest is at or before 10:00, the list is
            // empty, or a load returns 0.
            RalriRix.ViewModels.MessageViewModel earliestLoaded;

            // fetch messages until the selected converstaion is found
            while ((earliestLoaded = ViewModel.Messages.FirstOrDefault()) != null && earliestLoaded.Timestamp > rvm.Timestamp
                && await ViewModel.LoadOlderMessages(ViewModel.CurrentContact.ContactValue) > 0) ;

            // Looks the item up by ID, using the message ID when the row has a message and the
            // call ID otherwise.
            var selected = rvm.Message != null ? ViewModel.Messages[rvm.Message.ID] : ViewModel.Messages[rvm.Call.ID];
            
            mPage.MessagesListBox.ScrollIntoView(selected);
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var rvm = (RalriRix.ViewModels.MessageViewModel)((Button)sender).DataContext;

            var window = (MainWindow)Window.GetWindow(this);

            if (MessageBox.Show(window, "Would you like to remove the call with " + rvm.Contact.Name + "?", "Delete Call",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Removes the call when the row has one; otherwise it removes the message.
                if (rvm.Call != null)
                    await RalriRix.Models.Calls.Instance.Remove(rvm.Call);
                else
                    await RalriRix.Models.Messages.Instance.Remove(rvm.Message);
            }
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            searchTimer.Stop();
            searchTimer.Start();
        }

        /// <summary>
        /// Starts by accepting every row; the filter radio handlers replace it.
        /// </summary>
        private Predicate<RalriRix.ViewModels.MessageViewModel> typeFilter = o => true;

        private void HistoryTypeFilter_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still being built, before the list box field is
            // assigned.
            if (RecentsListBox == null)
                return;
            
            var view = CollectionViewSource.GetDefaultView(RecentsListBox.ItemsSource);
            // MissedHistoryFilter keeps text messages, VoicemailHistoryFilter keeps voicemails,
            // and any other sender clears the type filter.
            if (sender == MissedHistoryFilter)
                typeFilter = mv => mv.Message != null && mv.Message.Type == MessageType.MESSAGE_TYPE_TEXT;
            else if (sender == VoicemailHistoryFilter)
                typeFilter = mv => mv.Message != null && mv.Message.Type == MessageType.MESSAGE_TYPE_VOICEMAIL;
            else
                typeFilter = mv => true; // include all, no filter

            view.Refresh();
        }
       
        // Voicemail

        private void VoicemailSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // DataContext can be null or another type while the template is being set up; such
            // events are ignored.
            var rvm = ((Slider)sender).DataContext as RalriRix.ViewModels.MessageViewModel;
            if (rvm == null)
                return;

            MainWindow.Instance.VoicemailSeek(rvm, e.NewValue);
        }

        private void VoicemailPlayButton_Click(object sender, RoutedEventArgs e)
        {
            var rvm = ((Button)sender).DataContext as RalriRix.ViewModels.MessageViewModel;
            if (rvm == null)
                return;

            MainWindow.Instance.VoicemailPlay(rvm);
        }

        private void VoicemailPauseButton_Click(object sender, RoutedEventArgs e)
        {
            var rvm = (RalriRix.ViewModels.MessageViewModel)((Button)sender).DataContext;
            if (rvm == null)
                return;

            MainWindow.Instance.VoicemailPause(rvm);
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var rvm = ((Slider)sender).DataContext as RalriRix.ViewModels.MessageViewModel;
            if (rvm == null)
                return;

            MainWindow.Instance.VoicemailVolume(rvm, e.NewValue);
        }

        // LOADING

        private void RecentsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = Models.Utilities.FindVisualChild<ScrollViewer>(RecentsListBox);

            // we don't want to catch x axis scrolling or loading multiple times (i have seen it happen)
            if (e.VerticalChange != 0 && e.ExtentHeight - (e.VerticalOffset + e.ViewportHeight) < 30 && ViewModel.Calls.Count > 0)
            {
                scrollViewer.InvalidateArrange();
                scrollViewer.InvalidateMeasure();
                scrollViewer.InvalidateScrollInfo();
                scrollViewer.UpdateLayout(); // trigger new load
            }
        }
        
        private async void RecentsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem becomes null when the selection is cleared, for example when filtering
            // removes the selected row.
            if (RecentsListBox.SelectedItem != null)
            {
                await MessagingViewModel.Instance.ShowConversation(((MessageViewModel)RecentsListBox.SelectedItem).ContactValue);
            }
        }
    }
}
