using System.Windows;
using System.Windows.Controls;
using RalriRix.ViewModels;
using RalriRix.Calling;
using System.ComponentModel;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace RalriRix.Resources
{
    /// <summary>
    /// Shows the incoming call screen while the call rings and the active call screen in every
    /// other state.
    /// </summary>
    class CallTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ActiveCallTemplate { get; set; }
        public DataTemplate IncomingCallTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            CallViewModel call = (CallViewModel)item;
            PropertyChangedEventHandler handler = null;
            // Once the state leaves Incoming, for example when the call is answered, the selector
            // is reset to null and back so WPF selects again and shows the active template.
            handler = async (o, args) =>
            {
                if (args.PropertyName == "State" && call.ActiveCall.State != ActiveCall.CallState.Incoming)
                {
                    // Removing the handler before reselecting keeps state changes from stacking
                    // reselections; each SelectTemplate call for a ringing call attaches its own
                    // handler.
                    call.ActiveCall.PropertyChanged -= handler;
                    // Rebinding goes through the dispatcher because call state events may arrive
                    // on another thread.
                    await Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        ContentPresenter p = (ContentPresenter)container;
                        p.ContentTemplateSelector = null;
                        p.ContentTemplateSelector = this;
                    }));
                }
            };
            // Only a ringing call can still leave Incoming, so only then is the handler attached.
            if (call.ActiveCall.State == ActiveCall.CallState.Incoming)
                call.ActiveCall.PropertyChanged += handler;

            return call.ActiveCall.State == ActiveCall.CallState.Incoming ?  
                IncomingCallTemplate : ActiveCallTemplate;
        }
    }
}
