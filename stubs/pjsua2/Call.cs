// Stand-in for pjsua2 (PJSIP's SWIG C# binding): a SIP call. Not the real library: no SIP message
// is sent and no audio flows. The call keeps its invite state and remote URI, moves between states
// when asked, and raises its own onCallState after each change.

using System;

/// <summary>
/// A SIP call. Subclasses override the on* callbacks; the base versions do nothing.
/// </summary>
public class Call : IDisposable
{
    private readonly object sync = new object();
    private pjsip_inv_state state = pjsip_inv_state.PJSIP_INV_STATE_NULL;
    private string remoteUri = "";
    private AudioMedia audio;

    /// <param name="acc">The account the call belongs to.</param>
    /// <param name="call_id">The library's id of an existing call, or -1 for a new one.</param>
    public Call(Account acc, int call_id = -1)
    {
    }

    /// <summary>
    /// Starts an outgoing call to dst_uri: the call goes to CALLING.
    /// </summary>
    public void makeCall(string dst_uri, CallOpParam prm)
    {
        lock (sync)
        {
            remoteUri = dst_uri;
        }
        ChangeState(pjsip_inv_state.PJSIP_INV_STATE_CALLING);
    }

    /// <summary>
    /// Answers the call. A 1xx status code moves it to EARLY, a 2xx code to CONFIRMED.
    /// </summary>
    public void answer(CallOpParam prm)
    {
        int code = (int)prm.statusCode;
        ChangeState(code < 200 ? pjsip_inv_state.PJSIP_INV_STATE_EARLY : pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED);
    }

    /// <summary>
    /// Ends the call: it goes to DISCONNECTED.
    /// </summary>
    public void hangup(CallOpParam prm)
    {
        ChangeState(pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED);
    }

    /// <summary>
    /// Puts a confirmed call on hold.
    /// </summary>
    public void setHold(CallOpParam prm)
    {
    }

    /// <summary>
    /// Re-invites a confirmed call; the PJSUA_CALL_UNHOLD flag takes it off hold.
    /// </summary>
    public void reinvite(CallOpParam prm)
    {
    }

    /// <summary>
    /// Sends DTMF digits (0-9, *, #, A-D).
    /// </summary>
    public void dialDtmf(string digits)
    {
    }

    /// <summary>
    /// The call's state and remote URI; a confirmed call also lists its one audio stream.
    /// </summary>
    public CallInfo getInfo()
    {
        lock (sync)
        {
            CallInfo info = new CallInfo();
            info.state = state;
            info.remoteUri = remoteUri;
            if (audio != null)
            {
                CallMediaInfo media = new CallMediaInfo();
                media.index = 0;
                media.type = pjmedia_type.PJMEDIA_TYPE_AUDIO;
                media.status = pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE;
                info.media.Add(media);
            }
            return info;
        }
    }

    /// <summary>
    /// The media at med_idx, as listed by getInfo: the call's one audio stream.
    /// </summary>
    public Media getMedia(int med_idx)
    {
        lock (sync)
        {
            return audio;
        }
    }

    public virtual void Dispose()
    {
        lock (sync)
        {
            if (audio != null)
            {
                audio.Dispose();
                audio = null;
            }
        }
    }

    public virtual void onCallState(OnCallStateParam prm)
    {
    }

    public virtual void onCallMediaState(OnCallMediaStateParam prm)
    {
    }

    public virtual void onCallMediaEvent(OnCallMediaEventParam prm)
    {
    }

    public virtual void onCallMediaTransportState(OnCallMediaTransportStateParam prm)
    {
    }

    public virtual pjsip_redirect_op onCallRedirected(OnCallRedirectedParam prm)
    {
        return pjsip_redirect_op.PJSIP_REDIRECT_STOP;
    }

    public virtual void onCallReplaced(OnCallReplacedParam prm)
    {
    }

    public virtual void onCallReplaceRequest(OnCallReplaceRequestParam prm)
    {
    }

    public virtual void onCallRxOffer(OnCallRxOfferParam prm)
    {
    }

    public virtual void onCallSdpCreated(OnCallSdpCreatedParam prm)
    {
    }

    public virtual void onCallTransferRequest(OnCallTransferRequestParam prm)
    {
    }

    public virtual void onCallTransferStatus(OnCallTransferStatusParam prm)
    {
    }

    public virtual void onCallTsxState(OnCallTsxStateParam prm)
    {
    }

    public virtual void onCreateMediaTransport(OnCreateMediaTransportParam prm)
    {
    }

    public virtual void onDtmfDigit(OnDtmfDigitParam prm)
    {
    }

    public virtual void onInstantMessage(OnInstantMessageParam prm)
    {
    }

    public virtual void onInstantMessageStatus(OnInstantMessageStatusParam prm)
    {
    }

    public virtual void onStreamCreated(OnStreamCreatedParam prm)
    {
    }

    public virtual void onStreamDestroyed(OnStreamDestroyedParam prm)
    {
    }

    public virtual void onTypingIndication(OnTypingIndicationParam prm)
    {
    }

    /// <summary>
    /// Sets the new state, gives a confirmed call its audio stream and takes it away when the call
    /// ends, then raises onCallState outside the lock.
    /// </summary>
    private void ChangeState(pjsip_inv_state newState)
    {
        lock (sync)
        {
            state = newState;
            if (newState == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED && audio == null)
            {
                audio = new AudioMedia();
            }
            else if (newState == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED && audio != null)
            {
                audio.Dispose();
                audio = null;
            }
        }
        onCallState(new OnCallStateParam());
    }
}
