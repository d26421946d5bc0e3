/*
 * Tests the edit checks of the conversation and contact view models: each test calls
 * CheckEditsValid and then reads EditsValid back.
 */
using System.Threading.Tasks;
using RalriRix.API;
using RalriRix.Models;
using RalriRix.ViewModels;
using Xunit;

namespace RalriRix.Tests
{
    public class ConversationViewModelTests
    {
        public ConversationViewModelTests()
        {
            TestEnvironment.Init();
        }

        private static ConversationViewModel Group(string name)
        {
            // The conversation and its Contact share the id group3 and the group type.
            return new ConversationViewModel(new Conversation("group3", ContactType.CONTACT_TYPE_GROUP))
            {
                Contact = new Contact("group3", ContactType.CONTACT_TYPE_GROUP) { Name = name }
            };
        }

        [Theory]
        [InlineData("Book club", true)]
        [InlineData(" ", false)]
        public void CheckEditsValidNeedsANonBlankName(string editingName, bool expected)
        {
            ConversationViewModel conversation = Group("Team");
            conversation.EditingName = editingName;
            // EditsValid is only read after CheckEditsValid; a name made only of spaces counts as
            // blank.
            conversation.CheckEditsValid();
            Assert.Equal(expected, conversation.EditsValid);
        }
    }

    public class ContactViewModelTests
    {
        [Theory]
        [InlineData("")]             // blank
        [InlineData("bob@example")]  // not an email address
        public async Task CheckEditsValidRefusesAnInvalidValue(string value)
        {
            TestEnvironment.Init();
            // CheckEditsValid is asynchronous here and is awaited before EditsValid is read.
            var contact = new ContactViewModel(new Contact()) { EditingContactValue = value };
            await contact.CheckEditsValid();
            Assert.False(contact.EditsValid);
        }
    }
}
