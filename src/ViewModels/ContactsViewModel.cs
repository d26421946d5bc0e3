/*
 * Holds the contact list as a keyed, observable collection of ContactViewModel, indexed by contact
 * value and filled from the store once when the singleton is created. After that, the store's
 * CollectionChanged events patch the list. Add inserts contacts not yet listed, Replace swaps the
 * Contact inside the existing view model (or adds one) and refreshes the messaging view model, and
 * Remove drops the entry. Every change runs under contactsLock, which WPF bindings share once
 * collection synchronization is enabled, so the store may raise these events from any thread.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using RalriRix.Models;
using RalriRix.Resources;

namespace RalriRix.ViewModels
{
    /// <summary>
    /// Singleton view model for the contact list, kept in step with the local store through
    /// Models.Contacts' CollectionChanged.
    /// </summary>
    public class ContactsViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared between the event handler and WPF's collection synchronization; both must hold it
        /// to read or change Contacts.
        /// </summary>
        private object contactsLock = new object();

        public ObservableOrderedDictionary<string, ContactViewModel> Contacts { get; private set; }

        /// <summary>
        /// The editor of the contacts page's "New Contact" form; its contact stays empty.
        /// </summary>
        public ContactViewModel NewContact { get; private set; }

        private ContactsViewModel()
        {
            // The key selector reads each view model's Contact.ContactValue, so replacing a view
            // model's Contact with one of a different value would leave it under its old key.
            Contacts = new ObservableOrderedDictionary<string, ContactViewModel>(c => c.Contact.ContactValue,
                Models.Contacts.Instance.List().Select(c => new ContactViewModel(c)).ToList());
            NewContact = new ContactViewModel(new Contact());
            // Queued on the dispatcher so the synchronization is registered on the UI thread;
            // until it runs, bindings do not take contactsLock. Application.Current must exist
            // when Instance is first used.
            Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                BindingOperations.EnableCollectionSynchronization(Contacts, contactsLock);
            }));
            Models.Contacts.Instance.CollectionChanged += Contacts_CollectionChanged;
        }

        /// <summary>
        /// Returns a completed Task because the store's event expects one; all the work is
        /// synchronous and runs under the lock.
        /// </summary>
        private Task Contacts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (contactsLock)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (Contact c in e.NewItems)
                    {
                        // An Add for a value already listed leaves the existing view model and its
                        // Contact unchanged.
                        if (!Contacts.ContainsKey(c.ContactValue))
                            Contacts.Add(new ContactViewModel(c));
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    foreach (Contact c in e.NewItems)
                    {
                        var vm = Contacts[c.ContactValue];
                        // A null result is treated as a missing entry, so a Replace for an
                        // unlisted contact adds it instead.
                        if (vm != null)
                            vm.Contact = c;
                        else
                            Contacts.Add(new ContactViewModel(c));
                        // Runs for every replaced contact, including newly added ones, while
                        // contactsLock is still held.
                        MessagingViewModel.Instance.RefreshContact(c);
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (Contact c in e.OldItems)
                    {
                        var vm = Contacts[c.ContactValue];
                        if (vm != null)
                            Contacts.Remove(vm);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The static initializer runs the private constructor once, the first time the type is
        /// used.
        /// </summary>
        private static ContactsViewModel instance = new ContactsViewModel();

        public static ContactsViewModel Instance
        {
            get { return instance; }
        }
    }
}
