using System;
using System.Threading.Tasks;
using RalriRix.Models;

namespace RalriRix.ViewModels
{
    /// <summary>
    /// One entry of the conversation list: the conversation, its contact, its latest message, the
    /// time of its latest message or call, and the rename editor.
    /// </summary>
    public class ConversationViewModel : ViewModelBase
    {
        private Conversation conversation;
        public Conversation Conversation
        {
            get { return conversation; }
            set
            {
                NotifyPropertyChanging("Conversation");
                conversation = value;
                NotifyPropertyChanged("Conversation");
            }
        }

        private Contact contact;
        public Contact Contact
        {
            get { return contact; }
            set
            {
                NotifyPropertyChanging("Contact");
                contact = value;
                NotifyPropertyChanged("Contact");
            }
        }

        public string ContactValue
        {
            get { return conversation.ContactValue; }
        }

        private Message latestMessage;
        public Message LatestMessage
        {
            get { return latestMessage; }
            private set
            {
                NotifyPropertyChanging("LatestMessage");
                latestMessage = value;
                NotifyPropertyChanged("LatestMessage");
            }
        }

        private DateTime latestMessageTime = DateTime.MinValue;
        /// <summary>
        /// The time of the latest message or call, whichever is newer; DateTime.MinValue when the
        /// conversation holds neither.
        /// </summary>
        public DateTime LatestMessageTime
        {
            get { return latestMessageTime; }
            private set
            {
                NotifyPropertyChanging("LatestMessageTime");
                latestMessageTime = value;
                NotifyPropertyChanged("LatestMessageTime");
            }
        }

        private bool isInCall;
        public bool IsInCall
        {
            get { return isInCall; }
            set
            {
                NotifyPropertyChanging("IsInCall");
                isInCall = value;
                NotifyPropertyChanged("IsInCall");
            }
        }

        private bool editing;
        /// <summary>
        /// Starting an edit copies the contact's name into EditingName.
        /// </summary>
        public bool Editing
        {
            get { return editing; }
            set
            {
                NotifyPropertyChanging("Editing");
                editing = value;
                NotifyPropertyChanged("Editing");
                if (value)
                {
                    EditingName = Contact.Name;
                    CheckEditsValid();
                }
            }
        }

        private string editingName;
        public string EditingName
        {
            get { return editingName; }
            set
            {
                NotifyPropertyChanging("EditingName");
                editingName = value;
                NotifyPropertyChanged("EditingName");
            }
        }

        private bool editsValid;
        public bool EditsValid
        {
            get { return editsValid; }
            private set
            {
                NotifyPropertyChanging("EditsValid");
                editsValid = value;
                NotifyPropertyChanged("EditsValid");
            }
        }

        /// <summary>
        /// A conversation can only be renamed to a name that is not blank.
        /// </summary>
        public void CheckEditsValid()
        {
            EditsValid = !string.IsNullOrWhiteSpace(EditingName);
        }

        /// <summary>
        /// Reloads the conversation row, its contact, its latest message and the time of its
        /// latest message or call from the store.
        /// </summary>
        public async Task RefreshConversation()
        {
            Conversation = await Conversations.Instance.Get(ContactValue) ?? Conversation;
            Contact = await Task.Run(() => Conversation.Contact);
            LatestMessage = await Conversations.Instance.GetLatestMessage(Conversation);
            MyCall latestCall = await Conversations.Instance.GetLatestCall(Conversation);

            DateTime messageTime = LatestMessage != null ? LatestMessage.Timestamp : DateTime.MinValue;
            DateTime callTime = latestCall != null ? latestCall.Timestamp : DateTime.MinValue;
            LatestMessageTime = messageTime > callTime ? messageTime : callTime;
        }

        public ConversationViewModel(Conversation conversation)
        {
            this.conversation = conversation;
        }
    }
}
