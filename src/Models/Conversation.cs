using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Windows;
using RalriRix.Resources;
using System.Windows.Controls;
using RalriRix.API;

namespace RalriRix.Models
{
    /// <summary>
    /// Maps to the "conversations" table. Each row is keyed by the normalized contact value, so
    /// there is at most one conversation per contact.
    /// </summary>
    [Table(Name = "conversations")]
    public class Conversation : ModelBase
    {
        private string contactValue;
        /// <summary>
        /// The phone number of the contact we are speaking
        /// to.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public string ContactValue
        {
            get { return contactValue; }
            set
            {
                if (contactValue != value)
                {
                    // The changing notification has to be raised before the field is written. LINQ
                    // to SQL change tracking relies on seeing the old value first.
                    NotifyPropertyChanging("ContactValue");
                    // Normalize where possible
                    contactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("ContactValue");
                }
            }
        }

        private ContactType contactType;
        /// <summary>
        /// The type of contact (e.g. PSTN, conference commander...)
        /// </summary>
        [Column]
        public ContactType ContactType
        {
            get { return contactType; }
            set
            {
                if (contactType != value)
                {
                    NotifyPropertyChanging("ContactType");
                    contactType = value;
                    NotifyPropertyChanged("ContactType");
                }
            }
        }

        private string wallpaper;
        /// <summary>
        /// The wallpaper to display in the conversation.
        /// </summary>
        [Column(CanBeNull=true)]
        public string Wallpaper
        {
            get { return wallpaper; }
            set
            {
                if (wallpaper != value)
                {
                    NotifyPropertyChanging("Wallpaper");
                    wallpaper = value;
                    NotifyPropertyChanged("Wallpaper");
                }
            }
        }

        private int unreadCount;
        /// <summary>
        /// The number of unread messages in this conversation
        /// that the user has not seen.
        /// </summary>
        [Column]
        public int UnreadCount
        {
            get { return unreadCount; }
            set
            {
                if (unreadCount != value)
                {
                    NotifyPropertyChanging("UnreadCount");
                    unreadCount = value;
                    NotifyPropertyChanged("UnreadCount");
                }
            }
        }

        /// <summary>
        /// The timestamp of the latest message in the conversation
        /// </summary>
        public DateTime LatestMessageTime
        {
            get
            {
                // Each read opens a new data context. The value is never cached, so every access
                // makes a database query.
                using (var context = new RalriRixDataContext(true))
                {
                    var conversationMessages = context.Messages.Where(m => m.ContactValue == this.ContactValue);
                    // Casting to a nullable type lets Max return null when there are no messages.
                    // An empty conversation then reports DateTime.MinValue, which the converters
                    // render as an empty string.
                    return conversationMessages.Select(m => (DateTime?)m.Timestamp).Max() ?? DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Returns the messages for the given contact
        /// </summary>
        /// <param name="contactValue">The contact value of the conversation</param>
        /// <param name="limit">The number of messages to return. Sorts by time so that the most recent messages are first. If this is -1 the limit is ignored.</param>
        /// <param name="olderThan">Messages must be older than this time. Pass null to ignore this parameter.</param>
        /// <returns>The messages in the conversation</returns>
        public static List<Message> GetMessages(string contactValue, int limit = -1, DateTime? olderThan = null)
        {
            using (var context = new RalriRixDataContext(true))
            {
                // Typed as IEnumerable rather than IQueryable, so the filtering, ordering and Take
                // after this point run in memory. Every message for the contact is loaded first.
                IEnumerable<Message> conversationMessages = context.Messages.Where(m => m.ContactValue == contactValue);

                if (olderThan != null)
                    conversationMessages = conversationMessages.Where(m => m.Timestamp < olderThan.Value);

                // Ordering must come before Take so that the limit keeps the newest items. For
                // example, with limit 20 and olderThan set, this returns the 20 messages just
                // before that time, newest first.
                conversationMessages = conversationMessages.OrderByDescending(m => m.Timestamp);

                if (limit != -1)
                    conversationMessages = conversationMessages.Take(limit);

                // Materialized before the context is disposed. Enumerating later would fail once
                // the context is gone.
                return conversationMessages.ToList();
            }
        }

        /// <summary>
        /// Returns the calls for the given contact
        /// </summary>
        /// <param name="contactValue">The contact value of the conversation</param>
        /// <param name="limit">The number of calls to return. Sorts by time so that the most recent calls are first. If this is -1 the limit is ignored.</param>
        /// <param name="olderThan">Calls must be older than this time. Pass null to ignore this parameter.</param>
        /// <returns>The calls in the conversation</returns>
        public static List<MyCall> GetCalls(string contactValue, int limit = -1, DateTime? olderThan = null)
        {
            using (var context = new RalriRixDataContext(true))
            {
                // Works the same way as GetMessages: filter, optional cutoff, newest first,
                // optional limit, all evaluated in memory.
                IEnumerable<MyCall> conversationCalls = context.Calls.Where(c => c.ContactValue == contactValue);

                if (olderThan != null)
                    conversationCalls = conversationCalls.Where(c => c.Timestamp < olderThan.Value);

                conversationCalls = conversationCalls.OrderByDescending(c => c.Timestamp);

                if (limit != -1)
                    conversationCalls = conversationCalls.Take(limit);

                return conversationCalls.ToList();
            }
        }

        /// <summary>
        /// Returns the Contact object corresponding to this conversation
        /// </summary>
        public Contact Contact
        {
            get
            {
                using (var context = new RalriRixDataContext(true))
                {
                    // SingleOrDefault throws if more than one contact shares this contact value.
                    var results = context.Contacts.SingleOrDefault(c => c.ContactValue == this.ContactValue);
                    if (results == null)
                        return new Contact(ContactValue, ContactType); // construct a temporary contact object
                    return results;
                }
            }
        }

        /// <summary>
        /// Returns the GroupMembers for this conversation if it is a group conversation
        /// </summary>
        public List<GroupMember> GroupMembers
        {
            get
            {
                using (var context = new RalriRixDataContext(true))
                {
                    return context.GroupMembers.Where(g => g.ContactValue == ContactValue).ToList();
                }
            }
        }

        /// <summary>
        /// Copies the column values of another conversation into this one.
        /// </summary>
        public void Copy(Conversation other)
        {
            ContactValue = other.ContactValue;
            ContactType = other.ContactType;
            Wallpaper = other.Wallpaper;
            UnreadCount = other.UnreadCount;
        }

        public Conversation(string contactValue, ContactType contactType)
        {
            this.ContactValue = contactValue;
            this.ContactType = contactType;
        }

        public Conversation()
        {
            // The backing field is set directly to skip normalization and notifications for the
            // empty default.
            contactValue = "";
        }

        /// <summary>
        /// A row-version column. LINQ to SQL uses it for optimistic concurrency checks on update.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary version;
    }
}
