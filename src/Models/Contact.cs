/*
 * Maps a row of the LINQ to SQL "contacts" table, keyed by a normalized contact value, with
 * ModelBase change notifications around each property set. Setting Name also derives an unstored
 * PreviewLetter. The constructor infers the contact type when none is given, and Conversation and
 * IsCallable read through RalriRixDataContext, Conversations and AppInfo.
 */
using RalriRix.API;
using System;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using RalriRix.Models;
namespace RalriRix.Models
{
    [Table(Name = "contacts")]
    public class Contact : ModelBase
    {
        private string contactValue;
        [Column(IsPrimaryKey = true)]
        public string ContactValue
        {
            get { return contactValue; }
            set
            {
                if (contactValue != value)
                {
                    NotifyPropertyChanging("ContactValue");
                    // Setting through this property stores whatever
                    // Utilities.NormalizeContactValue returns, though the guard above compares the
                    // raw incoming value.
                    contactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("ContactValue");
                }
            }
        }

        private RalriRix.API.ContactType contactType;
        [Column]
        public RalriRix.API.ContactType ContactType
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

        private string name;
        [Column]
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    NotifyPropertyChanging("Name");
                    name = value;
                    NotifyPropertyChanged("Name");
                    // An empty name leaves PreviewLetter unchanged; a name starting with a digit
                    // or one of ( + # * groups under "#", so "+1 555" gives "#" and "bob" gives
                    // "B".
                    if (value.Length > 0)
                    {
                        PreviewLetter = "0123456789(+#*".Contains(value.Substring(0, 1)) ? "#" : value.Substring(0, 1).ToUpper();
                    }
                }
            }
        }

        private string avatar;
        [Column]
        public string Avatar
        {
            get { return avatar; }
            set
            {
                if (avatar != value)
                {
                    NotifyPropertyChanging("Avatar");
                    avatar = value;
                    NotifyPropertyChanged("Avatar");
                }
            }
        }
        private string previewLetter;
        public string PreviewLetter
        {
            get { return previewLetter; }
            // With no equality guard, every assignment raises both notifications.
            set {
                NotifyPropertyChanging("PreviewLetter");
                previewLetter = value;
                NotifyPropertyChanged("PreviewLetter"); }
        }
        /// <summary>
        /// LINQ to SQL uses this version column to detect conflicting updates on submit.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary version;
        public Conversation Conversation
        {
            get
            {
                Conversation c;
                // A fresh data context is opened and disposed on every read, and SingleOrDefault
                // throws if more than one conversation matches.
                using (RalriRixDataContext db = new RalriRixDataContext())
                {
                    c = db.Conversations.SingleOrDefault(t => t.ContactValue == this.ContactValue);
                }
                
                // With no stored match, a new conversation is created and added to the shared
                // Conversations instance.
                if (c == null)
                {
                    
                    c = new Conversation(this.ContactValue, this.ContactType);
                    Conversations.Instance.Add(c);
                }
                return c;
            }
        }
        public bool IsCallable
        {
            get
            {
                // Invalid values and groups are never callable; emails are callable only on one of
                // the four AppInfo hosts, ignoring case; numbers are callable unless they
                // normalize to one excluded value; anything else is callable.
                if (!Utilities.IsValid(this.ContactValue))
                {
                    return false;
                }
                else if (ContactType == RalriRix.API.ContactType.CONTACT_TYPE_GROUP)
                {
                    return false;
                }
                else
                {
                    if (Utilities.IsEmail(ContactValue))
                    {
                        // Emails can only call addresses on the service's own hosts
                        return ContactValue.EndsWith("@" + AppInfo.Instance.testHost, StringComparison.OrdinalIgnoreCase)
                            || ContactValue.EndsWith("@" + AppInfo.Instance.stageHost, StringComparison.OrdinalIgnoreCase)
                            || ContactValue.EndsWith("@" + AppInfo.Instance.prodHost, StringComparison.OrdinalIgnoreCase)
                            || ContactValue.EndsWith("@" + AppInfo.Instance.Host, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        if (Utilities.IsNumber(ContactValue))
                        {
                            return Utilities.NormalizeContactValue(contactValue) != "2999999999";
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Going through the setters keeps normalization, notifications and PreviewLetter updates;
        /// the version field is not copied.
        /// </summary>
        public void Copy(Contact other)
        {
            this.ContactValue = other.ContactValue;
            this.ContactType = other.ContactType;
            this.Name = other.Name;
            this.Avatar = other.Avatar;
        }

        public Contact(string contactValue, RalriRix.API.ContactType? contactType = null)
        {
            this.ContactValue = contactValue;
            // Without an explicit type, a number becomes a phone contact, an email an email
            // contact, and anything else CONTACT_TYPE_TN.
            if (!contactType.HasValue)
            {
                this.ContactType = Utilities.IsNumber(contactValue) ? RalriRix.API.ContactType.CONTACT_TYPE_PHONE : Utilities.IsEmail(contactValue) ? RalriRix.API.ContactType.CONTACT_TYPE_EMAIL : RalriRix.API.ContactType.CONTACT_TYPE_TN;
            }
            else
            {
                this.ContactType = contactType.Value;
            }
            // Built from the normalized value; a non-empty result also sets PreviewLetter.
            this.Name = Utilities.FormatContactValueForDisplay(this.ContactValue);
        }

        public Contact()
        {
            // Fields are set directly, skipping normalization and notifications, so PreviewLetter
            // stays null until Name is assigned.
            contactValue = "";
            name = "";
        }
    }
}
