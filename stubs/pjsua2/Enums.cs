// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the enums RalriRix uses. Not the real library.

/// <summary>
/// The state of a SIP invite session, in the order a call goes through them.
/// </summary>
public enum pjsip_inv_state
{
    PJSIP_INV_STATE_NULL,
    PJSIP_INV_STATE_CALLING,
    PJSIP_INV_STATE_INCOMING,
    PJSIP_INV_STATE_EARLY,
    PJSIP_INV_STATE_CONNECTING,
    PJSIP_INV_STATE_CONFIRMED,
    PJSIP_INV_STATE_DISCONNECTED
}

/// <summary>
/// SIP response codes; each value is the code itself.
/// </summary>
public enum pjsip_status_code
{
    PJSIP_SC_OK = 200,
    PJSIP_SC_DECLINE = 603
}

/// <summary>
/// Transport kinds for Endpoint.transportCreate.
/// </summary>
public enum pjsip_transport_type_e
{
    PJSIP_TRANSPORT_UDP
}

/// <summary>
/// Media kinds of a call's media entries.
/// </summary>
public enum pjmedia_type
{
    PJMEDIA_TYPE_AUDIO
}

/// <summary>
/// Media status of a call's media entries.
/// </summary>
public enum pjsua_call_media_status
{
    PJSUA_CALL_MEDIA_ACTIVE,
    PJSUA_CALL_MEDIA_REMOTE_HOLD
}

/// <summary>
/// Bit flags for CallSetting.flag.
/// </summary>
public enum pjsua_call_flag
{
    PJSUA_CALL_UNHOLD = 1
}

/// <summary>
/// What to do with a redirect (3xx) response.
/// </summary>
public enum pjsip_redirect_op
{
    /// <summary>Stop following the redirect.</summary>
    PJSIP_REDIRECT_STOP
}
