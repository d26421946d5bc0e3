/*
 * Tracks how long a call has run and the credits it has used. The constructor stores the call and
 * then sets up a 500 ms timer. That setup also marks the call's conversation as in a call and
 * watches the call's State changes. Started starts the timer, and None clears the conversation's
 * in-call flag. Each tick recomputes Duration and CreditsUsed from the call's Timestamp, and the
 * timer keeps running only while the call is still Started.
 */
using System;
using RalriRix.Calling;

namespace RalriRix.ViewModels
{
	public class CallViewModel : ViewModelBase
	{
		private ActiveCall activeCall;
		public ActiveCall ActiveCall
		{
			get { return this.activeCall; }
			set
			{
				this.NotifyPropertyChanging("ActiveCall");
				this.activeCall = value;
				this.NotifyPropertyChanged("ActiveCall");
			}
		}

		private int creditsUsed;
		public int CreditsUsed
		{
			get { return this.creditsUsed; }
			set
			{
				this.NotifyPropertyChanging("CreditsUsed");
				this.creditsUsed = value;
				this.NotifyPropertyChanged("CreditsUsed");
			}
		}

		private TimeSpan duration;
		public TimeSpan Duration
		{
			get { return this.duration; }
			set
			{
				this.NotifyPropertyChanging("Duration");
				this.duration = value;
				this.NotifyPropertyChanged("Duration");
			}
		}

		private System.Timers.Timer callTimer;
		private void initializeCallTimer()
		{
			var conv = RalriRix.ViewModels.MessagingViewModel.Instance.Conversations[this.ActiveCall.Remote.ContactValue];
			if (conv != null)
			{
				conv.IsInCall = true;
			}

			this.callTimer = new System.Timers.Timer(500);
			this.callTimer.Elapsed += callTimer_Elapsed;
			// The handler captures conv, so the same conversation looked up at setup is the one
			// whose flag is cleared later.
			this.activeCall.PropertyChanged += (sender, args) =>
			{
				if (args.PropertyName == "State")
				{
					var ac = sender as ActiveCall;
					if (ac.State == ActiveCall.CallState.Started)
					{
						this.callTimer.Start();
					}
					else if (ac.State == ActiveCall.CallState.None && conv != null)
					{
						conv.IsInCall = false;
					}
				}
			};
		}

		void callTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Stopping first keeps ticks from stacking up while the values are recomputed.
			// Restarting only while Started ends the ticks once the call leaves that state.
			callTimer.Stop();
			this.Duration = DateTime.UtcNow - this.ActiveCall.Timestamp;
			// Each started minute counts as a credit: 61 seconds gives TotalMinutes about 1.017,
			// which rounds up to 2. Free calls always show 0.
			this.CreditsUsed = this.ActiveCall.FreeCall ? 0 : (int)Math.Ceiling(this.Duration.TotalMinutes);

			if (this.ActiveCall.State == ActiveCall.CallState.Started)
			{
				this.callTimer.Start();
			}
		}

		public CallViewModel(ActiveCall call)
		{
			// The field must be set before initializeCallTimer runs, because that method reads
			// ActiveCall.Remote and subscribes to this call.
			this.activeCall = call;
			this.initializeCallTimer();
		}
	}
}
