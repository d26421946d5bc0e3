/*
 * Base for model objects that raise the standard .NET property-changing and property-changed
 * events through protected helpers that derived classes call with a property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalriRix.Models
{
    public class ModelBase : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;

        protected void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so the null-conditional invoke skips raising
            // it.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyPropertyChanging(string propertyName)
        {
            this.PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
    }
}
