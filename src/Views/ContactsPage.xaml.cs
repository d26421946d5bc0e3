/*
 * Drives a contact list page that uses the shared contacts view model. On first load it sorts and
 * groups the list's default collection view and sets up a debounced search filter. Add and edit
 * forms are driven by each view model's Editing flag. Text boxes push keystrokes into the view
 * model, and save handlers copy the edited name and avatar into a contact, persist it through the
 * Contacts store, then refresh the view. Selecting a contact asks the messaging view model to show
 * its conversation; deleting asks for confirmation, removes any conversation, then removes the
 * contact.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using RalriRix.API;
using RalriRix.Models;
using RalriRix.ViewModels;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Collections.Generic;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for ContactsPage.xaml
    /// </summary>
    public partial class ContactsPage : Page
    {
        private ContactsViewModel ViewModel;
        private Timer searchTimer;
        /// <summary>
        /// Loaded can fire again when the page is shown again, so this gates the one-time setup of
        /// sorting, grouping and the timer.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Last search text applied to the filter, kept in trimmed lowercase form so the timer can
        /// skip a refresh when nothing changed.
        /// </summary>
        private string currentSearch = "";

        public ContactsPage()
        {
            // The data context is set before InitializeComponent so the XAML bindings resolve
            // against the singleton view model.
            this.DataContext = ViewModel = ContactsViewModel.Instance;
            this.Loaded += ContactsPage_Loaded;
            InitializeComponent();
        }

        private void ContactsPage_Loaded(object sender, RoutedEventArgs e)
        {
            var view = (CollectionView)CollectionViewSource.GetDefaultView(ContactsList.ItemsSource);

            if (firstLoad)
            {
                firstLoad = false;

                view.SortDescriptions.Clear();
                // Contacts are grouped by Contact.PreviewLetter and sorted by Contact.Name
                // ascending.
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Contact.Name", System.ComponentModel.ListSortDirection.Ascending));
                var groupDescription = new PropertyGroupDescription("Contact.PreviewLetter");
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(groupDescription);

                // Each keystroke restarts this 200 ms interval, so the filter runs only once
                // typing pauses for 200 ms.
                searchTimer = new Timer(200);
                searchTimer.Elapsed += async (s, args) => {
                    // Elapsed is raised off the UI thread, so reading Search.Text and changing the
                    // view are marshalled to the dispatcher.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ((Timer)s).Stop();
                        // For example, "  Ann " becomes "ann".
                        var search = Search.Text.Trim().ToLower();

                        if (search == currentSearch) return;
                        currentSearch = search;

                        if (currentSearch.Length == 0)
                        {
                            view.Filter = (o) => true;
                        }
                        else
                        {
                            // The lambda reads the currentSearch field when it runs rather than
                            // copying it, and matches a substring of either the contact value or
                            // the name, ignoring case.
                            view.Filter = (o) =>
                            {
                                var contact = (ContactViewModel)o;
                                return contact.Contact.ContactValue.ToLower().Contains(currentSearch)
                                    || contact.Contact.Name.ToLower().Contains(currentSearch);
                            };
                        }
                        view.Refresh();
                    })).Task;
                };
            }
            // A trimmed search never ends in a space, so this forces the next timer tick to
            // reapply the filter and refresh after every load.
            currentSearch += " ";
            searchTimer.Start();
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping before starting resets the interval, which gives the debounce.
            searchTimer.Stop();
            searchTimer.Start();
        }

        private async void ContactsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var contactViewModel = (ContactViewModel)ContactsList.SelectedItem;
            // When nothing is selected, null is passed to ShowConversation.
            await MessagingViewModel.Instance.ShowConversation(contactViewModel?.Contact.ContactValue);
        }

        private void NewContactButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.NewContact.Editing = true;
        }

        /// <summary>
        /// Pushes every keystroke to the view model so validation sees the current text.
        /// </summary>
        private void NewContact_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void NewCancelButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.NewContact.Editing = false;
        }

        private async void NewSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // For a telephone-number contact, a false result from Users.CheckNetwork ends the save
            // and leaves the form open.
            var contactValue = ViewModel.NewContact.EditingContactValue;
            await ViewModel.NewContact.CheckEditsValid();
            if (ViewModel.NewContact.EditsValid)
            {
                var contact = new Contact(contactValue);
                if (contact.ContactType == ContactType.CONTACT_TYPE_TN)
                {
                    if (!await Users.CheckNetwork(contactValue)) return;
                }
                ViewModel.NewContact.Editing = false;
                // Without an entered name, the contact keeps the name its constructor set.
                if (!String.IsNullOrEmpty(ViewModel.NewContact.EditingName))
                {
                    contact.Name = ViewModel.NewContact.EditingName;
                }
                contact.Avatar = ViewModel.NewContact.EditingAvatar;
                // The view is refreshed so the new contact gets sorted and grouped.
                await Contacts.Instance.Add(contact);

                ((CollectionView)CollectionViewSource.GetDefaultView(ContactsList.ItemsSource)).Refresh();
            }
        }

        private void NewAvatarButton_Click(object sender, RoutedEventArgs e)
        {
            // The new-contact view model is passed as the sender, which AvatarButton_Click accepts
            // through its `as` cast.
            AvatarButton_Click(ViewModel.NewContact, new RoutedEventArgs());
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ((ContactViewModel)((Button)sender).DataContext);
            vm.Editing = true;
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ((ContactViewModel)((Button)sender).DataContext);
            var window = (MainWindow)Window.GetWindow(this);
            var result = MessageBox.Show(window, "Would you like to remove " + vm.Contact.Name + " from your contact list?", "Delete Contact", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // The conversation is deleted before the contact is removed.
                if (vm.Contact.Conversation != null)
                {
                    await MessagingViewModel.Instance.DeleteConversation(vm.Contact.Conversation);
                }
                await Contacts.Instance.Remove(vm.Contact);

                // After removal, selection moves to the first item, which triggers the selection
                // handler.
                ContactsList.SelectedIndex = 0;
            }
        }

        private void Contact_TextChanged(object sender, TextChangedEventArgs e)
        {
            var vm = ((TextBox)sender).DataContext as ContactViewModel;
            // Edits are pushed only when the text box is bound to a contact view model.
            if (vm == null) return;

            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ((ContactViewModel)((Button)sender).DataContext);
            vm.Editing = false;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ((ContactViewModel)((Button)sender).DataContext);
            vm.Editing = false;

            var contact = vm.Contact;
            // The edited name is trimmed before it is stored; an all-space name becomes empty.
            contact.Name = vm.EditingName.Trim();
            contact.Avatar = vm.EditingAvatar;
            await Contacts.Instance.Update(contact);

            ((CollectionView)CollectionViewSource.GetDefaultView(ContactsList.ItemsSource)).Refresh();
        }

        private void AvatarButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is either a ContactViewModel passed directly or a Button whose data
            // context is one.
            var vm = sender as ContactViewModel ?? ((ContactViewModel)((Button)sender).DataContext);
            var dialog = new OpenFileDialog();
            dialog.Filter = "Image files (*.png; *.jpg; *.bmp; *.gif)|*.png;*.jpg;*.bmp;*.gif|All files (*.*)|*.*";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            // ShowDialog returns a nullable bool, so only an explicit true, meaning a file was
            // chosen, continues.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // A file that cannot be read or decoded as an image (one picked under "All files")
                    // shows the message below.
                    vm.EditingAvatar = Utilities.StoreAvatarImage(new BitmapImage(new Uri(dialog.FileName)));
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is NotSupportedException || ex is FormatException)
                {
                    MainWindow mw = (MainWindow)Window.GetWindow(this);
                    MessageBox.Show(mw, "Could not read image.", "Error", MessageBoxButton.OK);
                }
            }
        }
    }
}
