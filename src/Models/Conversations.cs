using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Linq;
using System.Linq;
using System.Threading.Tasks;
using RalriRix.API;
using RalriRix.Resources;

namespace RalriRix.Models {
    /// <summary>
    /// Deals with database read/writes for conversations.
    /// </summary>
    public class Conversations : ModelBase {
        /// <summary>
        /// Event that is fired when the collection has changed.
        /// </summary>
        public AsyncDelegate<NotifyCollectionChangedEventArgs> CollectionChanged = new AsyncDelegate<NotifyCollectionChangedEventArgs>();
        
        /// <summary>
        /// Adds a conversation to the database.
        /// </summary>
        /// <param name="conversation">Conversation to add.</param>
        public Task Add(Conversation conversation) {
            return Add(new List<Conversation>() { conversation });
        }

        /// <summary>
        /// Add a list of conversations into the database. 
        /// </summary>
        /// <param name="conversations">Conversations to add</param>
        public async Task Add(IEnumerable<Conversation> conversations) {
            List<Conversation>
                added = new List<Conversation>(),
                updated = new List<Conversation>();
            Dictionary<string, Contact> contacts = new Dictionary<string, Contact>();
            await Task.Run(() => {
                using (var dataContext = new RalriRixDataContext(true)) {
                    foreach (Conversation conversation in conversations) {
                        // SingleOrDefault throws if more than one row matches, so ContactValue is
                        // treated as the unique key of a conversation.
                        Conversation oldConversation = dataContext.Conversations.SingleOrDefault(c => c.ContactValue == conversation.ContactValue);
                        if (oldConversation != null) {
                            // The tracked row takes the incoming values, so the update is written
                            // by the same SubmitChanges as the inserts.
                            oldConversation.Copy(conversation);
                            updated.Add(oldConversation);
                        }
                        else if (!added.Exists(c => c.ContactValue == conversation.ContactValue)) {
                            // A contact value repeated in this batch is inserted once.
                            added.Add(conversation);
                        }
                        
                        // The dictionary stops a contact value that appears twice in one batch
                        // from creating two contacts. The database check skips contacts that
                        // already exist.
                        if (!contacts.ContainsKey(conversation.ContactValue) && dataContext.Contacts.SingleOrDefault(c => c.ContactValue == conversation.ContactValue) == null) {
                            Contact contact = new Contact(conversation.ContactValue, conversation.ContactType);
                            contacts.Add(contact.ContactValue, contact);
                        }
                    }

                    dataContext.Conversations.InsertAllOnSubmit(added);
                    try {
                        // ContinueOnConflict attempts every change and gathers all conflicts. The
                        // handler below only refreshes the conflicting entities with database
                        // values and does not submit again.
                        dataContext.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException) {
                        foreach (ObjectChangeConflict conflict in dataContext.ChangeConflicts) {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            // Contacts are added through their own model after this context is disposed, so they
            // are written in a separate submit from the conversations.
            if (contacts.Count > 0) {
                await Contacts.Instance.Add(contacts.Values);
            }

            if (added.Count > 0) {
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            }

            if (updated.Count > 0) {
                // Replace passes the same list as both new and old items, because each
                // conversation was updated in place.
                await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, updated, updated));
            }
        }

        /// <summary>
        /// Removes a conversation from the database
        /// </summary>
        public async Task Remove(Conversation conv) {
            // Marking read first clears the unread counter and the message flags, and it raises a
            // Replace before the Remove below.
            await MarkRead(conv);

            if (conv.UnreadCount > 0) {
                UnreadConversations--;
            }

            await Task.Run(() => {
                using (var dataContext = new RalriRixDataContext(true)) {
                    // Messages and calls are linked only by ContactValue, so they are queued for
                    // deletion by that value alongside the conversation.
                    dataContext.Messages.DeleteAllOnSubmit(dataContext.Messages.Where(m => m.ContactValue == conv.ContactValue));
                    dataContext.Calls.DeleteAllOnSubmit(dataContext.Calls.Where(c => c.ContactValue == conv.ContactValue));

                    Conversation conversation = dataContext.Conversations.SingleOrDefault(c => c.ContactValue == conv.ContactValue);
                    if (conversation != null) {
                        dataContext.Conversations.DeleteOnSubmit(conversation);
                    }
                    // Submitted also when the conversation row is absent, so its messages and
                    // calls still go.
                    dataContext.SubmitChanges();
                }
            });
            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, conv));
        }

        /// <summary>
        /// Gets a conversation by contact value.
        /// </summary>
        /// <param name="contactValue">Value of the contact associated with the conversation.</param>
        /// <returns>Conversation if found, null if not.</returns>
        public Task<Conversation> Get(string contactValue) {
            return Task.Run<Conversation>(() => {
                Conversation conversation;
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    conversation = context.Conversations.SingleOrDefault(c => c.ContactValue == contactValue);
                }
                return conversation;
            });
        }

        /// <summary>
        /// Gets a conversation's latest message.
        /// </summary>
        /// <param name="conv">Conversation to get it's latest message.</param>
        public async Task<Message> GetLatestMessage(Conversation conv) {
            return await Task.Run<Message>(() => {
                Message message;
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    message = context.Messages.Where(m => m.ContactValue == conv.ContactValue).OrderByDescending(m => m.Timestamp).FirstOrDefault();
                }
                return message;
            });
        }

