/*
 * Chooses how each message is drawn: call, image, voicemail, system or text, split by direction.
 * Text messages use a sequence variant while HasFollowing is true. Each selection also watches the
 * view model for HasFollowing changes and then makes the container select again. A weak table
 * keeps one such handler per container.
 */
using System.Windows;
using System.Windows.Controls;
using RalriRix.API;
using RalriRix.ViewModels;
using System.ComponentModel;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace RalriRix.Resources
{
    class MessageTemplateSelector : DataTemplateSelector
    {
        public DataTemplate IncomingTextMessageTemplate { get; set; }
        public DataTemplate SequenceIncomingTextMessageTemplate { get; set; }
        public DataTemplate OutgoingTextMessageTemplate { get; set; }
        public DataTemplate SequenceOutgoingTextMessageTemplate { get; set; }
        public DataTemplate IncomingImageMessageTemplate { get; set; }
        public DataTemplate OutgoingImageMessageTemplate { get; set; }
        public DataTemplate IncomingCallMessageTemplate { get; set; }
        public DataTemplate OutgoingCallMessageTemplate { get; set; }
        public DataTemplate IncomingVoicemailMessageTemplate { get; set; }
        public DataTemplate IncomingSystemMessageTemplate { get; set; }

        // Removes the handler that a container's last selection attached, so a container selected
        // again (recycled or re-rendered) keeps one handler, for the message it now shows.
        private static readonly ConditionalWeakTable<DependencyObject, System.Action> detachPrevious =
            new ConditionalWeakTable<DependencyObject, System.Action>();

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            MessageViewModel viewModel = (MessageViewModel)item;
            PropertyChangedEventHandler handler = null;
            // On a HasFollowing change the handler detaches itself and, on the dispatcher, clears
            // and restores the presenter's selector. The null assignment is what makes WPF run
            // SelectTemplate again, since setting the same selector raises no change.
            handler = async (o, args) =>
            {
                if (args.PropertyName == "HasFollowing")
                {
                    viewModel.PropertyChanged -= handler;
                    await Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        ContentPresenter p = (ContentPresenter)container;
                        p.ContentTemplateSelector = null;
                        p.ContentTemplateSelector = this;
                    }));
                    
                }
            };
            // A recycled container drops the old message's handler here, so that message changing
            // cannot reselect a container now showing another.
            if (detachPrevious.TryGetValue(container, out System.Action detach))
            {
                detach();
                detachPrevious.Remove(container);
            }
            viewModel.PropertyChanged += handler;
            // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
            // already present.
            detachPrevious.Add(container, () => viewModel.PropertyChanged -= handler);

            // Call is checked before Message, so a call entry needs no Message, while every other
            // entry must carry one.
            if (viewModel.Call != null)
            {
                return viewModel.Call.IsOutgoing ?
                    OutgoingCallMessageTemplate : IncomingCallMessageTemplate;
            }
            else if (viewModel.Message.Type == MessageType.MESSAGE_TYPE_IMAGE)
            {
                return viewModel.Message.IsOutgoing ?
                    OutgoingImageMessageTemplate : IncomingImageMessageTemplate;
            }
            else if (viewModel.Message.Type == MessageType.MESSAGE_TYPE_VOICEMAIL)
            {
                // Outgoing voicemail and system messages both use the plain outgoing text
                // template, with no sequence variant.
                return viewModel.Message.IsOutgoing ?
                    OutgoingTextMessageTemplate : IncomingVoicemailMessageTemplate;
            }
            else if (viewModel.Message.Type == MessageType.MESSAGE_TYPE_SYSTEM)
            {
                return viewModel.Message.IsOutgoing ?
                    OutgoingTextMessageTemplate : IncomingSystemMessageTemplate;
            }
            else if (viewModel.Message.IsOutgoing)
                return viewModel.HasFollowing ? 
                    SequenceOutgoingTextMessageTemplate : OutgoingTextMessageTemplate; 
            // For example, incoming text with HasFollowing true gets
            // SequenceIncomingTextMessageTemplate; once it turns false, reselection switches it to
            // IncomingTextMessageTemplate.
            return viewModel.HasFollowing ? 
                SequenceIncomingTextMessageTemplate : IncomingTextMessageTemplate;
        }
    }
}
