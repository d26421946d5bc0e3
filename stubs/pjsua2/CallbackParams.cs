// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the parameter classes of the callbacks that
// RalriRix overrides. Not the real library. Only OnIncomingCallParam carries a value RalriRix reads.

public class OnIncomingCallParam
{
    public int callId { get; set; } = -1;
}

public class OnRegStateParam { }

public class OnRegStartedParam { }

public class OnIncomingSubscribeParam { }

public class OnInstantMessageParam { }

public class OnInstantMessageStatusParam { }

public class OnTypingIndicationParam { }

public class OnMwiInfoParam { }

public class OnCallStateParam { }

public class OnCallMediaStateParam { }

public class OnCallMediaEventParam { }

public class OnCallMediaTransportStateParam { }

public class OnCallRedirectedParam { }

public class OnCallReplacedParam { }

public class OnCallReplaceRequestParam { }

public class OnCallRxOfferParam { }

public class OnCallSdpCreatedParam { }

public class OnCallTransferRequestParam { }

public class OnCallTransferStatusParam { }

public class OnCallTsxStateParam { }

public class OnCreateMediaTransportParam { }

public class OnDtmfDigitParam { }

public class OnStreamCreatedParam { }

public class OnStreamDestroyedParam { }

public class OnNatCheckStunServersCompleteParam { }

public class OnNatDetectionCompleteParam { }

public class OnSelectAccountParam { }

public class OnTimerParam { }

public class OnTransportStateParam { }
