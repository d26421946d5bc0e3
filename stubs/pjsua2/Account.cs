// Stand-in for pjsua2 (PJSIP's SWIG C# binding): a SIP account. Not the real library: it never
// registers with a server, so its callbacks are not raised.

using System;

/// <summary>
/// A SIP account. Subclasses override the on* callbacks; the base versions do nothing.
/// </summary>
public class Account : IDisposable
{
    public void create(AccountConfig acc_cfg)
    {
    }

    public void setTransport(int tp_id)
    {
    }

    public virtual void Dispose()
    {
    }

    public virtual void onRegState(OnRegStateParam prm)
    {
    }

    public virtual void onRegStarted(OnRegStartedParam prm)
    {
    }

    public virtual void onIncomingCall(OnIncomingCallParam prm)
    {
    }

    public virtual void onIncomingSubscribe(OnIncomingSubscribeParam prm)
    {
    }

    public virtual void onInstantMessage(OnInstantMessageParam prm)
    {
    }

    public virtual void onInstantMessageStatus(OnInstantMessageStatusParam prm)
    {
    }

    public virtual void onTypingIndication(OnTypingIndicationParam prm)
    {
    }

    public virtual void onMwiInfo(OnMwiInfoParam prm)
    {
    }
}
