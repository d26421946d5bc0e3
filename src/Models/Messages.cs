/*
 * Messages is a single shared instance that keeps message rows in a local SQL Server CE store
 * through a LINQ to SQL data context, opening a new context for each operation. Add saves new
 * messages and changes to stored ones, and creates any missing contacts and conversations. It
 * keeps unread counts, downloads voicemail and image content, then passes the new contacts and
 * conversations to their own shared instances and raises CollectionChanged. Remove deletes rows
 * and then raises Remove events. Get, Any and List read from the store. LatestMessageID lives only
 * in memory: the constructor seeds it from the store and Add raises it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Specialized;

using RalriRix.API;
using RalriRix.Resources;
using System.Data.SqlServerCe;
using System.Data.Linq;
using System.Linq.Expressions;

namespace RalriRix.Models
{
    public class Messages
    {
        /// <summary>
        /// Created when the type is first used, so the constructor's store query runs at that
        /// moment.
        /// </summary>
        private static Messages instance = new Messages();
        /// <summary>
        /// Highest message ID seen so far. Add raises it only when updateLatest is true, and
        /// nothing here lowers it, including Remove.
        /// </summary>
        private long latestMessageID;

        /// <summary>
        /// A public field, so callers can replace it or set it to null; NotifyCollectionChanged
        /// checks for null before raising.
        /// </summary>
        public AsyncDelegate<NotifyCollectionChangedEventArgs> CollectionChanged;

        private Messages()
        {
            CollectionChanged = new AsyncDelegate<NotifyCollectionChangedEventArgs>();
            using (var c = new RalriRixDataContext(trackWrites: true))
            {
                try
                {
                    // If no row matches, Max has no value to return and throws
                    // InvalidOperationException, which the catch below turns into a starting value
                    // of 0.
                    LatestMessageID = c.Messages.Where(m => m.ContactType != ContactType.CONTACT_TYPE_ANNOUNCEMENT && m.Type != MessageType.MESSAGE_TYPE_ANNOUNCEMENT).Max(m => m.ID);
                }
                catch (InvalidOperationException)
                {
                    LatestMessageID = 0;
                }
            }
        }

        //
        // Adding/removing objects
        //
        public async Task Add(Message msg, bool updateLatest = true)
        {
            // Wraps the single message in a list so that single and batch adds share one code
            // path.
            List<Message> list = new List<Message>();
            list.Add(msg);
            await Add(list, updateLatest);
        }

        public async Task Add(IEnumerable<Message> messages, bool updateLatest = true)
        {
            List<Message> added = new List<Message>();
            List<Message> updated = new List<Message>();
            Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();
            Dictionary<string, Conversation> conversations = new Dictionary<string, Conversation>();

            // Runs on the thread pool. The lists and dictionaries are filled there and read only
            // after the await finishes.
            await Task.Run(async () =>
            {
                using (var c = new RalriRixDataContext(trackWrites: true))
                {
                    foreach (Message m in messages)
                    {
                        // Update latest message ID
                        if (updateLatest && m.ID > LatestMessageID)
                        {
                            // Example: with LatestMessageID 6 and incoming IDs 5, 9 and 7, the
                            // value ends at 9.
                            LatestMessageID = m.ID;
                        }

                        Message currentMsg = m;
                        // SingleOrDefault returns null when no row has this ID and throws when
                        // more than one does.
                        Message realMsg = c.Messages.SingleOrDefault(m1 => m1.ID == currentMsg.ID);

                        if (realMsg != null)
                        {
                            // When the stored row equals the incoming message, nothing is updated
                            // and currentMsg stays the incoming object. Otherwise the tracked row
                            // is given Copy(m), and that row goes into updated and is used for the
                            // lookups below.
                            if (!realMsg.Equals(currentMsg))
                            {
                                currentMsg = realMsg;
                                realMsg.Copy(m);
                                updated.Add(realMsg);
                            }
                        }
                        else
                        {
                            // Inserted together after the loop. Rows that already exist are
                            // changed through the context's tracking instead.
                            added.Add(currentMsg);
                        }

                        // The dictionary check prevents a second Contact for the same value within
                        // this batch, and the store query covers contacts saved earlier. New
                        // contacts are not inserted by this context; Contacts.Instance.Add
                        // receives them after it closes.
                        if (!contacts.ContainsKey(currentMsg.ContactValue)
                            && c.Contacts.SingleOrDefault(c1 => c1.ContactValue == currentMsg.ContactValue) == null)
                        {
                            Contact addedContact = new Contact(currentMsg.ContactValue, currentMsg.ContactType);
                            contacts.Add(addedContact.ContactValue, addedContact);
                        }

                        // A sender with no stored conversation (a new one, or one whose conversation
                        // was deleted) gets one, stored after this context.
                        var conversation = c.Conversations.SingleOrDefault(c1 => c1.ContactValue == currentMsg.ContactValue);
                        // Reusing a conversation created earlier in the batch lets unread counts
                        // build up per sender. For example, two new unread messages from a sender
                        // with no conversation give one conversation with UnreadCount 2, and
                        // UnreadConversations goes up by only 1.
                        if (conversation == null && !conversations.TryGetValue(currentMsg.ContactValue, out conversation))
                        {
                            conversation = new Conversation(currentMsg.ContactValue, currentMsg.ContactType);
                            conversations.Add(conversation.ContactValue, conversation);
                        }

                        // Only a new unread message counts, so a stored one that arrives again does
                        // not; only a conversation at 0 adds one to the unread conversation total.
                        if (!m.Read && realMsg == null)
                        {
                            if (conversation.UnreadCount == 0)
                            {
                                // This shared total changes at once, before this context submits
                                // and before new conversations are stored.
                                Conversations.Instance.UnreadConversations += 1;
                            }

                            conversation.UnreadCount += 1;
                        }

                        // Downloads run one at a time inside the loop while the context stays
                        // open. They receive the incoming message m, not currentMsg.
                        if (m.Type == MessageType.MESSAGE_TYPE_VOICEMAIL)
                        {
                            await Messaging.DownloadVoicemail(m);
                        }
                        else if (m.Type == MessageType.MESSAGE_TYPE_IMAGE)
                        {
                            await Messaging.DownloadImage(m);
                        }
                    }

                    c.Messages.InsertAllOnSubmit(added);
                    try
                    {
                        // ContinueOnConflict tries every change and collects the conflicts before
                        // throwing. Only SqlCeException is caught, and after conflicts are
                        // resolved the changes are not submitted again.
                        c.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (SqlCeException)
                    {
                        // They already exist, we can't add them twice.
                        foreach (ObjectChangeConflict objectChangeConflict in c.ChangeConflicts)
                        {
                            objectChangeConflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            // Order here: conversations, then contacts, then events. Listeners therefore run after
            // both shared collections have received their additions.
            if (conversations.Count > 0)
            {
                await Conversations.Instance.Add(conversations.Values);
            }

            if (contacts.Count > 0)
            {
                await Contacts.Instance.Add(contacts.Values);
            }

            if (added.Count > 0)
            {
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            }

            if (updated.Count > 0)
            {
                // The same list of stored rows is passed as both the new and the old items.
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, updated, updated));
            }
        }

        public async Task Remove(Message msg)
        {
            await Task.Run(delegate
            {
                using (var c = new RalriRixDataContext(trackWrites: true))
                {
                    // If the ID has no row, return exits only the delegate, so the Remove event
                    // below is still raised.
                    var realMsg = c.Messages.SingleOrDefault(m => m.ID == msg.ID);
                    if (realMsg == null)
                    {
                        return;
                    }

                    c.Messages.DeleteOnSubmit(realMsg);

                    var conversation = c.Conversations.SingleOrDefault(c1 => c1.ContactValue == realMsg.ContactValue);

                    try
                    {
                        // Only ChangeConflictException is caught; any other exception from the
                        // submit propagates to the caller.
                        c.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException)
                    {
                        foreach (ObjectChangeConflict objectChangeConflict in c.ChangeConflicts)
                        {
                            objectChangeConflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, msg));
        }

        public async Task Remove(IEnumerable<Message> messages)
        {
            await Task.Run(() =>
            {
                using (var c = new RalriRixDataContext(trackWrites: true))
                {
                    // The IDs are copied into a list so that Contains can run as a query on the
                    // store. Note that messages is enumerated here and again for the event.
                    var ids = messages.Select(m2 => m2.ID).ToList();
                    var realMessages = c.Messages.Where(m1 => ids.Contains(m1.ID));

                    c.Messages.DeleteAllOnSubmit(realMessages);
                    try
                    {
                        c.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException)
                    {
                        foreach (ObjectChangeConflict objectChangeConflict in c.ChangeConflicts)
                        {
                            objectChangeConflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            // Listeners receive the messages as passed in, including any that had no row in the
            // store; as a list, so each is one removed item.
            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, messages.ToList()));
        }

        //
        // Getting objects by predicates
        //
        public async Task<Message> Get(long id)
        {
            return await Task.Run(() =>
            {
                using (var c = new RalriRixDataContext(true))
                {
                    var loadOptions = new DataLoadOptions();
                    // Conversation and Contact are loaded together with the message, so they stay
                    // readable after the context is disposed.
                    loadOptions.LoadWith<Message>(m => m.Conversation);
                    loadOptions.LoadWith<Message>(m => m.Contact);
                    c.LoadOptions = loadOptions;
                    // Returns null when no message has this ID.
                    return c.Messages.SingleOrDefault(m => m.ID == id);
                }
            });
        }
        
        public async Task<bool> Any(Func<Message, bool> predicate)
        {
            return await Task.Run(() =>
            {
                using (var c = new RalriRixDataContext(trackWrites: true))
                {
                    // The predicate is a Func rather than an expression, so this binds to
                    // Enumerable.Any: rows are read from the store and tested in memory.
                    return c.Messages.Any(predicate);
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread, unlike the other read methods. Because the predicate is a
        /// Func, all filtering and Take happen in memory after rows are read.
        /// </summary>
        public List<Message> List(Func<Message, bool> predicate, int limit = -1, DateTime? olderThan = null)
        {
            using (var c = new RalriRixDataContext(trackWrites: true))
            {
                var loadOptions = new DataLoadOptions();
                loadOptions.LoadWith<Message>(m => m.Contact);
                loadOptions.LoadWith<Message>(m => m.Conversation);
                c.LoadOptions = loadOptions;
                var messages = c.Messages.Where(predicate);
                if (olderThan.HasValue)
                {
                    messages = messages.Where(m => m.Timestamp < olderThan.Value);
                }

                // -1 means no limit. Any other value goes to Take, so 0 or a negative number gives
                // an empty list. No ordering is applied, so limit 20 returns the first 20 matches
                // in the order rows are read.
                if (limit != -1)
                {
                    messages = messages.Take(limit);
                }

                // ToList runs the query before the context is disposed at the end of the using
                // block.
                return messages.ToList();
            }
        }

        /*
         * Property definitions 
         */
        public long LatestMessageID
        {
            get { return latestMessageID; }
            set { latestMessageID = value; }
        }

        /*
         * Function definitions
         */
        public long GetLatestMessageID()
        {
            // Returns the same value as the LatestMessageID property.
            return LatestMessageID;
        }

        protected async Task NotifyCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                // Awaits the invocation, so every public Add and Remove finishes only after
                // InvokeAsync's task completes.
                await CollectionChanged.InvokeAsync(this, e);
            }
        }

        /*
         * Singleton property definition
         */
        public static Messages Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
