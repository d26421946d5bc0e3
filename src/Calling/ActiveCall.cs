/*
 * Wraps one PJSIP call as a bindable object: each property setter raises PropertyChanging and
 * PropertyChanged around the change, and invite states from PJSIP are folded into the simpler
 * CallState. The constructor picks the playback device, loads a ringback WAV and unmutes the
 * capture device. onCallState then updates State, plays ringback for outgoing calls, records the
 * duration on disconnect and reports answer and end to Calling.Instance. onCallMediaState links
 * the call's audio to the speaker and microphone. Most entry points call
 * Calling.Instance.PJSIPRegister() before touching PJSIP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RalriRix.Models;

namespace RalriRix.Calling
{
    public class ActiveCall : Call, INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// True if the call is outgoing.
        /// </summary>
        public bool IsOutgoing;

        /// <summary>
        /// Loaded once in the constructor. It transmits to ringbackPlayerMedia, the playback
        /// device's media, only while an outgoing call is between CALLING and CONFIRMED or
        /// DISCONNECTED. HangUp also stops it.
        /// </summary>
        private AudioMediaPlayer ringbackPlayer;
        private AudioMedia ringbackPlayerMedia;

        private long id;
        /// <summary>
        /// The id of the call in the database.
        /// </summary>
        public long ID
        {
            get
            {
                return id;
            }
            set
            {
                // Setters raise events only when the value really differs, so assigning the
                // current value is silent. The same pattern is used by every property below.
                if (id != value)
                {
                    NotifyPropertyChanging("ID");
                    id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private DateTime timestamp;
        /// <summary>
        /// The timestamp of the call.
        /// </summary>
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                if (timestamp != value)
                {
                    NotifyPropertyChanging("Timestamp");
                    timestamp = value;
                    NotifyPropertyChanged("Timestamp");
                }
            }
        }

        private Contact remote;
        /// <summary>
        /// The remote party of the call.
        /// </summary>
        public Contact Remote
        {
            get
            {
                return remote;
            }
            set
            {
                if (remote != value)
                {
                    NotifyPropertyChanging("Remote");
                    remote = value;
                    NotifyPropertyChanged("Remote");
                }
            }
        }

        /// <summary>
        /// The current call state.
        /// </summary>
        public enum CallState
        {
            None = 0, Incoming, Starting, Started
        }

        private CallState state;
        /// <summary>
        /// The call state.
        /// </summary>
        public CallState State
        {
            get
            {
                return state;
            }
            set
            {
                if (state != value)
                {
                    // The old state is kept so the Starting counter can be decremented after the
                    // field is overwritten.
                    CallState oldState = state;
                    NotifyPropertyChanging("State");
                    state = value;
                    NotifyPropertyChanged("State");

                    // StartingCount counts calls currently in Starting: leaving Starting subtracts
                    // one and entering it adds one. A call going None→Starting→Started adds 1 then
                    // subtracts 1, a net of 0. Because equal values return early,
                    // Starting→Starting never counts twice. Listeners to PropertyChanged still see
                    // the old count.
                    if (oldState == CallState.Starting)
                    {
                        Calling.Instance.StartingCount--;
                    }
                    if (value == CallState.Starting)
                    {
                        Calling.Instance.StartingCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Seven PJSIP invite states collapse to four: CALLING, EARLY and CONNECTING all become
        /// Starting, and NULL and DISCONNECTED become None. onCallState uses the indexer, so a
        /// state missing from this table throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<pjsip_inv_state, CallState> states = new Dictionary<pjsip_inv_state, CallState>
        {
            {pjsip_inv_state.PJSIP_INV_STATE_CALLING, CallState.Starting},
            {pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED, CallState.Started},
            {pjsip_inv_state.PJSIP_INV_STATE_CONNECTING, CallState.Starting},
            {pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, CallState.None},
            {pjsip_inv_state.PJSIP_INV_STATE_EARLY, CallState.Starting},
            {pjsip_inv_state.PJSIP_INV_STATE_INCOMING, CallState.Incoming},
            {pjsip_inv_state.PJSIP_INV_STATE_NULL, CallState.None}
        };

        private bool microphoneMuted;
        /// <summary>
        /// A value indicating whether the microphone is muted.
        /// </summary>
        public bool MicrophoneMuted
        {
            get
            {
                return microphoneMuted;
            }
            set
            {
                if (microphoneMuted != value)
                {
                    NotifyPropertyChanging("MicrophoneMuted");
                    microphoneMuted = value;

                    // Muting sets the transmit level of the shared capture device, not of this
                    // call's media: 0 silences it and 1 restores normal level. A mute therefore
                    // persists on the device until something sets the level back.
                    AudDevManager mgr = Calling.Instance.Endpoint.audDevManager();
                    AudioMedia mic = mgr.getCaptureDevMedia();
                    mic.adjustTxLevel(value ? 0 : 1);
                    NotifyPropertyChanged("MicrophoneMuted");
                }
            }
        }

        private bool freeCall;
        /// <summary>
        /// A value indicating whether this call is free and does not need credits.
        /// </summary>
        public bool FreeCall
        {
            get
            {
                return freeCall;
            }
            set
            {
                if(freeCall != value)
                {
                    NotifyPropertyChanging("FreeCall");
                    freeCall = value;
                    NotifyPropertyChanged("FreeCall");
                }
            }
        }

        /// <summary>
        /// Answers the call.
        /// </summary>
        public void Answer()
        {
            // Only incoming calls can be answered or rejected.
            if (IsOutgoing)
            {
                throw new ArgumentException("Answering an outgoing call is not possible.");
            }
            Calling.Instance.PJSIPRegister();
            CallOpParam prm = new CallOpParam();
            // Accepts with SIP 200 OK.
            prm.statusCode = pjsip_status_code.PJSIP_SC_OK;
            answer(prm);
        }

        /// <summary>
        /// Rejects the call.
        /// </summary>
        public void Reject()
        {
            if (IsOutgoing)
            {
                throw new ArgumentException("Ignoring an outgoing call is not possible.");
            }
            Calling.Instance.PJSIPRegister();
            CallOpParam prm = new CallOpParam();
            // Rejects by hanging up with SIP 603 Decline.
            prm.statusCode = pjsip_status_code.PJSIP_SC_DECLINE;
            hangup(prm);
        }

        /// <summary>
        /// Initializes the ActiveCall class.
        /// </summary>
        /// <param name="acc">The PJSIP account.</param>
        /// <param name="remote">The remote party.</param>
        /// <param name="isOutgoing">True if the call is outgoing.</param>
        /// <param name="call_id">The PJSIP call id.</param>
        public ActiveCall(Account acc, Contact remote, bool isOutgoing, int call_id = -1) : base(acc, call_id)
        {
            // The field default is false, so this raises events. The State assignment below does
            // not, because state already defaults to None.
            FreeCall = true;

            // Leaves StartingCount unchanged, since the setter returns early on an equal value.
            State = CallState.None;
            IsOutgoing = isOutgoing;
            Remote = remote;
            Timestamp = DateTime.UtcNow;

            Calling.Instance.PJSIPRegister();

            ringbackPlayer = new MyAudioMediaPlayer();
            var device = Calling.Instance.Endpoint.audDevManager();

            // Sets the configured speaker as the playback device before taking its media handle,
            // so ringback goes to that speaker.
            device.setPlaybackDev(AppInfo.Instance.Speaker.DeviceIndex);
            ringbackPlayerMedia = device.getPlaybackDevMedia();

            // Resolved against the directory of the entry assembly, so the WAV must sit in an
            // Assets folder beside the executable.
            string path = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Assets/ringback.wav");

            ringbackPlayer.createPlayer(path);

            // This line is what actually unmutes, since a previous call may have left the shared
            // capture level at 0. The MicrophoneMuted assignment below finds the field already
            // false and does nothing.
            device.getCaptureDevMedia().adjustTxLevel(1);
            MicrophoneMuted = false;
        }

        private bool hold;
        /// <summary>
        /// True if the call is on hold.
        /// </summary>
        public bool Hold
        {
            get
            {
                return hold;
            }
            set
            {
                if (hold != value)
                {
                    NotifyPropertyChanging("Hold");
                    hold = value;
                    // Outside Started only the flag and events change, and no hold or re-INVITE is
                    // sent.
                    if (State == CallState.Started)
                    {
                        Calling.Instance.PJSIPRegister();
                        // The true argument asks pjsua2 to fill in the default call settings, so
                        // opt.flag can be set below.
                        CallOpParam prm = new CallOpParam(true);
                        if (hold)
                        {
                            setHold(prm);
                        }
                        else
                        {
                            // Unholding is done by a re-INVITE carrying the UNHOLD flag.
                            prm.opt.flag = (uint)pjsua_call_flag.PJSUA_CALL_UNHOLD;
                            reinvite(prm);
                        }
                    }
                    NotifyPropertyChanged("Hold");
                }
            }
        }

        /// <summary>
        /// Sets the volume of the call.
        /// </summary>
        /// <param name="volume">The volume.</param>
        public void SetVolume(double volume)
        {
            Calling.Instance.PJSIPRegister();
            // Walks all media of the call and adjusts only audio streams. The same level goes to
            // both receive and transmit, so it scales what is heard and what is sent. A value of
            // 1.0 leaves the level unchanged and 0 silences it.
            CallInfo info = getInfo();
            foreach (var media in info.media)
            {
                if (media.type == pjmedia_type.PJMEDIA_TYPE_AUDIO)
                {
                    AudioMedia mediaInfo = AudioMedia.typecastFromMedia(getMedia(media.index));
                    mediaInfo.adjustRxLevel((float)volume);
                    mediaInfo.adjustTxLevel((float)volume);
                }
            }
        }

        /// <summary>
        /// Hangs up the call.
        /// </summary>
        public void HangUp()
        {
            Calling.Instance.PJSIPRegister();
            // Ringback is stopped before hanging up, so an outgoing call cancelled while ringing
            // goes quiet even if the hangup then fails.
            ringbackPlayer.stopTransmit(ringbackPlayerMedia);
            CallOpParam prm = new CallOpParam();
            // A status code of 0 lets PJSIP choose a suitable code for the call's current state.
            prm.statusCode = (pjsip_status_code)0;
            prm.reason = "";
            // Any exception from hangup is swallowed, so hanging up an already ended call has no
            // effect on the caller.
            try
            {
                hangup(prm);
            }
            catch { }
        }
        
        /// <summary>
        /// Sends the specified DTMF digits.
        /// </summary>
        /// <param name="digits">The DTMF digits.</param>
        public void Dial(string digits)
        {
            Calling.Instance.PJSIPRegister();
            dialDtmf(digits);
        }        

        /// <summary>
        /// Called when the call state has been changed.
        /// </summary>
        /// <param name="prm">Callback value.</param>
        public override void onCallState(OnCallStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
            // The base handler runs first. State is then read back through getInfo rather than
            // from prm.
            base.onCallState(prm);
            CallInfo info = getInfo();
            // State changes before CallEnded or CallAnswered run, so those see None or Started
            // already set.
            State = states[info.state];
            // Ringback runs only for outgoing calls. It starts at CALLING and keeps playing
            // through EARLY and CONNECTING until CONFIRMED or DISCONNECTED.
            if (IsOutgoing)
            {
                if (info.state == pjsip_inv_state.PJSIP_INV_STATE_CALLING)
                {
                    ringbackPlayer.startTransmit(ringbackPlayerMedia);
                }
                else if (info.state == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED)
                {
                    ringbackPlayer.stopTransmit(ringbackPlayerMedia);
                }
                else if(info.state == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                {
                    ringbackPlayer.stopTransmit(ringbackPlayerMedia);
                }
            }

            if (info.state == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
            {
                // Timestamp is reset when the call is confirmed, so this measures talk time. For
                // example, confirmed at 5 s and disconnected at 65 s gives 60 s. A call that was
                // never answered measures from construction. ID must already hold the database id,
                // or the update targets id 0.
                Calls.Instance.UpdateDuration(ID, DateTime.UtcNow - Timestamp);
                Calling.Instance.CallEnded(this);
            }

            if (info.state == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED)
            {
                // Restarts the clock at answer time so the duration excludes ringing.
                Timestamp = DateTime.UtcNow;
                Calling.Instance.CallAnswered(this);
            }
        }

        /// <summary>
        /// Called when the call media state has been changed.
        /// </summary>
        /// <param name="prm">Callback value.</param>
        public override void onCallMediaState(OnCallMediaStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallMediaState(prm);
            CallInfo info = getInfo();
            foreach (var media in info.media)
            {
                if (media.type == pjmedia_type.PJMEDIA_TYPE_AUDIO)
                {
                    // Only audio that is active or held by the remote side is connected. Media on
                    // local hold or inactive is left unlinked.
                    if (media.status == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE || media.status == pjsua_call_media_status.PJSUA_CALL_MEDIA_REMOTE_HOLD)
                    {
                        AudioMedia mediaInfo = AudioMedia.typecastFromMedia(getMedia(media.index));
                        AudDevManager mgr = Calling.Instance.Endpoint.audDevManager();
                        // Devices are reselected from AppInfo on every media update, so a changed
                        // microphone or speaker takes effect at the next update.
                        mgr.setCaptureDev(AppInfo.Instance.Microphone.DeviceIndex);
                        mgr.setPlaybackDev(AppInfo.Instance.Speaker.DeviceIndex);
                        // Two bridge links are needed for two-way audio: call to speaker and
                        // microphone to call.
                        mediaInfo.startTransmit(mgr.getPlaybackDevMedia());
                        mgr.getCaptureDevMedia().startTransmit(mediaInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when a property value is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when a property value is changing.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Notifies the listeners about a property change.
        /// </summary>
        /// <param name="propertyName">Property name to notify.</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            // Skipped when there are no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Notifies the listeners about a property change.
        /// </summary>
        /// <param name="propertyName">Property name to notify.</param>
        protected void NotifyPropertyChanging(string propertyName)
        {
            if (PropertyChanging != null)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Like every override below, this only calls PJSIPRegister and then defers to the base
        /// implementation unchanged.
        /// </summary>
        public override void onCallMediaEvent(OnCallMediaEventParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallMediaEvent(prm);
        }

        public override void onCallMediaTransportState(OnCallMediaTransportStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallMediaTransportState(prm);
        }

        public override pjsip_redirect_op onCallRedirected(OnCallRedirectedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            return base.onCallRedirected(prm);
        }

        public override void onCallReplaced(OnCallReplacedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallReplaced(prm);
        }

        public override void onCallReplaceRequest(OnCallReplaceRequestParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallReplaceRequest(prm);
        }

        public override void onCallRxOffer(OnCallRxOfferParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallRxOffer(prm);
        }

        public override void onCallSdpCreated(OnCallSdpCreatedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallSdpCreated(prm);
        }

        public override void onCallTransferRequest(OnCallTransferRequestParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallTransferRequest(prm);
        }

        public override void onCallTransferStatus(OnCallTransferStatusParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallTransferStatus(prm);
        }

        public override void onCallTsxState(OnCallTsxStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCallTsxState(prm);
        }

        public override void onCreateMediaTransport(OnCreateMediaTransportParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onCreateMediaTransport(prm);
        }

        public override void onDtmfDigit(OnDtmfDigitParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onDtmfDigit(prm);
        }

        public override void onInstantMessage(OnInstantMessageParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onInstantMessage(prm);
        }

        public override void onInstantMessageStatus(OnInstantMessageStatusParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onInstantMessageStatus(prm);
        }

        public override void onStreamCreated(OnStreamCreatedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onStreamCreated(prm);
        }

        public override void onStreamDestroyed(OnStreamDestroyedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onStreamDestroyed(prm);
        }

        public override void onTypingIndication(OnTypingIndicationParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onTypingIndication(prm);
        }

        public override void Dispose()
        {
            // Registers before the base Dispose releases the underlying PJSIP call.
            Calling.Instance.PJSIPRegister();
            base.Dispose();
        }
    }
}
