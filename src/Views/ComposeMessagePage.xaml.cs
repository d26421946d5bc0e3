/*
 * A WPF page for choosing message recipients and starting a conversation with them. Recipients
 * come from a grouped, sorted contact list or from text typed into an editable combo box, and they
 * are kept in an ordered collection mirrored as the list's selection. The updatingContactList flag
 * stops SelectionChanged from reacting while RefreshCollectionView rebuilds that selection. A 200
 * ms timer, restarted on each text change, debounces the search filter. The bindings, sorting,
 * grouping and timer are set up only on the first Loaded; later loads rebuild the contact
 * dictionary and restart the search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RalriRix.API;
using RalriRix.Models;
using RalriRix.Resources;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for ComposeMessagePage.xaml
    /// </summary>
    public partial class ComposeMessagePage: Page
    {
        /// <summary>
        /// Chosen recipients in insertion order, built with ContactValue as the key selector; bound
        /// to Recipients and mirrored in ContactsList's selection.
        /// </summary>
        ObservableOrderedDictionary<string, Contact> recipients;
        /// <summary>
        /// Selectable contacts keyed by ContactValue, refilled on every Loaded.
        /// </summary>
        Dictionary<string, Contact> contactList;
        Timer searchTimer;
        /// <summary>
        /// Set while RefreshCollectionView rewrites the selection, so ContactsList_SelectionChanged
        /// ignores the changes it causes.
        /// </summary>
        bool updatingContactList;
        bool firstLoad;

        /// <summary>
        /// Last trimmed search text applied as a filter; the timer refilters only when the box
        /// differs from it.
        /// </summary>
        string currentSearch;
        
        public ComposeMessagePage()
        {
            firstLoad = true;
            currentSearch = "";

            this.Loaded += ComposeMessagePage_Loaded;
            InitializeComponent();

            SizeChanged += (o, e) =>
            {
                // Keeps the recipients display 150 narrower than the page, e.g. a 900-wide page
                // allows 750.
                Recipients.MaxWidth = e.NewSize.Width - 150;
            };
            recipients = new ObservableOrderedDictionary<string, Contact>(c => c.ContactValue);
            contactList = new Dictionary<string, Contact>();
            // One recipient enables Compose but keeps group naming collapsed; two or more also
            // show it.
            recipients.CollectionChanged += (o, args) =>
            {
                ComposeButton.IsEnabled = recipients.Count > 0;
                GroupNaming.Visibility = recipients.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        private void ComposeMessagePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears earlier picks each time the page is shown.
            recipients.Clear();
            ContactsList.SelectedItems.Clear();
            contactList.Clear();
            GroupName.Text = Strings.DefaultGroupName;

            // Leaves out groups, the self contact and the user's own username.
            foreach (Contact c in from c in Models.Contacts.Instance.List() where (c.ContactType != ContactType.CONTACT_TYPE_GROUP && c.ContactValue != AppInfo.Instance.SelfContact.ContactValue && c.ContactValue != AppInfo.Instance.Username) select c)
            {
                contactList.Add(c.ContactValue, c);
            }
            if(firstLoad)
            {
                firstLoad = false;
                //UI Nonsense
                ComposeButton.IsEnabled = false;
                GroupNaming.Visibility = System.Windows.Visibility.Collapsed;
                Recipients.ItemsSource = recipients;
                // These are lazy queries over contactList, so refilling the dictionary on later
                // loads changes what they yield when re-enumerated.
                ContactsList.ItemsSource = from kvp in contactList select kvp.Value;
                CurrentRecipient.ItemsSource = from kvp in contactList select kvp.Value.Name;


                // The ListBox's default view carries the Name sort, the PreviewLetter grouping and
                // the search filter set later.
                CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(ContactsList.ItemsSource);

                view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                PropertyGroupDescription groupDescription = new PropertyGroupDescription("PreviewLetter");
                view.GroupDescriptions.Add(groupDescription);

                //Value setting
                searchTimer = new Timer(200);
                searchTimer.Elapsed += async (s, args) =>
                {
                    // Elapsed runs off the UI thread, so the work is marshalled to the dispatcher;
                    // stopping first gives one tick per burst of typing.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(async delegate
                  {
                      searchTimer.Stop();
                      if (CurrentRecipient.Text.Trim() != currentSearch)
                      {
                          currentSearch = CurrentRecipient.Text.Trim();
                          if (currentSearch.Length == 0)
                          {
                              view.Filter = o =>
                                  {
                                      return true;
                                  };
                          }
                          else
                          {
                              view.Filter = o =>
                              {
                                  Contact c = (Contact)o;
                                  // Case-sensitive substring match on either the contact value or
                                  // the name.
                                  return c.ContactValue.Contains(currentSearch) || c.Name.Contains(currentSearch);
                              };
                          }
                          view.Refresh();
                          // Reselects the recipients after the refresh, with SelectionChanged
                          // suppressed.
                          RefreshCollectionView();
                          // With no need for a matching contact, a valid number or email, or a
                          // value the network check accepts, enables Compose.
                          if(Utilities.IsValid(currentSearch) && (Utilities.IsNumber(currentSearch) || Utilities.IsEmail(currentSearch) || await Users.CheckNetwork(currentSearch)))//too hard to do checking -- only do subscriber and email addresses
                          {
                              //Allow invitation of someone to the app
                              ComposeButton.IsEnabled = true;
                          }
                      }
                  }));
                };
            }

            // The trailing space makes currentSearch differ from any trimmed text, so the next
            // tick always reapplies the filter, e.g. an empty box compared with " " installs the
            // show-all filter.
            currentSearch += " ";
            searchTimer.Start();
            RefreshCollectionView();
        }

        async void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter, or a space typed when the text already ends in a space, commits the typed
            // recipient.
            if (e.Key == Key.Return || (e.Key == Key.Space && CurrentRecipient.Text.LastOrDefault() == ' '))
            {
                e.Handled = true;
                await EnterRecipient();
            }
            else if(e.Key == Key.Back)
            {
                // Backspace with the caret at the start removes the last recipient from both the
                // collection and the list selection.
                TextBox box = (TextBox)CurrentRecipient.Template.FindName("PART_EditableTextBox", CurrentRecipient);
                if (box.CaretIndex == 0 && recipients.Count > 0)
                {
                    Contact c = recipients.ElementAt(recipients.Count - 1);
                    recipients.Remove(c);
                    ContactsList.SelectedItems.Remove(c);
                }
            }
        }

        async void CurrentRecipient_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box only enters a typed recipient; it never composes.
            if (CurrentRecipient.Text.Trim() != "") await EnterRecipient();
        }

        /// <summary>
        /// Resolves the text by contact value, then by exact name, then as a new Contact if valid;
        /// a phone-number contact must also pass the network check. An invalid entry returns early
        /// and leaves the text in the box.
        /// </summary>
        async Task EnterRecipient()
        {
            string recipient = CurrentRecipient.Text.Trim();
            // An empty box makes Enter act as a Compose click. With no recipients the Click
            // handler returns at once.
            if(recipient == "")
            {
                ComposeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return;
            }
            Contact recipientContact = null;
            if (!contactList.TryGetValue(recipient, out recipientContact))
            {
                // With no match this yields a default pair whose Value is null, so
                // recipientContact stays null.
                var match = contactList.FirstOrDefault(kvp => kvp.Value.Name == recipient);
                recipientContact = match.Value;
            }
            if(recipientContact == null)
            {
                if(!Utilities.IsValid(recipient))
                {
                    return;
                }
                else
                {
                    recipientContact = new Contact(recipient);
                    if (recipientContact.ContactType == ContactType.CONTACT_TYPE_TN)
                    {
                        if(!await Users.CheckNetwork(recipient))
                        {
                            return;
                        }
                    }
                }
                
            }
            // An existing recipient is not added twice, but the box is still cleared.
            if (!recipients.Contains(recipientContact))
            {
                recipients.Add(recipientContact);
                ContactsList.SelectedItems.Add(recipientContact);
            }
            CurrentRecipient.Text = "";
        }

        private void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(updatingContactList)
            {
                return;
            }
            ICollectionView view = CollectionViewSource.GetDefaultView(ContactsList.ItemsSource);
            foreach (Contact c in e.RemovedItems)
            {
                // Only contacts still in the filtered view are removed, so a recipient hidden by
                // the current search stays a recipient.
                if(view.Cast<Contact>().Contains(c))
                {
                    recipients.Remove(c);
                }
            }
            foreach(Contact c in e.AddedItems)
            {
                if(!recipients.Contains(c))
                {
                    recipients.Add(c);
                }
            }
        }

        async void ComposeButton_Click(object sender, RoutedEventArgs e)
        {
            if (recipients.Count == 0)
                return;
            string convGroupName = null;
            // The group name is passed only for two or more recipients; otherwise it is null.
            if (recipients.Count > 1)
                convGroupName = GroupName.Text;
            ConversationViewModel conversation = await MessagingViewModel.Instance.NewConversation(recipients.ToList(), convGroupName);
            // The conversation is created first, then shown by its ContactValue.
            await MessagingViewModel.Instance.ShowConversation(conversation.ContactValue);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            GroupName.Text = Strings.DefaultGroupName;
            NavigationService.GoBack();
        }

        public void RefreshCollectionView()
        {
            // Rebuilds the selection from recipients so the list reflects them after filtering or
            // reloading.
            updatingContactList = true;
            ContactsList.SelectedItems.Clear();
            foreach(Contact c in recipients)
            {
                ContactsList.SelectedItems.Add(c);
            }
            updatingContactList = false;
        }

        private void CurrentRecipient_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-derives Compose from recipients alone, dropping any enablement the previous
            // search granted; restarting the timer makes the search run 200 ms after the last
            // keystroke.
            ComposeButton.IsEnabled = recipients.Count > 0;
            searchTimer.Stop();
            searchTimer.Start();
        }
    }
}
