/*
 * Wraps one notification's message, numeric ID and contact in a bindable object whose setters
 * raise property-change events, and provides an observable collection type for showing lists of
 * them.
 */
using System.Collections.ObjectModel;

using RalriRix.ViewModels;

namespace RalriRix.Views
{
  public class Notification : ViewModelBase
  {
    public string Message
    {
      get { return this.message; }
      set
      {
        this.message = value;
        this.NotifyPropertyChanged("Message");
      }
    }
    public int ID
    {
            get { return this.id; }
            set
            {
                this.id = value;
                this.NotifyPropertyChanged("ID");
            }
        }
    public Models.Contact Contact
    {
      get { return this.contact; }
      set
      {
        // Contact raises its changing and changed events only when the reference differs, while
        // Message and ID notify on every assignment, even of an equal value.
        if(this.contact != value)
        {
          this.NotifyPropertyChanging("Contact");
          this.contact = value;
          this.NotifyPropertyChanged("Contact");
        }
      }
    }
    
    /// <summary>
    /// ID is not set here, so it stays 0 until assigned.
    /// </summary>
    public Notification(Models.Contact contact, string message)
    {
      this.Message = message;
      this.Contact = contact;
    }

    private string message;
    private int id;
    private Models.Contact contact;
  }

  public class Notifications : ObservableCollection<Notification>
  {
    
  }
}
