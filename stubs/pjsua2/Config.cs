// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the settings and info classes RalriRix uses.
// Not the real library; these are plain data holders.

using System.Collections.Generic;

/// <summary>
/// Settings for Endpoint.libInit.
/// </summary>
public class EpConfig
{
    public LogConfig logConfig { get; set; } = new LogConfig();
}

/// <summary>
/// Logging settings; level is the verbosity (0 logs nothing).
/// </summary>
public class LogConfig
{
    public uint level { get; set; }
}

/// <summary>
/// Settings for Endpoint.transportCreate; port 0 lets the system choose.
/// </summary>
public class TransportConfig
{
    public uint port { get; set; }
}

/// <summary>
/// Settings for Account.create.
/// </summary>
public class AccountConfig
{
    public string idUri { get; set; } = "";
    public AccountRegConfig regConfig { get; set; } = new AccountRegConfig();
    public AccountSipConfig sipConfig { get; set; } = new AccountSipConfig();
}

/// <summary>
/// Registration settings of an account.
/// </summary>
public class AccountRegConfig
{
    public string registrarUri { get; set; } = "";
}

/// <summary>
/// SIP settings of an account: credentials and outbound proxies.
/// </summary>
public class AccountSipConfig
{
    public List<AuthCredInfo> authCreds { get; set; } = new List<AuthCredInfo>();
    public List<string> proxies { get; set; } = new List<string>();
}

/// <summary>
/// One set of credentials. dataType 0 means data is the plain password.
/// </summary>
public class AuthCredInfo
{
    public AuthCredInfo(string scheme, string realm, string user_name, int data_type, string data)
    {
        this.scheme = scheme;
        this.realm = realm;
        this.username = user_name;
        this.dataType = data_type;
        this.data = data;
    }

    public string scheme { get; set; }
    public string realm { get; set; }
    public string username { get; set; }
    public int dataType { get; set; }
    public string data { get; set; }
}

/// <summary>
/// Parameters of a call operation (make, answer, hang up, hold, re-invite).
/// </summary>
public class CallOpParam
{
    /// <param name="useDefaultCallSetting">True to start opt from the default call settings. The
    /// one setting kept here (flag) is 0 in both cases.</param>
    public CallOpParam(bool useDefaultCallSetting = false)
    {
        opt = new CallSetting();
    }

    public pjsip_status_code statusCode { get; set; }
    public string reason { get; set; } = "";
    public CallSetting opt { get; set; }
}

/// <summary>
/// Call settings; flag holds pjsua_call_flag bits.
/// </summary>
public class CallSetting
{
    public uint flag { get; set; }
}

/// <summary>
/// A snapshot of a call, returned by Call.getInfo.
/// </summary>
public class CallInfo
{
    public pjsip_inv_state state { get; set; }
    public string remoteUri { get; set; } = "";
    public List<CallMediaInfo> media { get; set; } = new List<CallMediaInfo>();
}

/// <summary>
/// One media entry of a call; index is what Call.getMedia takes.
/// </summary>
public class CallMediaInfo
{
    public int index { get; set; }
    public pjmedia_type type { get; set; }
    public pjsua_call_media_status status { get; set; }
}

/// <summary>
/// One audio device as listed by AudDevManager.enumDev.
/// </summary>
public class AudioDevInfo
{
    public string name { get; set; } = "";
    public string driver { get; set; } = "";
    public int inputCount { get; set; }
    public int outputCount { get; set; }
}
