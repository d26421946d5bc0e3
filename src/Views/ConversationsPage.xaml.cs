/*
 * Code-behind for a page that lists conversations from the shared MessagingViewModel and keeps the
 * list selection in step with the view model's current contact. Selection flows both ways: picking
 * an item calls ShowConversation, and a change of CurrentContact selects the matching item. On
 * first load a filter is put on the list's default collection view, and a 200 ms timer delays
 * refreshing it until typing in the search box pauses. Per-item buttons handle invites, deletes
 * and renames; rename state lives on the ConversationViewModel through its Editing flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using RalriRix.ViewModels;
using System.Collections.Specialized;
using RalriRix.Models;
using Microsoft.Win32;
using System.Windows.Threading;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for ConversationsPage.xaml
    /// </summary>
    public partial class ConversationsPage : Page
    {
        private MessagingViewModel ViewModel;
        private System.Timers.Timer searchTimer;
        bool firstLoad = true;
        /// <summary>
        /// The conversation the user last picked. SelectionChanged restores it when the list
        /// selection goes empty while a contact is shown.
        /// </summary>
        ConversationViewModel currentSelectedItem = null;

        public ConversationsPage()
        {
            // DataContext is set before InitializeComponent so bindings declared in the XAML
            // resolve against the singleton view model.
            this.DataContext = ViewModel = MessagingViewModel.Instance;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.Conversations.CollectionChanged += Conversations_CollectionChanged;
            this.Loaded += ConversationsPage_Loaded;
            InitializeComponent();

        }

        async void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentContact")
            {
                // The selection change is dispatched onto the UI thread. ScrollIntoView runs even
                // when CurrentContact is null, using whatever item is still selected.
                await Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ViewModel.CurrentContact != null)
                    {
                        // Conversations is indexed by contact value, so this selects the
                        // conversation belonging to the current contact.
                        ConversationsListBox.SelectedItem = ViewModel.Conversations[ViewModel.CurrentContact.ContactValue];
                    }
                    this.ConversationsListBox.ScrollIntoView(ConversationsListBox.SelectedItem);

                }));
            }
        }

        void Conversations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

        }

        private void ConversationsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire each time the page is shown again. The flag limits the filter and
            // timer setup to one time, while the selection code below runs on every load.
            if (firstLoad)
            {
                firstLoad = false;
                var view = (CollectionView)CollectionViewSource.GetDefaultView(ConversationsListBox.ItemsSource);
                // An item passes if its lowercased contact value or contact name contains the view
                // model's search text.
                view.Filter = (c) =>
                {
                    var conversation = (ConversationViewModel)c;
                    return conversation.ContactValue.ToLower().Contains(ViewModel.ConversationSearchFilter) ||
                    conversation.Contact.Name.ToLower().Contains(ViewModel.ConversationSearchFilter);
                };
                searchTimer = new System.Timers.Timer(200);
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the view refresh
                // is sent to the dispatcher. Stopping first keeps the auto-resetting timer from
                // firing again.
                searchTimer.Elapsed += async (s, args) =>
                {
                    searchTimer.Stop();
                    await Application.Current.Dispatcher.BeginInvoke((Action)view.Refresh);
                };

            }
            if (ViewModel.CurrentContact != null)
            {
                ConversationsListBox.SelectedItem = ViewModel.Conversations[ViewModel.CurrentContact.ContactValue];
            }
            else
            {
                // With no current contact, the first item is selected, which in turn makes
                // SelectionChanged show that conversation.
                ConversationsListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Occurs when any part of the listView is pressed.  Our job here is to determine if it 
        /// is pressed on an item other than the current contact's conversation and show it.  
        /// </summary>
        private async void Conversations_PreviewMouseDown(object sender, MouseEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click
            // on empty list space gives null and does nothing.
            ListBoxItem container = ItemsControl.ContainerFromElement(ConversationsListBox, e.OriginalSource as DependencyObject) as ListBoxItem;

            if (container != null)
            {
                if (((ConversationViewModel)container.Content).Contact != ViewModel.CurrentContact)
                {
                    currentSelectedItem = (ConversationViewModel)container.Content;
                    await ViewModel.ShowConversation(currentSelectedItem.ContactValue).ConfigureAwait(false);
                }
            }
        }

        private async void Conversations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection only drives ShowConversation while no contact is current. After that,
            // mouse-down and CurrentContact changes take over.
            if (ViewModel.CurrentContact == null)
            {
                var selected = (ConversationViewModel)ConversationsListBox.SelectedItem;
                if (selected != null)
                {
                    currentSelectedItem = selected;
                    await ViewModel.ShowConversation(selected.ContactValue);
                }
            }
            else
            {
                if (ConversationsListBox.SelectedItem == null)
                {
                    ConversationsListBox.SelectedItem = currentSelectedItem;
                }
            }
        }

        private void InviteButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ConversationViewModel)((Button)sender).DataContext;
            var win = (MainWindow)Window.GetWindow(this);
            ((GroupInvitePage)MainWindow.Pages.GroupInvitePage).CurrentGroup = viewModel.Conversation;
            win.RightPane.Navigate(MainWindow.Pages.GroupInvitePage);
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            ConversationViewModel c = (ConversationViewModel)((Button)sender).DataContext;
            c.Editing = true;
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ConversationViewModel)((Button)sender).DataContext;
            var win = (MainWindow)Window.GetWindow(this);

            var result = MessageBox.Show(win, "Would you like to remove the conversation with " + viewModel.Contact.Name + "?", "Delete Conversation", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                await ViewModel.DeleteConversation(viewModel.Conversation);
                // After the delete, the selection resets to the first item, and that conversation
                // is shown if any remain.
                ConversationsListBox.SelectedIndex = 0;
                if (ViewModel.Conversations.Count > 0)
                {
                    await ViewModel.ShowConversation(ViewModel.Conversations.FirstOrDefault().ContactValue);
                }
            }
        }

        private void Conversation_TextChanged(object sender, TextChangedEventArgs e)
        {
            var convo = (sender as TextBox).DataContext as ConversationViewModel;
            if (convo == null) return;

            (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            convo.CheckEditsValid();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ConversationViewModel)((Button)sender).DataContext;
            viewModel.Editing = false;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ConversationViewModel)((Button)sender).DataContext;
            viewModel.Editing = false;
            var contact = viewModel.Contact;
            // The name is trimmed, so "  Ann " is saved as "Ann". The local contact store is
            // updated and the conversation refreshed before the rename is sent through the API.
            contact.Name = viewModel.EditingName.Trim();
            await Contacts.Instance.Update(contact);
            await viewModel.RefreshConversation();
            await RalriRix.API.Users.Rename(contact);
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting on each keystroke means the filter refreshes only once, 200 ms after the
            // last change.
            searchTimer.Stop();
            searchTimer.Start();
        }

        private void ComposeButton_Click(object sender, RoutedEventArgs e)
        {
            var win = (MainWindow)Window.GetWindow(this);
            win.RightPane.Navigate(MainWindow.Pages.ComposeMessagePage);
        }
    }
}
