/*
 * Maps one row of the groups table, linking a member's contact value and type to the contact value
 * of the group conversation it belongs to. Both contact values are normalized in their setters,
 * which raise change notifications around each change. The Contact and Conversation properties
 * open a fresh data context on every read and look the matching row up by value.
 */
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using RalriRix.Resources;
using RalriRix.API;

namespace RalriRix.Models
{
    [Table(Name = "groups")]
    public class GroupMember : ModelBase
    {
        /// <summary>
        /// The key is generated by the database, so nothing here stops the same member from being
        /// stored twice in one group; each row just gets its own id.
        /// </summary>
        [Column(DbType = "INT NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        private int id;

        private string memberContactValue;

        /// <summary>
        /// The phone number of the group member
        /// </summary>
        [Column]
        public string MemberContactValue
        {
            get { return memberContactValue; }
            set
            {
                if (memberContactValue != value)
                {
                    NotifyPropertyChanging("MemberContactValue");
                    // The inequality check runs against the raw value, while the normalized form
                    // is what gets stored.
                    memberContactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("MemberContactValue");
                }
            }
        }

        private ContactType memberContactType;
        /// <summary>
        /// The type of contact of the group member. Normally will be CONTACT_PSTN.
        /// </summary>
        [Column]
        public ContactType MemberContactType
        {
            get { return memberContactType; }
            set
            {
                if (memberContactType != value)
                {
                    NotifyPropertyChanging("MemberContactType");
                    memberContactType = value;
                    NotifyPropertyChanged("MemberContactType");
                }
            }
        }

        private string contactValue;
        /// <summary>
        /// The conversation (i.e. group name) that the member belongs to.
        /// </summary>
        [Column]
        public string ContactValue
        {
            get { return contactValue; }
            set
            {
                if (contactValue != value)
                {
                    NotifyPropertyChanging("ContactValue");
                    // Normalize where possible
                    contactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("ContactValue");
                }
            }
        }

        /// <summary>
        /// Returns the Contact object corresponding to this group member
        /// </summary>
        public Contact Contact
        {
            get
            {
                using (var context = new RalriRixDataContext(true))
                {
                    // Returns null when no stored contact matches the member. Unlike
                    // Conversation.Contact, no temporary contact is built. SingleOrDefault throws
                    // if more than one contact has this value.
                    return context.Contacts.SingleOrDefault(c => c.ContactValue == this.MemberContactValue);
                }
            }
        }

        /// <summary>
        /// Returns the Conversation object corresponding to this group member
        /// </summary>
        public Conversation Conversation
        {
            get
            {
                using (var context = new RalriRixDataContext(true))
                {
                    // Returns null if the group's conversation row does not exist yet.
                    return context.Conversations.SingleOrDefault(c => c.ContactValue == this.ContactValue);
                }
            }
        }

        public GroupMember(string contactValue, string memberContactValue, ContactType memberContactType)
        {
            this.ContactValue = contactValue;
            this.MemberContactValue = memberContactValue;
            this.MemberContactType = memberContactType;
        }

        public GroupMember()
        {
            // Going through the setters leaves both values empty rather than null.
            ContactValue = "";
            MemberContactValue = "";
        }


        /// <summary>
        /// LINQ to SQL uses this version column for optimistic concurrency checks on update.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary version;
    }
}
