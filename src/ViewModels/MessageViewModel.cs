/*
 * Wraps either a stored message or a call entry for display, giving its name, preview letter,
 * timestamp and grouping flag along with voicemail playback state. Messages are chained: the
 * two-argument constructor finds a predecessor, either the one given or the last earlier message
 * in the shared messaging view model. It then sets that predecessor's Next, and that setter
 * recomputes the predecessor's HasFollowing. The voicemail position and length setters also raise
 * change notices for the derived ratio and text properties, so bound views refresh them.
 * SystemMessageString reads a "string" field from JSON content and falls back to the raw content.
 */
using System;
using System.Linq;
using RalriRix.Calling;
using RalriRix.Models;
using RalriRix.Resources;
using RalriRix.API;
using Newtonsoft.Json;

namespace RalriRix.ViewModels
{
	public class MessageViewModel : ViewModelBase
	{
		/// <summary>
		/// Largest gap between two messages for them to still count as one visual group.
		/// </summary>
		private static TimeSpan breakThreshold = new TimeSpan(0, 0, 5, 0); // Five minutes

		private Message message;
		public Message Message
		{
			get { return message; }
			set
			{
				this.NotifyPropertyChanging("Message");
				this.message = value;
				this.NotifyPropertyChanged("Message");
			}
		}

		private bool hasFollowing;
		public bool HasFollowing
		{
			get
			{
				return this.hasFollowing;
			}
			set
			{
				this.NotifyPropertyChanging("HasFollowing");
				this.hasFollowing = value;
				this.NotifyPropertyChanged("HasFollowing");
			}
		}
		
		private MessageViewModel next;
		public MessageViewModel Next
		{
			get { return this.next; }
			set
			{
				this.NotifyPropertyChanging("Next");
				this.next = value;
				this.NotifyPropertyChanged("Next");
				
				// True only for two text messages with the same contact and direction that are
				// less than five minutes apart. Messages at 10:00 and 10:04 group, but 10:00 and
				// 10:05 do not, because the comparison is strict.
				this.HasFollowing = (this.Message != null &&
				                     this.next != null &&
				                     this.next.Message != null &&
				                     this.next.Message.Type == this.message.Type &&
				                     this.message.Type == MessageType.MESSAGE_TYPE_TEXT &&
				                     this.next.Message.ContactValue == this.message.ContactValue &&
				                     this.next.Message.IsOutgoing == this.message.IsOutgoing &&
				                     this.next.Message.Timestamp - this.message.Timestamp < breakThreshold);
			}
		}
		
		private string contactValue;
		public string ContactValue
		{
			get { return this.contactValue; }
			set
			{
				// Unchanged values raise no notifications.
				if (value != this.contactValue)
				{
					this.NotifyPropertyChanging("ContactValue");
					this.contactValue = value;
					this.NotifyPropertyChanged("ContactValue");
				}
			}
		}
		
		private Contact contact;
		public Contact Contact
		{
			get { return contact; }
			set
			{
				if (value != this.contact)
				{
					this.NotifyPropertyChanging("Contact");
					this.contact = value;
					this.NotifyPropertyChanged("Contact");
				}
			}
		}
		
		public string Name
		{
			// A group member's name wins. Otherwise Contact must be set, since its Name is read.
			get { return this.Message != null && !string.IsNullOrEmpty(Message.GroupMemberContactName) ? Message.GroupMemberContactName  : this.Contact.Name; }
		}
		
		public string PreviewLetter
		{
			// The first character of the member name becomes the letter. Digits and the phone
			// symbols in the list give "#", so "+12" shows "#", while "mia" shows "M".
			get { return this.Message != null && !string.IsNullOrEmpty(Message.GroupMemberContactName) ? (("0123456789(+#*").Contains(Message.GroupMemberContactName.Substring(0, 1)) ? "#" : Message.GroupMemberContactName.Substring(0, 1).ToUpper())  : this.Contact.PreviewLetter; }
		}
		
		public DateTime Timestamp
		{
			// Instances built from a call have no Message, so their time comes from the call.
			get { return this.Message == null ? this.Call.Timestamp : this.Message.Timestamp; }
		}
		
		private MyCall call;
		public MyCall Call
		{
			get { return this.call; }
			set
			{
				this.NotifyPropertyChanging("Call");
				this.call = value;
				this.NotifyPropertyChanged("Call");
			}
		}
		