        /// <summary>
        /// Gets a conversation latest call.
        /// </summary>
        /// <param name="conv">Conversation to get it's latest call.</param>
        public async Task<MyCall> GetLatestCall(Conversation conv) {
            return await Task.Run<MyCall>(() => {
                MyCall call;
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    call = context.Calls.Where(m => m.ContactValue == conv.ContactValue).OrderByDescending(m => m.Timestamp).FirstOrDefault();
                }
                return call;
            });
        }

        /// <summary>
        /// Marks all messages in a conversation as read.
        /// Also resets the conversation's unread count to 0.
        /// </summary>
        /// <param name="conv">Conversation to mark read.</param>
        public async Task MarkRead(Conversation conv) {
            await Messaging.MarkRead(conv);
            
            await Task.Run(() => {
                using (RalriRixDataContext dataContext = new RalriRixDataContext(true)) {
                    var tempConv = dataContext.Conversations.SingleOrDefault(c => c.ContactValue == conv.ContactValue);
                    // The counter drops only when the passed-in object still shows unread, which
                    // keeps repeated calls from counting down more than once.
                    if(conv.UnreadCount > 0) {
                        UnreadConversations--;
                    }
                    conv.UnreadCount = 0;
                    // A conversation without a stored row still has its messages marked read.
                    if (tempConv != null) tempConv.UnreadCount = 0;
                    var unreadMessages = dataContext.Messages.Where(m => m.ContactValue == conv.ContactValue && !m.Read);
                    foreach (Message message in unreadMessages) {
                        message.Read = true;
                    }
                    try {
                        // FailOnFirstConflict stops at the first conflict. The handler refreshes
                        // from the database and does not retry the read flags.
                        dataContext.SubmitChanges(ConflictMode.FailOnFirstConflict);
                    }
                    catch (ChangeConflictException) {
                        foreach (ObjectChangeConflict conflict in dataContext.ChangeConflicts) {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            List<Conversation> changed = new List<Conversation>() { conv };
            await NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, changed, changed));
        }

        /// <summary>
        /// This counts conversations, not messages. It is seeded in the constructor and adjusted by
        /// MarkRead and Remove.
        /// </summary>
        public int UnreadConversations {
            get {
                return unreadConversations;
            }
            set {
                // Change events fire only on a real change, so setting the same value stays
                // silent.
                if (unreadConversations != value) {
                    NotifyPropertyChanging("UnreadConversations");
                    unreadConversations = value;
                    NotifyPropertyChanged("UnreadConversations");
                }
            }
        }
        private int unreadConversations = 0;

        public List<Conversation> List() {
            using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                // ToList loads the rows before the context is disposed. Later lazy loads on these
                // objects cannot use this context.
                return context.Conversations.ToList();
            }
        }

        public Task<List<Conversation>> ListAsync() {
            return Task.Run<List<Conversation>>(() => {
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    return context.Conversations.ToList();
                }
            });
        }

        /// <summary>
        /// Updates a group conversation's name and members.
        /// </summary>
        /// <param name="conv">Group conversation to update.</param>
        /// <param name="members">Group's new members</param>
        public async Task UpdateGroup(Conversation conv, List<GroupMember> members) {
            // Members are written as a full replacement. Old rows for this group are deleted and
            // the given list is inserted in one submit.
            await Task.Run(() => {
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    List<Contact> contacts = new List<Contact>();
                    foreach (GroupMember member in members) {
                        Contact contact = context.Contacts.SingleOrDefault(c => c.ContactValue == member.MemberContactValue);
                        if(contact == null) {
                            // This also checks contacts already queued in this call, so a member
                            // listed twice yields one new contact.
                            contact = contacts.SingleOrDefault(c => c.ContactValue == member.MemberContactValue);
                        }
                        if (contact == null) {
                            contacts.Add(new Contact(member.MemberContactValue, member.MemberContactType));
                        }
                        
                    }
                    context.Contacts.InsertAllOnSubmit(contacts);
                    context.GroupMembers.DeleteAllOnSubmit(context.GroupMembers.Where(g => g.ContactValue == conv.ContactValue));
                    context.GroupMembers.InsertAllOnSubmit(members);
                    try {
                        // New contacts, removed members and inserted members are submitted
                        // together.
                        context.SubmitChanges(ConflictMode.FailOnFirstConflict);
                    }
                    catch (ChangeConflictException) {
                        foreach (ObjectChangeConflict conflict in context.ChangeConflicts) {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });

            string number = Utilities.FormatContactValueForDisplay(conv.ContactValue);
            // The group is renamed only while its name still equals the formatted contact value,
            // i.e. its default name. A name set any other way is kept.
            if (conv.Contact.Name == number) {
                // With no members the default name is left unchanged.
                if (members.Count > 0) {
                    string name = "";
                    foreach (GroupMember member in members) {
                        name += member.Contact.Name + ", ";
                    }
                    // The trailing separator is cut off. For example, "Ann, Bob, " is 10
                    // characters, Substring(0, 8) gives "Ann, Bob".
                    await Contacts.Instance.SetName(conv.ContactValue, (name.Length > 2) ? name.Substring(0, name.Length - 2) : name);
                }
            }
        }


        public static Conversations Instance {
            get {
                return instance;
            }
        }

        public Conversations() {
            using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                // This runs once, when the static instance is created, and queries the database on
                // first use of the class.
                UnreadConversations = context.Conversations.Count(c => c.UnreadCount > 0);
            }
        }

        /// <summary>
        /// Notifies the UI when a collection has changed.
        /// </summary>
        protected async Task NotifyCollectionChanged(NotifyCollectionChangedEventArgs e) {
            // The delegate field is assigned at construction, so this guard only matters if it is
            // later set to null.
            if(CollectionChanged != null) {
                await CollectionChanged.InvokeAsync(this, e);
            }
        }

        /// <summary>
        /// Static field initialization creates the single shared instance that Instance returns.
        /// </summary>
        private static Conversations instance = new Conversations();
    }
}
