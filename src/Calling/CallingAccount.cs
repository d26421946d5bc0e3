/*
 * Overrides the account callbacks and the audio player's Dispose so that each one first calls
 * PJSIPRegister on the shared Calling instance before its own work or the base handler. Incoming
 * calls are wrapped in an ActiveCall marked Incoming and passed to Calling through
 * RaiseCallReceived. The other overrides keep the base behaviour.
 */
namespace RalriRix.Calling
{
    public class Account : global::Account
    {
        /// <summary>
        /// Only calls PJSIPRegister; unlike the other handlers here, it does not call the base
        /// implementation.
        /// </summary>
        public override void onRegState(OnRegStateParam prm)
        {
            Calling.Instance.PJSIPRegister();
        }

        public override void onIncomingCall(OnIncomingCallParam iprm)
        {
            Calling.Instance.PJSIPRegister();
            ActiveCall call = new ActiveCall(this, null, false, iprm.callId);
            // State is set before the call is raised, so RaiseCallReceived receives a call already
            // marked Incoming.
            call.State = ActiveCall.CallState.Incoming;
            Calling.Instance.RaiseCallReceived(call);
        }

        public override void onIncomingSubscribe(OnIncomingSubscribeParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onIncomingSubscribe(prm);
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

        public override void onMwiInfo(OnMwiInfoParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onMwiInfo(prm);
        }

        public override void onRegStarted(OnRegStartedParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onRegStarted(prm);
        }

        public override void onTypingIndication(OnTypingIndicationParam prm)
        {
            Calling.Instance.PJSIPRegister();
            base.onTypingIndication(prm);
        }

        public override void Dispose()
        {
            // PJSIPRegister runs before base.Dispose, while the account is not yet disposed.
            Calling.Instance.PJSIPRegister();
            base.Dispose();
        }
    }

    /// <summary>
    /// Audio player whose Dispose calls PJSIPRegister before the base disposal, as Account.Dispose
    /// does.
    /// </summary>
    public class MyAudioMediaPlayer : AudioMediaPlayer
    {
        public override void Dispose()
        {
            Calling.Instance.PJSIPRegister();
            base.Dispose();
        }
    }
}