		private bool voicemailPlaying;
		public bool VoicemailPlaying
		{
			get { return this.voicemailPlaying; }
			set
			{
				this.NotifyPropertyChanging("VoicemailPlaying");
				// VoicemailPaused is the inverse of this flag, so both are announced together.
				this.NotifyPropertyChanging("VoicemailPaused");
				this.voicemailPlaying = value;
				this.NotifyPropertyChanged("VoicemailPlaying");
				this.NotifyPropertyChanged("VoicemailPaused");
			}
		}
		
		private double voicemailVolume = 1.0;
		public bool VoicemailPaused
		{
			get { return !this.voicemailPlaying; }
		}
		
		public double VoicemailVolume
		{
			get { return this.voicemailVolume; }
			set
			{
				this.NotifyPropertyChanging("VoicemailVolume");
				this.voicemailVolume = value;
				this.NotifyPropertyChanged("VoicemailVolume");
			}
		}
		
		private TimeSpan voicemailPosition;
		public TimeSpan VoicemailPosition
		{
			get { return this.voicemailPosition; }
			set
			{
				this.NotifyPropertyChanging("VoicemailPositionRatio");
				this.NotifyPropertyChanging("VoicemailPositionText");
				this.voicemailPosition = value;
				this.NotifyPropertyChanged("VoicemailPositionRatio");
				this.NotifyPropertyChanged("VoicemailPositionText");
			}
		}
		
		private TimeSpan voicemailLength;
		public TimeSpan VoicemailLength
		{
			get { return this.voicemailLength; }
			set
			{
				this.NotifyPropertyChanging("VoicemailPositionRatio");
				this.NotifyPropertyChanging("VoicemailLengthText");
				this.voicemailLength = value;
				this.NotifyPropertyChanged("VoicemailPositionRatio");
				this.NotifyPropertyChanged("VoicemailLengthText");
			}
		}
		
		public double VoicemailPositionRatio
		{
			get
			{
				// A zero-length voicemail at position zero divides 0 by 0, which gives NaN and is
				// shown as 0.0. Otherwise, 30 s of 120 s gives 0.25.
				double result = this.voicemailPosition.TotalMilliseconds / this.voicemailLength.TotalMilliseconds;
				
				return double.IsNaN(result) ? 0.0 : result;
			}
			set
			{
				// Goes through the VoicemailPosition property, so the ratio and text notifications
				// fire: 0.5 of 120 s sets 60 s.
				VoicemailPosition = TimeSpan.FromTicks((long)(value * this.voicemailLength.Ticks));
			}
		}
		
		public string VoicemailPositionText
		{
			get
			{
				// The layout follows the length's Hours component, so position and length match.
				// With a length of 1:05:00, a position of 4 min 7 s reads "0:04:07".
				return voicemailLength.Hours > 0 ? this.voicemailPosition.ToString(@"h\:mm\:ss") : this.voicemailPosition.ToString(@"m\:ss");
			}
			set
			{
				
			}
		}
		
		public string VoicemailLengthText
		{
			get
			{
				return voicemailLength.Hours > 0 ? this.voicemailLength.ToString(@"h\:mm\:ss") : this.voicemailLength.ToString(@"m\:ss");
			}
			set
			{
				
			}
		}

		public MessageViewModel(Message msg)
		{
			this.message = msg;
			this.contactValue = msg.ContactValue;
		}

		/// <summary>
		/// Linking happens here, so this is the constructor to use when a message should join the
		/// chain.
		/// </summary>
		public MessageViewModel(Message msg, MessageViewModel previous)
		{
			this.message = msg;
			this.contactValue = msg.ContactValue;
			if (previous == null) {
				// With no predecessor given, the last earlier message in the shared list is used.
				previous = RalriRix.ViewModels.MessagingViewModel.Instance.Messages.LastOrDefault((mv) => { return mv.Timestamp < msg.Timestamp; });
			}

			if (previous != null) {
				// Only the predecessor's Next is set. This instance's own Next stays unset until a
				// later message links to it.
				previous.Next = this;
			}
		}

		/// <summary>
		/// Uses the properties, so notifications are raised. Message stays null.
		/// </summary>
		public MessageViewModel(MyCall call)
		{
			this.Call = call;
			this.ContactValue = call.ContactValue;
		}

		public string SystemMessageString
		{
			get
			{
				try
				{
					// If parsing or the lookup throws, for example on non-JSON content, the raw
					// content is shown instead.
					dynamic json = JsonConvert.DeserializeObject(Message.Content);
					return (string)json["string"];
				}
				catch (Exception)
				{
					return Message.Content;
				}
			}
		}
	}
}
