/*
 * Runs the application's single SIP stack on the pjsua2 library. Initialize creates the endpoint,
 * a UDP transport and a registered account from the AppInfo settings, and Uninitialize releases
 * the account and then destroys the endpoint. MakeCall places outgoing calls on that account and
 * records them, while RaiseCallReceived resolves incoming calls to contacts before telling
 * listeners. Endpoint and Account are shared state on the one Instance, so Initialize must finish
 * before MakeCall. PJSIPRegister is called before the library is touched from a thread it may not
 * know.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using RalriRix.API;
using RalriRix.Models;

namespace RalriRix.Calling
{
    public class Calling
    {
        /// <summary>
        /// Eagerly built singleton; other code reaches the SIP state through Instance.
        /// </summary>
        static Calling instance = new Calling();

        public static Calling Instance { get { return instance; } }

        Endpoint endpoint;
        Account account;

        public Endpoint Endpoint { get { return endpoint; } set { endpoint = value; } }
        public Account Account { get { return account; } set { account = value; } }

        int startingCount = 0;
        public int StartingCount { get { return startingCount; } set { startingCount = value; } }

        #region Initialization

        public async Task Initialize()
        {
            await AppInfo.Instance.WaitForReadyAsync();

            // Initialization runs once per sign-in; a call that finds an endpoint once the account
            // is ready (another call waited beside it) returns without touching the library.
            if (Endpoint != null)
                return;

            // Only SIPHost is checked here; the other SIP settings are passed on as they are.
            if (AppInfo.Instance.SIPHost == null)
                throw new ArgumentException("Error: SIP information not set");

            Endpoint = new Endpoint();

            // pjsua2 needs libCreate before libInit, and libInit before any transport or account
            // is created.
            Endpoint.libCreate();

            EpConfig ep_cfg = new EpConfig();

            ep_cfg.logConfig.level = 2;

            Endpoint.libInit(ep_cfg);

            int transport_id;

            try
            {
                TransportConfig transportCfg = new TransportConfig();
                transportCfg.port = 0; // autoselect port
                // The returned id is kept so the account can be bound to this transport below.
                transport_id = Endpoint.transportCreate(pjsip_transport_type_e.PJSIP_TRANSPORT_UDP, transportCfg);

                // libStart sits inside the same try, so a failure to start the library is reported
                // with the same message as a transport failure.
                Endpoint.libStart();
            }
            catch (Exception)
            {
                // failed to start transport
                throw new ArgumentException("Error: port 5060 is in use!");
            }

            AccountConfig acc_cfg = new AccountConfig();
            acc_cfg.idUri = AppInfo.Instance.SIPAccountURL;
            // The registrar is the bare host with a sip: scheme, so host h gives sip:h.
            acc_cfg.regConfig.registrarUri = "sip:" + AppInfo.Instance.SIPHost;
            // Digest credentials use the SIP host as realm, with 0 as the data type and the
            // password as the data.
            AuthCredInfo cred = new AuthCredInfo("digest", AppInfo.Instance.SIPHost, AppInfo.Instance.SIPUsername, 0, AppInfo.Instance.SIPPassword);
            acc_cfg.sipConfig.authCreds.Add(cred);

            // A proxy is added only when the setting is neither null nor empty.
            if (AppInfo.Instance.SIPProxy != "" && AppInfo.Instance.SIPProxy != null)
                acc_cfg.sipConfig.proxies.Add(AppInfo.Instance.SIPProxy);

            Account = new Account();
            Account.create(acc_cfg);
            // Binds the account to the UDP transport created above.
            Account.setTransport(transport_id);

            // Runs only after the library has started and the account exists.
            AppInfo.Instance.RefreshHardwareDevices();
        }

        /// <summary>
        /// We need to deinitialize ourself before the program exits
        /// </summary>
        public void Uninitialize()
        {
            // Registers the caller's thread before library objects are released; it does nothing
            // if the endpoint is already gone.
            Instance.PJSIPRegister();
            // Dropping the account reference before the collections below lets it be reclaimed
            // while the endpoint still exists; libDestroy comes last.
            Account = null;

            // Make sure all objects are destroyed
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.WaitForFullGCComplete();
            GC.Collect();

            // Guarded so that a call when Initialize never ran, or a second call, leaves the
            // missing endpoint alone.
            if (Endpoint != null)
            {
                Endpoint.libDestroy();
                Endpoint = null;
            }
        }

        #endregion

        #region Calling

        public async Task<ActiveCall> MakeCall(Contact remote)
        {
            Instance.PJSIPRegister();
            // The network check only sets FreeCall; the call is placed whether it returns true or
            // false.
            bool freeCall = await RalriRix.API.Users.CheckNetwork(remote.ContactValue);

            var dest = SIPHelper.FormatSIPURL(remote.ContactValue);
            // We specify the caller as 'real' so it doesn't hangup if we disconnect internally
            var call = new ActiveCall(Account, remote, true);

            call.FreeCall = freeCall;

            CallOpParam opParam = new CallOpParam(true);

            call.makeCall(dest, opParam);
            // Add this call to the list
            var stored = new Models.MyCall(call);
            // The call is stored only after makeCall returns, so a throw from makeCall leaves no
            // record and raises no event.
            await Models.Calls.Instance.Add(stored);
            // The database gave the stored call its ID; the duration is saved under it on disconnect.
            call.ID = stored.ID;

            // Listeners hear of the call only after it has its database ID.
            CallMade(call);

            return call;
        }

        /// <summary>
        /// Sometimes callbacks occur on new threads, so make sure this particular thread is registered
        /// with pjsip
        /// </summary>
        public void PJSIPRegister()
        {
            if (Endpoint == null)
                return;

            // The managed thread id is the name handed to the library, and each thread is
            // registered at most once.
            if (!Endpoint.libIsThreadRegistered())
                Endpoint.libRegisterThread(Thread.CurrentThread.ManagedThreadId.ToString());
        }

        #endregion

        #region Callbacks

        public delegate void CallReceivedHandler(ActiveCall sender, EventArgs args);
        public event CallReceivedHandler OnCallReceived;

        public async Task RaiseCallReceived(ActiveCall call)
        {
            string remoteUri = call.getInfo().remoteUri;

            // Try to get contact info
            var match = Regex.Match(remoteUri, @"sip:([^@]+)");
            // For a remote URI like "Front Desk" <sip:5551234@host>, group 1 is 5551234; a URI
            // with no sip: user part is ignored and raises no event.
            if (match.Success)
            {
                string remoteValue = Utilities.NormalizeContactValue(match.Groups[1].Value);
                // A known contact is reused; otherwise a new one is built from the normalized
                // value.
                Contact contact = await Models.Contacts.Instance.Get(remoteValue);
                if (contact == null)
                    contact = new Contact(remoteValue);

                // Get name
                match = Regex.Match(remoteUri, "\"((?:[^\"\\\\]|\\\\.)+)\"");
                if (match.Success)
                {
                    string name = match.Groups[1].Value;
                    // A display name made only of a number is shown in the same format as contact
                    // values.
                    if (Utilities.IsNumber(name))
                        name = Utilities.FormatContactValueForDisplay(Utilities.NormalizeContactValue(name));
                    contact.Name = name;
                }

                call.Remote = contact;
                // The contact, new or updated, is saved before listeners are told of the call.
                await Models.Contacts.Instance.Add(call.Remote);

                OnCallReceived(call, new EventArgs());
            }
        }

        public delegate void CallMadeHandler(ActiveCall sender, EventArgs args);
        public event CallMadeHandler OnCallMade;

        public void CallMade(ActiveCall sender)
        {
            OnCallMade(sender, new EventArgs());
        }

        public delegate void CallEndedHandler(ActiveCall sender, EventArgs args);
        public event CallEndedHandler OnCallEnded;

        public void CallEnded(ActiveCall sender)
        {
            OnCallEnded(sender, new EventArgs());
        }

        public delegate void CallAnsweredHandler(ActiveCall sender, EventArgs args);
        public event CallAnsweredHandler OnCallAnswered;

        public void CallAnswered(ActiveCall sender)
        {
            OnCallAnswered(sender, new EventArgs());
        }

        #endregion
    }
}
