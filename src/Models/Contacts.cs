/*
 * Keeps the user's contacts in the local database and raises an async CollectionChanged event
 * after each write. Each method opens its own short-lived RalriRixDataContext, and Get, Add,
 * Update and SetName do that database work inside Task.Run. Adding contacts also queues a new
 * Conversation for any contact value without one and hands those to Conversations.Instance before
 * the contact event fires. Removing a contact also removes its conversation and messages through
 * Conversations.Instance and Messages.Instance. Writes submit with ContinueOnConflict, and any
 * change conflicts are resolved by reloading database values over the current ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Specialized;

namespace RalriRix.Models
{
    /// <summary>
    /// A collection of the user's contacts.
    /// 
    /// This is a singleton class.  Use Instance to access it.
    /// </summary>
    public class Contacts
    {
        /// <summary>
        /// Created by the static initializer, so every caller of Instance shares this object and
        /// its CollectionChanged subscribers.
        /// </summary>
        private static Contacts instance = new Contacts();
        public static Contacts Instance { get { return instance; } }

        /// <summary>
        /// Subscribers are awaited through InvokeAsync with this collection as sender; the field is
        /// public and assignable, which is why NotifyCollectionChanged checks it for null.
        /// </summary>
        public RalriRix.Resources.AsyncDelegate<NotifyCollectionChangedEventArgs> CollectionChanged = new Resources.AsyncDelegate<NotifyCollectionChangedEventArgs>();
        protected async Task NotifyCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                await CollectionChanged.InvokeAsync(this, e);
        }

        /// <summary>
        /// Gets the contact with the given value.
        /// </summary>
        /// <param name="contactValue">The value to search by.  It is normalized before the lookup.</param>
        public async Task<Contact> Get(string contactValue)
        {
            // Only Get normalizes; Add, Update, SetName and Remove compare ContactValue exactly as
            // passed in.
            contactValue = Utilities.NormalizeContactValue(contactValue);
            return await Task.Run(() =>
            {
                // SingleOrDefault returns null when no row matches and throws if more than one
                // does.
                using (RalriRixDataContext db = new RalriRixDataContext(true))
                    return db.Contacts.SingleOrDefault(c => c.ContactValue == contactValue);
            });
        }

        /// <summary>
        /// Adds the specified contact.
        /// </summary>
        public Task Add(Contact contact)
        {
            // Wraps the contact in a one-item batch so both overloads share the same insert,
            // conversation and event logic.
            return Add(new List<Contact> { contact });
        }
        /// <summary>
        /// Adds the specified contacts.
        /// </summary>
        public async Task Add(IEnumerable<Contact> contacts)
        {
            // Declared outside the lambda so results gathered on the worker thread can drive the
            // conversation and event steps after it completes.
            List<Contact> added = null;
            List<Contact> updated = null;
            Dictionary<string, Conversation> conversations = null;

            await Task.Run(() =>
            {
                added = new List<Contact>();
                updated = new List<Contact>();
                conversations = new Dictionary<string, Conversation>();

                using (RalriRixDataContext db = new RalriRixDataContext(true))
                {
                    foreach (Contact contact in contacts)
                    {
                        // Each lookup queries the database, so an earlier contact in this batch
                        // that is only pending insert is not found there; a repeated new value is
                        // added once.
                        Contact existing = db.Contacts.SingleOrDefault(c => c.ContactValue == contact.ContactValue);
                        if (existing != null)
                        {
                            // Copy moves the incoming values onto the tracked row so SubmitChanges
                            // saves them; the tracked row, not the argument, is what the Replace
                            // event reports.
                            existing.Copy(contact);
                            updated.Add(existing);
                        }
                        else if (!added.Exists(c => c.ContactValue == contact.ContactValue))
                        {
                            added.Add(contact);
                        }

                        // Each contact value is checked once per batch, and a Conversation is
                        // queued only when the database has none. Example: a batch of A, A, B
                        // where only B has a conversation queues one new Conversation, for A.
                        if (!conversations.ContainsKey(contact.ContactValue))
                        {
                            Conversation conversation = db.Conversations.SingleOrDefault(c => c.ContactValue == contact.ContactValue);
                            if (conversation == null)
                                conversations[contact.ContactValue] = new Conversation(contact.ContactValue, contact.ContactType);
                        }
                    }

                    // Only new contacts are inserted; updated rows are already tracked by this
                    // context and are saved by the same SubmitChanges.
                    db.Contacts.InsertAllOnSubmit(added);
                    try
                    {
                        // ContinueOnConflict attempts every change before throwing; after
                        // conflicting rows are reloaded, the added, updated and conversation lists
                        // are still reported unchanged.
                        db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                    }
                    catch (System.Data.Linq.ChangeConflictException) //if there are conflicts
                    {
                        foreach (System.Data.Linq.ObjectChangeConflict conflict in db.ChangeConflicts)
                            conflict.Resolve(System.Data.Linq.RefreshMode.OverwriteCurrentValues);
                    }
                    catch (Exception)
                    {
                        // Nothing of the batch was saved, so no conversation or event follows.
                        added.Clear();
                        updated.Clear();
                        conversations.Clear();
                    }
                }
            });

            // Runs after the context is disposed, and is awaited so the conversation add finishes
            // before contact subscribers are notified.
            if (conversations.Count > 0)
                await Conversations.Instance.Add(conversations.Values);

            if (added.Count > 0)
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            // The same list is passed as both new and old items because Copy updated those row
            // objects in place.
            if (updated.Count > 0)
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, updated, updated));
        }

        /// <summary>
        /// Replaces the contact.
        /// </summary>
        public async Task Update(Contact contact)
        {
            await Task.Run(() =>
            {
                using (RalriRixDataContext db = new RalriRixDataContext(true))
                {
                    // Update requires the contact to be stored already, since the lookup result is
                    // used without a null check.
                    Contact existing = db.Contacts.SingleOrDefault(c => c.ContactValue == contact.ContactValue);
                    existing.Copy(contact);
                    try
                    {
                        db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                    }
                    catch (System.Data.Linq.ChangeConflictException) //if there are conflicts
                    {
                        foreach (System.Data.Linq.ObjectChangeConflict conflict in db.ChangeConflicts)
                            conflict.Resolve(System.Data.Linq.RefreshMode.OverwriteCurrentValues);
                    }
                }
            });

            // The event carries the caller's object as both new and old item, not the database row
            // that was changed.
            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, contact, contact));
        }

        /// <summary>
        /// Sets the name of the contact.
        /// </summary>
        public async Task SetName(string contactValue, string name)
        {
            Contact contact = null;

            await Task.Run(() =>
            {
                using (RalriRixDataContext db = new RalriRixDataContext(true))
                {
                    // The row is captured in the outer variable so the event after Task.Run can
                    // report it; the contact must already exist.
                    contact = db.Contacts.SingleOrDefault(c => c.ContactValue == contactValue);
                    contact.Name = name;
                    try
                    {
                        db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                    }
                    catch (System.Data.Linq.ChangeConflictException) //if there are conflicts
                    {
                        foreach (System.Data.Linq.ObjectChangeConflict conflict in db.ChangeConflicts)
                            conflict.Resolve(System.Data.Linq.RefreshMode.OverwriteCurrentValues);
                    }
                }
            });

            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, contact, contact));
        }

        /// <summary>
        /// Removes the specified contact locally.
        /// </summary>
        public async Task Remove(Contact contact)
        {
            Conversation conversation = null;
            List<Message> messages = null;

            // Unlike the other writes, this database work runs on the calling thread. The
            // conversation and messages are read before the delete so they can be removed
            // afterwards.
            using (RalriRixDataContext db = new RalriRixDataContext(true))
            {
                Contact fromDB = db.Contacts.SingleOrDefault(c => c.ContactValue == contact.ContactValue);
                conversation = db.Conversations.SingleOrDefault(c => c.ContactValue == contact.ContactValue);
                messages = db.Messages.Where(m => m.ContactValue == contact.ContactValue).ToList();

                db.Contacts.DeleteOnSubmit(fromDB);
                try
                {
                    db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                }
                catch (System.Data.Linq.ChangeConflictException) //if there are conflicts
                {
                    foreach (System.Data.Linq.ObjectChangeConflict conflict in db.ChangeConflicts)
                        conflict.Resolve(System.Data.Linq.RefreshMode.OverwriteCurrentValues);
                }
            }

            // Related data is removed through its own collections after the contact row is
            // deleted, and both calls finish before the contact Remove event.
            if (conversation != null)
                await Conversations.Instance.Remove(conversation);

            // ToList never yields null, so an empty list only skips the call.
            if (messages.Count > 0)
                await Messages.Instance.Remove(messages);

            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, contact));
        }

        /// <summary>
        /// Returns a List<Contact> of the user's contacts.
        /// </summary>
        public List<Contact> List()
        {
            // Runs synchronously on the caller's thread; ToList loads every row before the context
            // is disposed.
            using (RalriRixDataContext db = new RalriRixDataContext(true))
                return db.Contacts.ToList();
        }
    }
}
