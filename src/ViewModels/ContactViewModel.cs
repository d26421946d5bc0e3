/*
 * Wraps one Contact for the contact list and gives it a separate set of editing fields, so the
 * contacts page can change a name, value or avatar without touching the Contact itself. Turning
 * Editing on loads those fields from the Contact. The view then changes them and awaits
 * CheckEditsValid, which is the only code that sets EditsValid. This class does not copy the
 * editing fields back into the Contact. Every property raises Changing before its assignment and
 * Changed after it.
 */
using System.Threading.Tasks;
using RalriRix.Models;

namespace RalriRix.ViewModels
{
    /// <summary>
    /// One entry of the contact list, with the editor the contacts page shows for it.
    /// </summary>
    public class ContactViewModel : ViewModelBase
    {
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

        private bool editing;
        /// <summary>
        /// Starting an edit copies the contact's name, value and avatar into the editing fields.
        /// </summary>
        public bool Editing
        {
            get { return editing; }
            set
            {
                NotifyPropertyChanging("Editing");
                editing = value;
                NotifyPropertyChanged("Editing");
                // Only a switch to true reloads the fields, so switching editing off and on again
                // discards unsaved edits. Contact must be non-null at that point, or reading
                // Contact.Name throws NullReferenceException.
                if (value)
                {
                    EditingName = Contact.Name;
                    EditingContactValue = Contact.ContactValue;
                    EditingAvatar = Contact.Avatar;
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

        private string editingContactValue;
        public string EditingContactValue
        {
            get { return editingContactValue; }
            set
            {
                NotifyPropertyChanging("EditingContactValue");
                editingContactValue = value;
                NotifyPropertyChanged("EditingContactValue");
            }
        }

        private string editingAvatar;
        public string EditingAvatar
        {
            get { return editingAvatar; }
            set
            {
                NotifyPropertyChanging("EditingAvatar");
                editingAvatar = value;
                NotifyPropertyChanged("EditingAvatar");
            }
        }

        private bool editsValid;
        public bool EditsValid
        {
            get { return editsValid; }
            // Written only by CheckEditsValid, so the value is stale until that method has been
            // awaited after the latest edit.
            private set
            {
                NotifyPropertyChanging("EditsValid");
                editsValid = value;
                NotifyPropertyChanged("EditsValid");
            }
        }

        /// <summary>
        /// The edited value must be a valid number, email or username, and no other stored
        /// contact may have it.
        /// </summary>
        public async Task CheckEditsValid()
        {
            // The blank check comes first and short-circuits, so Utilities.IsValid and the store
            // lookup never see a null or whitespace value.
            if (string.IsNullOrWhiteSpace(EditingContactValue) || !Utilities.IsValid(EditingContactValue))
            {
                EditsValid = false;
                return;
            }
            Contact stored = await Contacts.Instance.Get(EditingContactValue);
            // A stored match counts only when it is this contact itself. For example, if the
            // contact holds X and the edit is X, the lookup finds this contact and the result is
            // true. If the edit is Y and another contact holds Y, the result is false. If nobody
            // holds Y, the result is true.
            EditsValid = stored == null || stored.ContactValue == Contact.ContactValue;
        }

        public ContactViewModel(Contact contact)
        {
            // Assigns the field directly, so no change notifications fire while the view model is
            // being built.
            this.contact = contact;
        }
    }
}
