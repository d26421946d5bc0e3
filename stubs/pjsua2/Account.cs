// Stand-in for pjsua2 (PJSIP's SWIG C# binding): a SIP account. Not the real library: it stores
// its settings and transport and never registers with a server, so its callbacks are not raised.

using System;

/// <summary>
/// A SIP account. Subclasses override the on* callbacks; the base versions do nothing.
/// </summary>
public class Account : IDisposable
{
    private AccountConfig config;
    private int transportId = -1;

    public void create(AccountConfig acc_cfg)
    {
        config = acc_cfg ?? throw new ArgumentNullException(nameof(acc_cfg));
    }

    public void setTransport(int tp_id)
    {
        if (config == null)
        {
            throw new InvalidOperationException("The account has not been created.");
        }
        if (tp_id < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tp_id));
        }
        transportId = tp_id;
    }

    public virtual void Dispose()
    {
        config = null;
        transportId = -1;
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
