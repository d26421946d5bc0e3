/*
 * Code-behind for a page that picks contacts to invite into a group conversation. Contacts are
 * typed into an editable combo box and confirmed with Enter, or ticked in a sorted, letter-grouped
 * list. Both paths feed one recipients collection, whose count enables the invite button. Typing
 * restarts a 200 ms timer whose tick filters the list on the UI thread and then reselects the
 * recipients, since filtering can drop selections. CurrentGroup must be assigned before the page
 * loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RalriRix.Models;
using RalriRix.API;
using System.Collections.ObjectModel;
using RalriRix.ViewModels;
using System.Windows.Controls.Primitives;
using System.Timers;

namespace RalriRix.Views {
    /// <summary>
    /// Interaction logic for GroupInvitePage.xaml
    /// </summary>
    public partial class GroupInvitePage : Page {
        public Conversation CurrentGroup;
        /// <summary>
        /// The only store of chosen contacts; the list selection is kept matching it.
        /// </summary>
        private ObservableCollection<Contact> recipients;
        private List<Contact> contactList;
        private Timer searchTimer;
        /// <summary>
        /// True while RefreshCollectionView rebuilds the selection, so
        /// ContactsList_SelectionChanged ignores those changes.
        /// </summary>
        private bool updatingContactList;
        private bool firstLoad = true;
        /// <summary>
        /// Last applied filter text, trimmed except for the marker space appended on load.
        /// </summary>
        private string currentSearch = "";

        public GroupInvitePage() {
            Loaded += GroupInvitePage_Loaded;
            InitializeComponent();

            SizeChanged += (o, e) => {
                // Leaves 150 units of the page width for the rest of the row, e.g. an 800-wide
                // page caps the recipient list at 650.
                Recipients.MaxWidth = e.NewSize.Width - 150;
            };
            recipients = new ObservableCollection<Contact>();
            contactList = new List<Contact>();
            recipients.CollectionChanged += (o, args) => {
                InviteButton.IsEnabled = recipients.Count > 0;
            };
            
        }

        void GroupInvitePage_Loaded(object sender, RoutedEventArgs e) {
            // Each visit starts with no recipients and the current contacts; the list's view reads
            // them again on the search timer's next tick.
            recipients.Clear();
            contactList.Clear();
            contactList.AddRange(Contacts.Instance.List()
                .Where(c => c.ContactType != ContactType.CONTACT_TYPE_GROUP && c.ContactValue != AppInfo.Instance.SelfContact.ContactValue && c.ContactValue != AppInfo.Instance.Username));
            if (CurrentGroup == null) {
                throw new ArgumentException("Current group conversation not set");
            }
            // Bindings, sorting, grouping and the timer are set up once; later loads reuse them.
            if (firstLoad) {
                firstLoad = false;
                InviteButton.IsEnabled = false;
                Recipients.ItemsSource = recipients;
                ContactsList.ItemsSource = contactList;
                CurrentRecipient.ItemsSource = contactList.Select(c => c.Name);
                CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(ContactsList.ItemsSource);
                view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                PropertyGroupDescription groupDescription = new PropertyGroupDescription("PreviewLetter");
                view.GroupDescriptions.Add(groupDescription);
                searchTimer = new Timer(200);
                // System.Timers.Timer raises Elapsed on a pool thread, so the work is marshalled
                // to the dispatcher; stopping first makes each restart fire once.
                searchTimer.Elapsed += async (object s, ElapsedEventArgs args) => {
                    await Application.Current.Dispatcher.BeginInvoke((Action)(() => {
                        searchTimer.Stop();
                        if (CurrentRecipient.Text.Trim() == currentSearch) {
                            return;
                        }
                        currentSearch = CurrentRecipient.Text.Trim();

                        if (currentSearch.Length == 0) {
                            view.Filter = o => true;
                        } else {
                            view.Filter = o => {
                                Contact c = (Contact)o;
                                // A contact matches when its value or name contains the trimmed
                                // text, compared case-sensitively.
                                return c.ContactValue.Contains(currentSearch) || c.Name.Contains(currentSearch);
                            };
                        }

                        view.Refresh();
                        // Refreshing the view can change the list's selection, so the recipients
                        // are selected again afterwards.
                        RefreshCollectionView();
                    }));
                };
            }
            // Trimmed text never ends in a space, so this forces the next tick past the
            // unchanged-text check and reapplies the filter; e.g. "ann" becomes "ann ", which
            // differs from the text "ann".
            currentSearch += " ";
            searchTimer.Start();
            RefreshCollectionView();
        }

        public void RefreshCollectionView() {
            updatingContactList = true;
            ContactsList.SelectedItems.Clear();
            foreach (Contact contact in recipients) {
                ContactsList.SelectedItems.Add(contact);
            }
            updatingContactList = false;
        }

        private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                e.Handled = true;
                string recipient = CurrentRecipient.Text.Trim();
                // Enter on an empty box acts as the invite button.
                if (recipient == "") {
                    InviteButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return;
                }
                // Exact value match first, then the first name match, else a new contact built
                // from the typed text; SingleOrDefault throws if two contacts share the value.
                Contact contact = contactList.SingleOrDefault(c => c.ContactValue == recipient);
                if (contact == null) {
                    contact = contactList.FirstOrDefault(c => c.Name == recipient);
                }
                if (contact == null) {
                    contact = new Contact(recipient);
                }
                if (!recipients.Contains(contact)) {
                    recipients.Add(contact);
                    ContactsList.SelectedItems.Add(contact);
                }

                CurrentRecipient.Text = "";
            } else if (e.Key == Key.Back) {
                TextBox box = (TextBox)CurrentRecipient.Template.FindName("PART_EditableTextBox", CurrentRecipient);
                // Backspace with the caret at the start removes the last recipient instead of
                // editing text.
                if (box.CaretIndex == 0 && recipients.Count > 0) {
                    Contact contact = recipients.ElementAt(recipients.Count - 1);
                    recipients.Remove(contact);
                    ContactsList.SelectedItems.Remove(contact);
                }
            }
        }

        private void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (updatingContactList) {
                return;
            }
            ICollectionView view = CollectionViewSource.GetDefaultView(ContactsList.ItemsSource);
            foreach (Contact contact in e.RemovedItems) {
                // Only contacts still visible drop out; items the filter hid leave the selection
                // but remain recipients.
                if (view.Cast<Contact>().Contains(contact)) {
                    recipients.Remove(contact);
                }
            }
            foreach (Contact contact in e.AddedItems) {
                if (!recipients.Contains(contact)) {
                    recipients.Add(contact);
                }
            }
        }

        private async void InviteButton_Click(object sender, RoutedEventArgs e) {
            // The invitations complete before the group conversation is shown.
            await MessagingViewModel.Instance.ConversationInviteMembers(CurrentGroup, recipients.ToList());
            await MessagingViewModel.Instance.ShowConversation(CurrentGroup.ContactValue);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            this.NavigationService.GoBack();
        }

        private void CurrentRecipient_TextChanged(object sender, TextChangedEventArgs e) {
            // Restarting on every change debounces the search: the tick comes 200 ms after the
            // last keystroke.
            searchTimer.Stop();
            searchTimer.Start();
        }
    }
}
