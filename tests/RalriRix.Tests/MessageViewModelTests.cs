/*
 * Tests MessageViewModel's display values: whether a message groups with the one after it, the
 * voicemail position and length values, and the text of system messages. Setting Next is what
 * recomputes HasFollowing, and setting the length and position drives the voicemail values.
 */
using System;
using RalriRix.API;
using RalriRix.Models;
using RalriRix.ViewModels;
using Xunit;

namespace RalriRix.Tests
{
    public class MessageViewModelTests
    {
        /// <summary>
        /// A fixed UTC start keeps every timestamp and gap exact.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 4, 5, 0, 0, DateTimeKind.Utc);

        public MessageViewModelTests()
        {
            TestEnvironment.Init();
        }

        private static MessageViewModel Text(string contactValue, bool outgoing, MessageType type, int seconds)
        {
            // Every message built here has ID 1 and the content "hi"; only the contact, direction,
            // type and time vary.
            return new MessageViewModel(new Message(1, contactValue, ContactType.CONTACT_TYPE_PHONE, outgoing, type, Start.AddSeconds(seconds), "hi"));
        }

        // xunit drops data rows that hold RalriRix's enums, so the rows name the message types.
        [Theory]
        [InlineData("2125551234", false, "TEXT", "TEXT", 299, true)]
        [InlineData("2125551234", false, "TEXT", "TEXT", 300, false)]  // five minutes later
        [InlineData("2065550100", false, "TEXT", "TEXT", 60, false)]   // another contact
        [InlineData("2125551234", true, "TEXT", "TEXT", 60, false)]    // the other direction
        [InlineData("2125551234", false, "TEXT", "IMAGE", 60, false)]  // another type
        [InlineData("2125551234", false, "IMAGE", "IMAGE", 60, false)] // not texts
        public void HasFollowingThroughNext(string nextContact, bool nextOutgoing, string type, string nextType, int gapSeconds, bool expected)
        {
            MessageViewModel first = Text("2125551234", false, Enum.Parse<MessageType>("MESSAGE_TYPE_" + type), 0);
            // HasFollowing is expected only when the next message has the same contact and
            // direction, both messages are texts, and the next comes less than 300 seconds later:
            // a gap of 299 groups, 300 does not.
            first.Next = Text(nextContact, nextOutgoing, Enum.Parse<MessageType>("MESSAGE_TYPE_" + nextType), gapSeconds);
            Assert.Equal(expected, first.HasFollowing);
        }

        [Theory]
        [InlineData("no next")]
        [InlineData("call next")]
        [InlineData("call first")]
        public void HasFollowingIsFalseWithoutTwoMessages(string kind)
        {
            // A call record is wrapped as a message, timed between the two texts.
            MessageViewModel call = new MessageViewModel(new MyCall { ContactValue = "2125551234", Timestamp = Start.AddSeconds(30) });
            MessageViewModel first = kind == "call first" ? call : Text("2125551234", false, MessageType.MESSAGE_TYPE_TEXT, 0);
            // Starts grouped, so each case shows Next recomputing HasFollowing.
            first.HasFollowing = true;
            // Setting Next to null, setting it to a call, or setting it on a call must each clear
            // the flag set above.
            first.Next = kind == "no next" ? null : kind == "call next" ? call : Text("2125551234", false, MessageType.MESSAGE_TYPE_TEXT, 60);
            Assert.False(first.HasFollowing);
        }

        [Theory]
        [InlineData(30, 120, 0.25)]
        [InlineData(0, 0, 0.0)] // no length yet: 0/0 reads as 0
        public void VoicemailPositionRatio(int positionSeconds, int lengthSeconds, double expected)
        {
            MessageViewModel voicemail = Text("2125551234", false, MessageType.MESSAGE_TYPE_VOICEMAIL, 0);
            voicemail.VoicemailLength = TimeSpan.FromSeconds(lengthSeconds);
            voicemail.VoicemailPosition = TimeSpan.FromSeconds(positionSeconds);
            // Position is divided by length: 30 s over 120 s gives 0.25.
            Assert.Equal(expected, voicemail.VoicemailPositionRatio);
        }

        [Theory]
        [InlineData(65, 125, "1:05", "2:05")]
        [InlineData(65, 3725, "0:01:05", "1:02:05")] // a length of an hour or more shows hours in both
        public void VoicemailTexts(int positionSeconds, int lengthSeconds, string positionText, string lengthText)
        {
            MessageViewModel voicemail = Text("2125551234", false, MessageType.MESSAGE_TYPE_VOICEMAIL, 0);
            voicemail.VoicemailLength = TimeSpan.FromSeconds(lengthSeconds);
            voicemail.VoicemailPosition = TimeSpan.FromSeconds(positionSeconds);
            // 65 s shows as 1:05 and 125 s as 2:05; a length of 3725 s is 1:02:05, so the position
            // also gains an hours field and shows as 0:01:05.
            Assert.Equal(positionText, voicemail.VoicemailPositionText);
            Assert.Equal(lengthText, voicemail.VoicemailLengthText);
        }

        [Theory]
        [InlineData("{\"string\": \"Your number changed\"}", "Your number changed")] // the system message's JSON
        [InlineData("plain words", "plain words")]                                       // anything else as it is
        public void SystemMessageString(string content, string expected)
        {
            var message = new Message(1, "2125551234", ContactType.CONTACT_TYPE_PHONE, false, MessageType.MESSAGE_TYPE_SYSTEM, Start, content);
            // For a system message, the value of the JSON's string key is taken when the content
            // parses, and otherwise the raw content is used.
            Assert.Equal(expected, new MessageViewModel(message).SystemMessageString);
        }
    }
}
