/*
 * Chooses the group template for conversations whose contact type is group and the normal template
 * for every other conversation. The conversation is read from the ConversationViewModel passed in.
 */
using System.Windows;
using System.Windows.Controls;
using RalriRix.API;
using RalriRix.ViewModels;
using RalriRix.Models;

namespace RalriRix.Resources
{
    class ConversationTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalConversationTemplate { get; set; }
        public DataTemplate GroupConversationTemplate { get; set; }
        public DataTemplate CallConversationTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // An item that is not a ConversationViewModel makes this cast throw.
            Conversation conversation = ((ConversationViewModel)item).Conversation;
            return conversation.ContactType == ContactType.CONTACT_TYPE_GROUP
                ? GroupConversationTemplate : NormalConversationTemplate;
        }
    }
}
