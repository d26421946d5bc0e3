/*
 * Tests the Messaging calls against the per-test service: sending texts and images, downloading an
 * image, deleting a message or a whole conversation, and marking a conversation read. Each test
 * signs in, calls the client, and checks the service's store, where each message is owned by a
 * username and carries numeric contact and message types.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalriRix.API;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    public class MessagingApiTests : ApiTestBase
    {
        private static Message Outgoing(MessageType type, string contactValue, string content, long id = -1)
        {
            // Content is passed twice to the Message constructor; for images it is the local file
            // path to upload.
            return new Message(id, contactValue, ContactType.CONTACT_TYPE_PHONE, true, type, DateTime.UtcNow, content, content);
        }

        [Fact]
        public async Task SendTextReturnsTheServiceId()
        {
            var user = SignIn();

            // The formatted number is expected to reach the service as plain digits, with contact
            // type 2 and message type 1.
            long id = await Messaging.Send(Outgoing(MessageType.MESSAGE_TYPE_TEXT, "(646) 555-0100", "hello"));

            var sent = svc.Store.Messages.Single(m => m.Id == id);
            Assert.Equal((user.Username, "6465550100", 2, 1, "hello"), (sent.Owner, sent.ContactValue, sent.ContactType, sent.Type, sent.Text));
        }

        [Fact]
        public async Task SendImageUploadsTheFile()
        {
            var user = SignIn();
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x01 };
            // The bytes go to a temporary file because Send uploads from the path in Content; the
            // file is deleted even if Send throws.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, png);
            long id;
            try
            {
                id = await Messaging.Send(Outgoing(MessageType.MESSAGE_TYPE_IMAGE, "6465550100", path));
            }
            finally
            {
                File.Delete(path);
            }

            var sent = svc.Store.Messages.Single(m => m.Id == id);
            Assert.Equal((user.Username, "6465550100", 2, 2), (sent.Owner, sent.ContactValue, sent.ContactType, sent.Type));
            // The stored message text ends in the media key, so the part after the last slash
            // finds the uploaded bytes.
            Assert.Equal(png, svc.Store.Media[sent.Text.Substring(sent.Text.LastIndexOf('/') + 1)].Data);
        }

        [Fact]
        public async Task DownloadImagePointsTheMessageAtALocalCopy()
        {
            SignIn();
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x02 };
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, png);
            long id = await Messaging.Send(Outgoing(MessageType.MESSAGE_TYPE_IMAGE, "6465550100", path));
            File.Delete(path);
            // The message is rebuilt with the service's id and text, as if it had come back from
            // the service.
            var message = Outgoing(MessageType.MESSAGE_TYPE_IMAGE, "6465550100", svc.Store.Messages.Single(m => m.Id == id).Text, id);

            await Messaging.DownloadImage(message);

            // DownloadImage is expected to rewrite Content to a file under AppDataFolder's Images
            // folder that holds the same bytes.
            Assert.StartsWith(Path.Combine(AppInfo.Instance.AppDataFolder, "Images"), message.Content);
            Assert.Equal(png, File.ReadAllBytes(message.Content));
        }

        [Fact]
        public async Task DeleteMessageRemovesIt()
        {
            var user = SignIn();
            long id = svc.Store.Send(user, "6465550100", 2, 1, "one").Value;
            long kept = svc.Store.Send(user, "6465550100", 2, 1, "two").Value;

            await Messaging.Delete(Outgoing(MessageType.MESSAGE_TYPE_TEXT, "6465550100", "one", id));

            Assert.Equal(new[] { kept }, svc.Store.Messages.Select(m => m.Id));
        }

        [Fact]
        public async Task DeleteConversationRemovesItsMessages()
        {
            var user = SignIn();
            svc.Store.Send(user, "6465550100", 2, 1, "one");
            svc.Store.Send(user, "6465550100", 2, 1, "two");
            long kept = svc.Store.Send(user, "6465550111", 2, 1, "three").Value;

            // Deleting by the formatted number must remove only that number's messages and leave
            // the other number's message.
            await Messaging.Delete("(646) 555-0100");

            Assert.Equal(new[] { kept }, svc.Store.Messages.Select(m => m.Id));
        }

        [Fact]
        public async Task MarkReadMarksTheConversationRead()
        {
            var user = SignIn();
            var bob = NewUser();
            svc.Store.Send(bob, user.Username, 1, 1, "hi");

            // Store.Send with contact type 1 leaves a message owned by the recipient, and MarkRead
            // on the conversation with the sender's username must mark that message read.
            await Messaging.MarkRead(new Conversation(bob.Username, ContactType.CONTACT_TYPE_TN));

            Assert.True(svc.Store.Messages.Single(m => m.Owner == user.Username).Read);
        }
    }
}
