/*
 * Maps a chat message both to the LINQ to SQL "messages" table and to JSON fields. Each property
 * setter raises change notifications around the write, but only when the value actually differs,
 * so the DataContext sees real edits only. The Contact and Conversation properties each open a
 * fresh RalriRixDataContext on every read and look up rows by ContactValue. RalriRixDataContext
 * declares the tables and provides Clear, which empties four of them.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using RalriRix.API;
using Newtonsoft.Json;

namespace RalriRix.Models {
#region Tables
    [Table(Name="messages")]
    public class Message : ModelBase {
        private long id;
        private bool isOutgoing;
        private MessageType type;
        private string content;
        private string attachment;
        private bool read;
        private DateTime timestamp;
        private string contactValue;
        private ContactType contactType;
        private bool sendFailed;
        private string groupMemberContactName;
        /// <summary>
        /// LINQ to SQL uses this version column for optimistic concurrency, so the database
        /// compares it when it updates or deletes this row.
        /// </summary>
        [Column(IsVersion=true)]
        private Binary version;

        /// <summary>
        /// Write-only JSON input. It stores "announcement_id" straight into the same id field as
        /// ID, with no change notification, so an announcement gets its key from this value.
        /// </summary>
        [JsonProperty("announcement_id")]
        public long AnnouncementID { set { id = value; } }

        /// <summary>
        /// UpdateCheck.Never keeps the key out of the conflict check, leaving conflict detection to
        /// the version column.
        /// </summary>
        [Column(IsPrimaryKey=true, DbType="BIGINT NOT NULL", UpdateCheck=UpdateCheck.Never)]
        [JsonProperty("id")]
        public long ID {
            get {
                return id;
            }
            set {
                if (id != value) {
                    NotifyPropertyChanging("ID");
                    id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// Write-only JSON input that goes through the IsOutgoing setter. Only
        /// MESSAGE_DIRECTION_OUT gives true; any other integer makes the message incoming.
        /// </summary>
        [JsonProperty("message_direction")]
        public int Direction { set { IsOutgoing = (value == (int)MessageDirection.MESSAGE_DIRECTION_OUT); } }

        [Column]
        public bool IsOutgoing {
            get {
                return isOutgoing;
            }
            set {
                if (isOutgoing != value) {
                    NotifyPropertyChanging("IsOutgoing");
                    isOutgoing = value;
                    NotifyPropertyChanged("IsOutgoing");
                }
            }
        }

        [Column]
        [JsonProperty("message_type")]
        public MessageType Type {
            get {
                return type;
            }
            set {
                if (type != value) {
                    NotifyPropertyChanging("Type");
                    type = value;
                    NotifyPropertyChanged("Type");
                }
            }
        }

        [Column(DbType = "NTEXT")]
        [JsonProperty("message")]
        public string Content {
            get {
                return content;
            }
            set {
                if (content != value) {
                    NotifyPropertyChanging("Content");
                    content = value;
                    NotifyPropertyChanged("Content");
                }
            }
        }

        [Column]
        public string Attachment {
            get {
                return attachment;
            }
            set {
                if (attachment != value) {
                    NotifyPropertyChanging("Attachment");
                    attachment = value;
                    NotifyPropertyChanged("Attachment");
                }
            }
        }

        [Column]
        [JsonProperty("read")]
        public bool Read {
            // Outgoing messages always report as read, even when the stored flag is false. The
            // setter compares against the raw field, not this effective value.
            get {
                return read || isOutgoing;
            }
            set {
                if (read != value) {
                    NotifyPropertyChanging("Read");
                    read = value;
                    NotifyPropertyChanged("Read");
                }
            }
        }

        [Column]
        [JsonProperty("date")]
        public DateTime Timestamp {
            get {
                return timestamp;
            }
            set {
                if (timestamp != value) {
                    NotifyPropertyChanging("Timestamp");
                    timestamp = value;
                    NotifyPropertyChanged("Timestamp");
                }
            }
        }

        [JsonProperty("contact_value")]
        [Column]
        public string ContactValue {
            get {
                return contactValue;
            }
            set {
                // The comparison uses the incoming value before normalization. The stored value is
                // always the normalized form.
                if (contactValue != value) {
                    NotifyPropertyChanging("ContactValue");
                    contactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("ContactValue");
                }
            }
        }

        [JsonProperty("contact_type")]
        [Column]
        public ContactType ContactType {
            get {
                return contactType;
            }
            set {
                if (contactType != value) {
                    NotifyPropertyChanging("ContactType");
                    contactType = value;
                    NotifyPropertyChanged("ContactType");
                }
            }
        }

        [Column]
        public bool SendFailed {
            get {
                return sendFailed;
            }
            set {
                if (sendFailed != value) {
                    NotifyPropertyChanging("SendFailed");
                    sendFailed = value;
                    NotifyPropertyChanged("SendFailed");
                }
            }
        }

        [JsonProperty("contact_name")]
        [Column]
        public string GroupMemberContactName {
            get {
                return groupMemberContactName;
            }
            set {
                if (groupMemberContactName != value) {
                    NotifyPropertyChanging("GroupMemberContactName");
                    groupMemberContactName = value;
                    NotifyPropertyChanged("GroupMemberContactName");
                }
            }
        }
#endregion

#region Relations
        /// <summary>
        /// For a group message that carries a member name, this first searches the group's member
        /// contacts for that name. If that finds nothing, or the message is not from a group, it
        /// falls back to the contact with this ContactValue. If that is also missing, it returns a
        /// new Contact that is never inserted into the database.
        /// </summary>
        public Contact Contact {
            get {
                using (var context = new RalriRixDataContext(trackWrites: true)) {
                    if (ContactType == ContactType.CONTACT_TYPE_GROUP && GroupMemberContactName != null) {
                        // slow path... we don't have the real name of the user. try to find them by sever side
                        // contact value. can't join on group_member- contact_name because it is not unique...
                        var groupContacts = from gm in context.GroupMembers
                                                 where gm.ContactValue == this.ContactValue
                                                 join member in context.Contacts on gm.MemberContactValue equals member.ContactValue
                                                 into contacts from contact in contacts
                                                 select contact;
                        // Two members of this group may share the name; either one carries it, so the
                        // first is taken.
                        var result = (from c in groupContacts where c.Name == GroupMemberContactName select c).FirstOrDefault();
                        if (result != null) return result;
                    }

                    // SingleOrDefault throws InvalidOperationException if more than one contact
                    // shares this ContactValue.
                    var initialResult = (from c in context.Contacts where c.ContactValue == this.ContactValue select c)
                        .SingleOrDefault();
                    return initialResult ?? new Contact(ContactValue, ContactType);
                }
            }
        }

        /// <summary>
        /// Tracking is off because this context only reads. The result is null when no conversation
        /// matches, and the query throws if several match.
        /// </summary>
        public Conversation Conversation {
            get {
                using (var context = new RalriRixDataContext(trackWrites: false)) {
                    return (from c in context.Conversations where c.ContactValue == this.ContactValue select c)
                        .SingleOrDefault();
                }
            }
        }
#endregion

        /// <summary>
        /// Every assignment goes through a setter, so notifications fire and ContactValue is
        /// normalized again. SendFailed and the version are not copied. Read takes the effective
        /// value, so copying an outgoing message stores true.
        /// </summary>
        public void Copy(Message other) {
            ID = other.ID;
            ContactValue = other.ContactValue;
            ContactType = other.ContactType;
            IsOutgoing = other.IsOutgoing;
            Type = other.Type;
            Timestamp = other.Timestamp;
            Content = other.Content;
            Read = other.Read;
            GroupMemberContactName = other.GroupMemberContactName;
            Attachment = other.Attachment;
        }

        /// <summary>
        /// This is an overload, not an override of object.Equals, and a null argument throws.
        /// Besides SendFailed, ContactType is also left out. Read is compared by its effective
        /// value, so an outgoing message with a stored false still equals one with a stored true.
        /// </summary>
        public bool Equals(Message other) {
            // don't compare send failure so it works when receiveing sent messages during synch
            return ID == other.ID
                && ContactValue == other.ContactValue
                && IsOutgoing == other.IsOutgoing
                && Type == other.Type
                && Timestamp == other.Timestamp
                && Content == other.Content
                && Read == other.Read
                && GroupMemberContactName == other.GroupMemberContactName
                && Attachment == other.Attachment;
        }

        /// <summary>
        /// Fields are set directly, so construction raises no notifications, and the contact value
        /// is normalized here because the setter is bypassed.
        /// </summary>
        public Message(long id, string contactValue, ContactType contactType, bool isOutgoing, MessageType type,
            DateTime timestamp, string content = "", string attachment = "") {
            this.id = id;
            this.contactValue = Utilities.NormalizeContactValue(contactValue);
            this.contactType = contactType;
            this.isOutgoing = isOutgoing;
            this.type = type;
            this.timestamp = timestamp;
            this.content = content;
            this.attachment = attachment;

            if (isOutgoing) {
                // This goes through the setter, so it raises a Read change notification. It stores
                // true because the field starts false for a new object.
                Read = true; // don't mark unread since we sent it
            }
        }

        /// <summary>
        /// The parameterless path is what LINQ to SQL and Json.NET use to materialize objects.
        /// String fields start as empty strings rather than null, and Read starts false.
        /// </summary>
        public Message() {
            contactValue = "";
            content = "";
            attachment = "";
        }
    }

#region Table creation and generic requests
    class RalriRixDataContext : DataContext {
        public const int DB_VERSION = 5;

        public Table<Message> Messages;
        public Table<MyCall> Calls;
        public Table<Conversation> Conversations;
        public Table<Contact> Contacts;
        public Table<GroupMember> GroupMembers;

        /// <summary>
        /// With trackWrites false the context becomes read-only. LINQ to SQL then cannot submit
        /// changes, so Clear and any edits need the default true.
        /// </summary>
        public RalriRixDataContext(bool trackWrites = true)
            : base(AppInfo.Instance.DatabaseConnectionString) {
            this.ObjectTrackingEnabled = trackWrites;
        }

        public void Clear() {
            // Passing the table itself queries every row and queues each one for deletion. The
            // Calls table is not part of this clearing.
            this.Messages.DeleteAllOnSubmit(this.Messages);
            this.Conversations.DeleteAllOnSubmit(this.Conversations);
            this.Contacts.DeleteAllOnSubmit(this.Contacts);
            this.GroupMembers.DeleteAllOnSubmit(this.GroupMembers);
            try {
                // ContinueOnConflict attempts every queued delete and collects all conflicts
                // instead of stopping at the first one.
                this.SubmitChanges(ConflictMode.ContinueOnConflict);
            } catch (ChangeConflictException) {
                // The caught exception is not rethrown. Each conflict is resolved by reloading the
                // database values into the tracked object.
                foreach (var occ in ChangeConflicts) // arbitrate conflicts in db to values which are delete
                    occ.Resolve(RefreshMode.OverwriteCurrentValues);
            }
        }
    }
#endregion
}
