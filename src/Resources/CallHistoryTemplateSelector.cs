/*
 * Picks the template for each call-history entry: a call, a voicemail message, or the missed-call
 * template for anything else.
 */
using System.Windows;
using System.Windows.Controls;
using RalriRix.ViewModels;
using RalriRix.API;

namespace RalriRix.Resources
{
    class CallHistoryTemplateSelector : DataTemplateSelector
    {
        public DataTemplate VoicemailTemplate { get; set; }
        public DataTemplate CallTemplate { get; set; }
        public DataTemplate MissedCallTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            MessageViewModel viewModel = (MessageViewModel)item;
            // Call is tested first, so an entry with both a call and a voicemail message shows as
            // a call.
            if (viewModel.Call != null)
                return CallTemplate;
            else if (viewModel.Message != null && viewModel.Message.Type == MessageType.MESSAGE_TYPE_VOICEMAIL)
                return VoicemailTemplate;
            return MissedCallTemplate;
        }
    }
}
