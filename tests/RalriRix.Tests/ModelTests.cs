/*
 * Tests the model classes: Contact's type inference, callability and preview letter; Message's
 * JSON mapping, read rule, Copy and Equals; and MyCall's credit count. Enum values come into the
 * data rows as names and are parsed back, and the test that changes AppInfo.Instance restores it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RalriRix.API;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    public class ContactTests
    {
        public ContactTests()
        {
            TestEnvironment.Init();
        }

        // xunit drops data rows that hold RalriRix's enums (it cannot load the types from
        // RalriRix.exe by name while discovering), so the rows name them.
        private static ContactType? Type(string name)
        {
            // A null name yields a null ContactType; any other name is prefixed with CONTACT_TYPE_
            // and parsed, so "TN" gives CONTACT_TYPE_TN.
            return name == null ? (ContactType?)null : Enum.Parse<ContactType>("CONTACT_TYPE_" + name);
        }

        [Theory]
        [InlineData("(212) 555-1234", "PHONE")]
        [InlineData("bob@example.com", "EMAIL")]
        [InlineData("alice", "TN")]
        public void TypeIsInferredFromTheValue(string value, string expected)
        {
            // A formatted number reads as a phone, a value with @ as an email, and a plain word as
            // a username.
            Assert.Equal(Type(expected), new Contact(value).ContactType);
        }

        [Theory]
        [InlineData("5551234567", null, false)]      // not a valid value
        [InlineData("alice", "GROUP", false)]        // a group
        [InlineData("bob@example.com", null, false)] // an email off the service's hosts
        [InlineData("(212) 555-1234", null, true)]   // a number
        [InlineData("alice", null, true)]            // a username
        public void IsCallable(string value, string type, bool expected)
        {
            Assert.Equal(expected, new Contact(value, Type(type)).IsCallable);
        }

        [Fact]
        public void IsCallableForAnEmailOnTheServiceHosts()
        {
            // A contact made from an address on a service host already holds the username, so the
            // email branch is reached by making the host the contact's domain afterwards.
            Contact contact = new Contact("bob@example.com");
            // AppInfo.Instance is shared by every test, so the old host is put back in finally
            // even if the assert fails.
            string prodHost = AppInfo.Instance.prodHost;
            try
            {
                AppInfo.Instance.prodHost = "example.com";
                Assert.True(contact.IsCallable);
            }
            finally
            {
                AppInfo.Instance.prodHost = prodHost;
            }
        }

        [Theory]
        [InlineData("zed", "Z")]
        [InlineData("+1 555", "#")]
        [InlineData("", "A")] // an empty name keeps the letter of "alice"
        public void PreviewLetterFollowsName(string name, string expected)
        {
            Contact contact = new Contact("alice");
            contact.Name = name;
            // The name's first letter is shown uppercased, a name starting with a non-letter shows
            // #, and an empty name falls back to the value's letter.
            Assert.Equal(expected, contact.PreviewLetter);
        }
    }

    public class MessageTests
    {
        public MessageTests()
        {
            TestEnvironment.Init();
        }

        private static Message FromWire(string json)
        {
            // The service sends messages as a JSON array, so one-object arrays are parsed and the
            // first item is taken.
            return JsonConvert.DeserializeObject<List<Message>>(json)[0];
        }

        [Fact]
        public void WireJsonMapsOntoMessages()
        {
            // The three rows cover an incoming group text, an outgoing image to a formatted
            // number, and an announcement that carries announcement_id instead of id.
            List<Message> messages = JsonConvert.DeserializeObject<List<Message>>(@"[
                {""id"": 41, ""message_direction"": 1, ""message_type"": 1, ""message"": ""hi all"", ""read"": true,
                 ""date"": ""2026-03-04T05:06:07Z"", ""contact_value"": ""group3"", ""contact_type"": 5, ""contact_name"": ""Carol""},
                {""id"": 42, ""message_direction"": 2, ""message_type"": 2, ""message"": ""http://host/i.png"", ""read"": false,
                 ""date"": ""2026-03-04T05:07:00Z"", ""contact_value"": ""+1 (212) 555-1234"", ""contact_type"": 2, ""contact_name"": null},
                {""announcement_id"": 7, ""message_type"": 9, ""message"": ""Welcome"", ""date"": ""2026-03-04T05:08:00Z"",
                 ""contact_value"": ""announcements"", ""contact_type"": 6, ""message_direction"": 1, ""read"": false}]");

            Assert.Equal(3, messages.Count);
            Message group = messages[0];
            Assert.Equal(41, group.ID);
            // Direction 1 maps to incoming and 2 to outgoing.
            Assert.False(group.IsOutgoing);
            Assert.Equal(MessageType.MESSAGE_TYPE_TEXT, group.Type);
            Assert.Equal("hi all", group.Content);
            Assert.True(group.Read);
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), group.Timestamp);
            // The Z suffix must give a UTC timestamp, checked both by value and by Kind.
            Assert.Equal(DateTimeKind.Utc, group.Timestamp.Kind);
            Assert.Equal("group3", group.ContactValue);
            Assert.Equal(ContactType.CONTACT_TYPE_GROUP, group.ContactType);
            // contact_name becomes the name of the group member who sent the message.
            Assert.Equal("Carol", group.GroupMemberContactName);

            Message sent = messages[1];
            Assert.Equal(42, sent.ID);
            Assert.True(sent.IsOutgoing);
            Assert.Equal(MessageType.MESSAGE_TYPE_IMAGE, sent.Type);
            // The number is stripped to its ten digits on load, dropping the +1 and the
            // punctuation.
            Assert.Equal("2125551234", sent.ContactValue);
            Assert.Equal(ContactType.CONTACT_TYPE_PHONE, sent.ContactType);
            Assert.Null(sent.GroupMemberContactName);

            Message announcement = messages[2];
            // announcement_id fills ID when id is absent.
            Assert.Equal(7, announcement.ID);
            Assert.Equal(MessageType.MESSAGE_TYPE_ANNOUNCEMENT, announcement.Type);
            Assert.Equal("Welcome", announcement.Content);
            Assert.Equal(ContactType.CONTACT_TYPE_ANNOUNCEMENT, announcement.ContactType);
            Assert.False(announcement.Read);
        }

        [Theory]
        [InlineData(2, false, true)]  // outgoing: always read
        [InlineData(1, false, false)] // incoming: as sent
        public void ReadIsAlwaysTrueForOutgoing(int direction, bool read, bool expected)
        {
            // Only id, direction and read are sent, so Read can depend only on the direction and
            // read values.
            Message message = FromWire("[{\"id\": 1, \"message_direction\": " + direction + ", \"read\": " + (read ? "true" : "false") + "}]");
            Assert.Equal(expected, message.Read);
        }

        private static Message Incoming()
        {
            // Read is set to true on top of the constructor's values, so Copy and Equals have that
            // field to compare too.
            return new Message(5, "2125551234", ContactType.CONTACT_TYPE_PHONE, false, MessageType.MESSAGE_TYPE_TEXT,
                new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc), "hello", "a.png") { Read = true };
        }

        [Fact]
        public void CopyMakesAStoredMessageEqualToTheServersAndKeepsSendFailed()
        {
            // Messages.Add: a stored message that differs from the server's copies it.
            Message stored = Incoming();
            stored.SendFailed = true;
            // The server copy differs in contact, type, direction, time, content, second string
            // and member name.
            Message server = new Message(5, "group3", ContactType.CONTACT_TYPE_GROUP, true, MessageType.MESSAGE_TYPE_IMAGE,
                new DateTime(2026, 3, 4, 5, 6, 8, DateTimeKind.Utc), "hello!", "b.png") { GroupMemberContactName = "Carol" };
            Assert.False(stored.Equals(server));

            stored.Copy(server);

            Assert.True(stored.Equals(server));
            Assert.Equal(ContactType.CONTACT_TYPE_GROUP, stored.ContactType);
            // Copy must carry over the compared fields but leave SendFailed as it was.
            Assert.True(stored.SendFailed);
        }

        [Theory]
        [InlineData("Content")]
        [InlineData("SendFailed")] // not compared
        public void EqualsComparesEveryFieldButSendFailed(string field)
        {
            Message stored = Incoming();
            Message other = Incoming();
            switch (field)
            {
                case "Content": other.Content = "hello!"; break;
                case "SendFailed": other.SendFailed = true; break;
            }
            // Only the SendFailed row is expected to be equal, since that field alone is left out
            // of the comparison.
            Assert.Equal(field == "SendFailed", stored.Equals(other));
        }
    }

    public class MyCallTests
    {
        // LINQ to SQL sets DurationSeconds before FreeCall when it loads a row, so both orders count.
        [Theory]
        [InlineData(60, false, 2)]
        [InlineData(125, true, 0)] // a free call
        public void CreditsUsedFollowsDurationAndFreeCallInEitherOrder(int seconds, bool freeCall, int expected)
        {
            MyCall call = new MyCall();
            // call sets FreeCall first and loaded sets DurationSeconds first, and both must give
            // the same credits: 60 s paid gives 2, and a free call gives 0 whatever its length.
            call.FreeCall = freeCall;
            call.DurationSeconds = seconds;
            MyCall loaded = new MyCall();
            loaded.DurationSeconds = seconds;
            loaded.FreeCall = freeCall;
            Assert.Equal(expected, call.CreditsUsed);
            Assert.Equal(expected, loaded.CreditsUsed);
        }
    }
}
