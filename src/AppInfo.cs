/*
 * Holds the application's single shared settings and session object: profile values, sound,
 * language, colour and device choices, and the endpoints of the selected environment. Most setters
 * raise change notifications and then call Save, which writes a dictionary of values to
 * "appinfo.cfg" in isolated storage under a lock; Load reads the same keys back into the fields.
 * Load keeps saved device choices as pending strings, and RefreshHardwareDevices later matches
 * them against the devices the calling endpoint enumerates. Setting SessionID or calling
 * updateAccountReady releases tasks waiting in the WaitFor...Async methods through counted
 * semaphores. Callers reach the object through Instance, which builds it on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.IO;
using System.Windows;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Threading;
using RalriRix.API;
using RalriRix.Models;
using System.Threading.Tasks;
using RalriRix.Calling;
using System.Data.SqlServerCe;
using WPFMediaKit.DirectShow.Controls;
using Infralution.Localization.Wpf;
using System.Globalization;
using DirectShowLib;

namespace RalriRix
{
    /// <summary>
    /// Property-change view model used as a process-wide singleton; the constructor is private, so
    /// Instance is the way to obtain it.
    /// </summary>
    class AppInfo : RalriRix.ViewModels.ViewModelBase
    {
        /// <summary>
        /// Installation identifier; Load replaces it with a fresh Guid.NewGuid() when the stored
        /// value is absent or the whole file cannot be read.
        /// </summary>
        private Guid guid;
        private int latestAnnouncementID;
        private string username;
        private string email;
        private string phoneNumber;
        private string firstName;
        private string lastName;
        private long credits;
        /// <summary>
        /// Contact describing the local user; the PhoneNumber, FirstName and LastName setters keep
        /// its value and display name in step with those properties.
        /// </summary>
        private Contact selfContact = new Contact() { Name = "Me", ContactType = ContactType.CONTACT_TYPE_PHONE};
        private VoicemailType voicemail;
        private string language = "en";
        private bool minimizeToTray = true;
        private bool showNotifications = true;
        /// <summary>
        /// Defaults point at entry 1 of each sound list; Save stores the position of the chosen
        /// entry in its list rather than the entry itself, and Load turns that position back into
        /// an entry.
        /// </summary>
        private Resources.Sounds.SoundEntry ringtone = Resources.Sounds.Ringtones[1];
        private Resources.Sounds.SoundEntry notificationSound = Resources.Sounds.NotificationSounds[1];

        /// <summary>
        /// Bit flags, so both sounds can be enabled at once; the combined value is exposed and
        /// persisted as a plain int through SoundsToPlay.
        /// </summary>
        [Flags]
        private enum ToPlay
        {
            Notifications = 0x01,
            Ringtones = 0x02,
        }

        /// <summary>
        /// Both flags set by default, giving the integer value 3.
        /// </summary>
        private ToPlay soundsToPlay = ToPlay.Notifications | ToPlay.Ringtones;
        private SolidColorBrush outgoingMessageBackgroundBrush;
        private SolidColorBrush outgoingMessageForegroundBrush;
        private string signature = "";

        /// <summary>
        /// Writing this property persists the whole configuration straight away, not just the GUID.
        /// </summary>
        public Guid GUID
        {
            get
            {
                return guid;
            }
            set
            {
                NotifyPropertyChanging("GUID");
                guid = value;
                NotifyPropertyChanged("GUID");
                Save();
            }
        }

        public int LatestAnnouncementID
        {
            get
            {
                return latestAnnouncementID;
            }
            set
            {
                NotifyPropertyChanging("LatestAnnouncementID");
                latestAnnouncementID = value;
                NotifyPropertyChanged("LatestAnnouncementID");
                Save();
            }
        }

        /// <summary>
        /// Unlike most setters here this one does not call Save, so the new value reaches disk only
        /// when some other property or Load triggers a save.
        /// </summary>
        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                NotifyPropertyChanging("Username");
                username = value;
                NotifyPropertyChanged("Username");
            }
        }

        public string Email
        {
            get
            {
                return email;
            }
            set
            {
                NotifyPropertyChanging("Email");
                email = value;
                NotifyPropertyChanged("Email");
                Save();
            }
        }

        public string PhoneNumber
        {
            get
            {
                return phoneNumber;
            }
            // Copies the number into SelfContact, turning null into an empty string so the contact
            // value is never null.
            set
            {
                NotifyPropertyChanging("PhoneNumber");
                phoneNumber = value;
                NotifyPropertyChanged("PhoneNumber");

                Instance.SelfContact.ContactValue = value == null ? "" : value;
            }
        }

        public string FirstName
        {
            get
            {
                return firstName;
            }
            set
            {
                NotifyPropertyChanging("FirstName");
                firstName = value;
                NotifyPropertyChanged("FirstName");

                // Rebuilt from both parts on each change; string concatenation treats a null part
                // as empty, so with only FirstName set the name becomes the first name followed by
                // a single space.
                Instance.SelfContact.Name = FirstName + " " + LastName;
                Save();
            }
        }

        public string LastName
        {
            get
            {
                return lastName;
            }
            set
            {
                NotifyPropertyChanging("LastName");
                lastName = value;
                NotifyPropertyChanged("LastName");

                Instance.SelfContact.Name = FirstName + " " + LastName;
                Save();
            }
        }

        /// <summary>
        /// Credits and Voicemail are only held in memory; neither setter saves, and neither value
        /// is among the keys Save writes.
        /// </summary>
        public long Credits
        {
            get
            {
                return credits;
            }
            set
            {
                NotifyPropertyChanging("Credits");
                credits = value;
                NotifyPropertyChanged("Credits");
            }
        }

        public Contact SelfContact
        {
            get { return selfContact; }
        }

        public VoicemailType Voicemail
        {
            get { return voicemail; }
            set
            {
                NotifyPropertyChanging("Voicemail");
                voicemail = value;
                NotifyPropertyChanged("Voicemail");
            }
        }

        public string Language
        {
            get { return language; }
            // The UI culture is switched before saving; an unknown culture name makes
            // GetCultureInfo throw after the field is already assigned and notified, and Save is
            // then skipped.
            set
            {
                NotifyPropertyChanging("Language");
                language = value;
                NotifyPropertyChanged("Language");

                CultureManager.UICulture = CultureInfo.GetCultureInfo(language);

                Save();
            }
        }

        public bool MinimizeToTray
        {
            get { return minimizeToTray; }
            set
            {
                NotifyPropertyChanging("MinimizeToTray");
                minimizeToTray = value;
                NotifyPropertyChanged("MinimizeToTray");
                Save();
            }
        }

        public bool ShowNotifications
        {
            get { return showNotifications; }
            set
            {
                NotifyPropertyChanging("ShowNotifications");
                showNotifications = value;
                NotifyPropertyChanged("ShowNotifications");
                Save();
            }
        }

        /// <summary>
        /// Integer view of the ToPlay flags: 1 enables notification sounds only, 2 ringtones only,
        /// 3 both, 0 none. Assigning the current value again does nothing, so it neither notifies
        /// nor saves.
        /// </summary>
        public int SoundsToPlay
        {
            get { return (int)soundsToPlay; }
            set
            {
                if ((int)soundsToPlay != value)
                {
                    NotifyPropertyChanging("SoundsToPlay");
                    soundsToPlay = (ToPlay)value;
                    NotifyPropertyChanged("SoundsToPlay");
                    Save();
                }
            }
        }

        /// <summary>
        /// Derived from the flags on each read; it raises no notification of its own when
        /// SoundsToPlay changes.
        /// </summary>
        public bool PlayRingtone
        {
            get { return soundsToPlay.HasFlag(ToPlay.Ringtones); }
        }

        public Resources.Sounds.SoundEntry Ringtone
        {
            get { return ringtone; }
            set
            {
                NotifyPropertyChanging("Ringtone");
                ringtone = value;
                NotifyPropertyChanged("Ringtone");
                Save();
            }
        }

        public bool PlayNotificationSound
        {
            get { return soundsToPlay.HasFlag(ToPlay.Notifications); }
        }

        public Resources.Sounds.SoundEntry NotificationSound
        {
            get { return notificationSound; }
            set
            {
                NotifyPropertyChanging("NotificationSound");
                notificationSound = value;
                NotifyPropertyChanged("NotificationSound");
                Save();
            }
        }

        /// <summary>
        /// Setting a different brush instance also replaces the same-named entry in the application
        /// resource dictionary, so elements that look it up as a dynamic resource repaint. The
        /// comparison is by reference, and the setter does not save; the colour is written by the
        /// next Save.
        /// </summary>
        public SolidColorBrush OutgoingMessageBackgroundBrush
        {
            get { return outgoingMessageBackgroundBrush; }
            set
            {
                if (outgoingMessageBackgroundBrush != value)
                {
                    NotifyPropertyChanging("OutgoingMessageBackgroundBrush");
                    outgoingMessageBackgroundBrush = value;
                    Application.Current.Resources["OutgoingMessageBackgroundBrush"] = value;

                    NotifyPropertyChanged("OutgoingMessageBackgroundBrush");
                }
            }
        }

        /// <summary>
        /// Mirrors the background brush: publishes to application resources on change and leaves
        /// saving to later Save calls.
        /// </summary>
        public SolidColorBrush OutgoingMessageForegroundBrush
        {
            get { return outgoingMessageForegroundBrush; }
            set
            {
                if (outgoingMessageForegroundBrush != value)
                {
                    NotifyPropertyChanging("OutgoingMessageForegroundBrush");
                    outgoingMessageForegroundBrush = value;
                    Application.Current.Resources["OutgoingMessageForegroundBrush"] = value;

                    NotifyPropertyChanged("OutgoingMessageForegroundBrush");
                }
            }
        }

        public string Signature
        {
            get { return signature ; }
            set
            {
                NotifyPropertyChanging("Signature");
                signature = value;
                NotifyPropertyChanged("Signature");

                Save();
            }
        }

        /// <summary>
        /// Re-enumerates audio devices through the calling endpoint and rebuilds the microphone and
        /// speaker lists. Existing HardwareDevice objects are reused when driver and name match, so
        /// a selected device keeps the same object identity across refreshes. Pending device
        /// strings read by Load are then applied once. It throws ArgumentException when the
        /// endpoint has not been created.
        /// </summary>
        public void RefreshHardwareDevices()
        {
            if (Calling.Calling.Instance.Endpoint == null)
            {
                throw new ArgumentException("Error: PJSIP not initialized");
            }
            // PJSIPRegister runs before the device manager is used, and refreshDevs makes enumDev
            // report devices added or removed since the last call.
            Calling.Calling.Instance.PJSIPRegister();

            var audioDevices = Calling.Calling.Instance.Endpoint.audDevManager();
            audioDevices.refreshDevs();
            
            // A device with both input and output channels appears in both lists, as separate
            // HardwareDevice objects.
            var devices = audioDevices.enumDev().ToList();

            var oldMicrophones = Microphones;
            var oldSpeakers = Speakers;
            Microphones = devices
                .Where(device => device.inputCount > 0)
                .Select(device => {
                    return oldMicrophones.FirstOrDefault(oldDevice => oldDevice.Name == device.name && oldDevice.Driver == device.driver)
                            ?? new HardwareDevice(device.driver, device.name);
                })
                .ToList();
            Speakers = devices
                .Where(device => device.outputCount > 0)
                .Select(device =>
                {
                    return oldSpeakers.FirstOrDefault(oldDevice => oldDevice.Name == device.name && oldDevice.Driver == device.driver)
                            ?? new HardwareDevice(device.driver, device.name);
                })
                .ToList();

            // Only on the first non-empty enumeration, when the old list was empty, is the first
            // device selected explicitly. Because the setter saves, that default is written to the
            // configuration.
            if (oldMicrophones.Count == 0 && Microphones.Count > 0)
            {
                Microphone = Microphones[0];
            }

            if (oldSpeakers.Count == 0 && Speakers.Count > 0)
            {
                Speaker = Speakers[0];
            }

            // The stored setting has the form driver + newline + name, as written by Save. The
            // loop keeps the last match, and the setting is cleared afterwards, so later refreshes
            // do not override a choice the user made in the meantime. When nothing matches, the
            // selection from the step above stays.
            if (microphoneSetting != null)
            {
                foreach (var device in Microphones)
                {
                    if (device.Driver + "\n" + device.Name == microphoneSetting)
                    {
                        Microphone = device;
                    }
                }
                microphoneSetting = null;
            }

            if (speakerSetting != null)
            {
                foreach (var device in Speakers)
                {
                    if (device.Driver + "\n" + device.Name == speakerSetting)
                    {
                        Speaker = device;
                    }
                }
                speakerSetting = null;
            }
            
            // Webcams are matched by display name only, against DirectShow video input devices
            // rather than the calling endpoint.
            if (webCamSetting != null)
            {
                foreach (DsDevice device in MultimediaUtil.VideoInputDevices)
                    { if(device.Name == webCamSetting) WebCam = device; }
                webCamSetting = null;
            }
        }

        /// <summary>
        /// Audio device identified by driver and name strings; these two values are what the
        /// refresh logic compares and what Save persists.
        /// </summary>
        public class HardwareDevice : ViewModels.ViewModelBase
        {
            private string driver;
            private string name;

            public string Driver
            {
                get { return driver; }
                set
                {
                    NotifyPropertyChanging("Driver");
                    driver = value;
                    NotifyPropertyChanged("Driver");
                }
            }

            public string Name
            {
                get { return name; }
                set
                {
                    NotifyPropertyChanging("Name");
                    name = value;
                    NotifyPropertyChanged("Name");
                }
            }

            /// <summary>
            /// Not cached: each read registers with the calling layer if needed and asks the device
            /// manager for the current index, so indexes that change after a refresh are picked up.
            /// </summary>
            public int DeviceIndex
            {
                get
                {
                    Calling.Calling.Instance.PJSIPRegister();
                    var audioDevices = Calling.Calling.Instance.Endpoint.audDevManager();
                    return audioDevices.lookupDev(Driver, Name);
                }
            }

            public HardwareDevice(string driver, string name)
            {
                Driver = driver;
                Name = name;
            }
        }

        /// <summary>
        /// Both lists start empty, which is what lets the first RefreshHardwareDevices detect that
        /// no devices were known before.
        /// </summary>
        private List<HardwareDevice> microphones = new List<HardwareDevice>();
        private List<HardwareDevice> speakers = new List<HardwareDevice>();

        public List<HardwareDevice> Microphones
        {
            get { return microphones; }
            set
            {
                NotifyPropertyChanging("Microphones");
                microphones = value;
                NotifyPropertyChanged("Microphones");
            }
        }

        private DsDevice webCam;

        /// <summary>
        /// Falls back to the first video input device when none has been chosen, or null when none
        /// exists. Save reads the field rather than this getter, so that fallback is not persisted.
        /// </summary>
        public DsDevice WebCam
        {
            get { return webCam ?? (MultimediaUtil.VideoInputDevices.Length > 0 ? MultimediaUtil.VideoInputDevices[0] : null); }
            set
            {
                NotifyPropertyChanging("WebCam");
                webCam = value;
                NotifyPropertyChanged("WebCam");
                Save();
            }
        }

        public List<HardwareDevice> Speakers
        {
            get { return speakers; }
            set
            {
                NotifyPropertyChanging("Speakers");
                speakers = value;
                NotifyPropertyChanged("Speakers");
            }
        }


        /// <summary>
        /// Null until a device is chosen or restored; the getters below then substitute the first
        /// listed device.
        /// </summary>
        private HardwareDevice microphone;
        private HardwareDevice speaker;
        
        public HardwareDevice Microphone
        {
            // Falls back to the first listed microphone without storing it; as with WebCam, only
            // an explicit assignment is saved.
            get { return microphone ?? (Microphones.Count > 0 ? Microphones[0] : null); }
            set
            {
                NotifyPropertyChanging("Microphone");
                microphone = value;
                NotifyPropertyChanged("Microphone");
                Save();
            }
        }

        public HardwareDevice Speaker
        {
            get { return speaker ?? (Speakers.Count > 0 ? Speakers[0] : null); }
            set
            {
                NotifyPropertyChanging("Speaker");
                speaker = value;
                NotifyPropertyChanged("Speaker");
                Save();
            }
        }

        /// <summary>
        /// Device strings read by Load and held until RefreshHardwareDevices can match them against
        /// real devices; each is set back to null once it has been applied.
        /// </summary>
        private string microphoneSetting, speakerSetting, webCamSetting;

        /// <summary>
        /// Each semaphore starts with no permits and allows at most 10, so a waiter blocks until a
        /// matching state change releases it.
        /// </summary>
        private SemaphoreSlim accountReadySemaphore = new SemaphoreSlim(0,10);
        private SemaphoreSlim accountUnreadySemaphore = new SemaphoreSlim(0,10);
        private SemaphoreSlim loginSemaphore = new SemaphoreSlim(0,10);
        private SemaphoreSlim logoutSemaphore = new SemaphoreSlim(0,10);

        /// <summary>
        /// Static field behind an instance property; with the singleton it has a single value for
        /// the process.
        /// </summary>
        private static bool isAccountReady = false;
        public bool IsAccountReady
        {
            get
            {
                return isAccountReady;
            }
        }

        /// <summary>
        /// Recomputes readiness: the account is ready only when both SessionID and PhoneNumber are
        /// non-null. On a transition it releases exactly as many permits as waiters were counted
        /// for that direction and resets the count, so later waiters cannot consume leftover
        /// permits.
        /// </summary>
        public void updateAccountReady()
        {
            NotifyPropertyChanging("IsAccountReady");

            isAccountReady = Instance.SessionID != null && Instance.PhoneNumber != null;
            
            NotifyPropertyChanged("IsAccountReady");

            if (isAccountReady)
            {
                if (readyCount > 0)
                {
                    accountReadySemaphore.Release(readyCount);
                    readyCount = 0;
                }
            }
            else
            {
                if (unreadyCount > 0)
                {
                    accountUnreadySemaphore.Release(unreadyCount);
                    unreadyCount = 0;
                }
            }
        }

        private string sessionID;
        /// <summary>
        /// The setter neither notifies nor saves. It updates readiness first and then wakes login
        /// waiters when a session is present, or logout waiters when it is cleared.
        /// </summary>
        public string SessionID
        {
            get
            {
                return sessionID;
            }
            set
            {
                sessionID = value;
                updateAccountReady();
                if (sessionID != null)
                {
                    if (loginCount > 0)
                    {
                        loginSemaphore.Release(loginCount);
                        loginCount = 0;
                    }
                }
                else
                {
                    if (logoutCount > 0)
                    {
                        logoutSemaphore.Release(logoutCount);
                        logoutCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Number of tasks currently parked on each semaphore; the release code uses these counts
        /// so that each waiter receives one permit.
        /// </summary>
        int readyCount, unreadyCount, loginCount, logoutCount;

        /// <summary>
        /// Returns at once when the account is already ready; otherwise it registers itself in
        /// readyCount and waits until updateAccountReady sees the account become ready.
        /// </summary>
        public async Task WaitForReadyAsync()
        {
            if (Instance.IsAccountReady)
            {
                return;
            }
            readyCount++;
            await accountReadySemaphore.WaitAsync();
        }

        /// <summary>
        /// Counterpart of WaitForReadyAsync, completing once readiness is lost, for example after
        /// SessionID is cleared.
        /// </summary>
        public async Task WaitForUnreadyAsync()
        {
            if (!Instance.IsAccountReady)
            {
                return;
            }
            unreadyCount++;
            await accountUnreadySemaphore.WaitAsync();
        }

        /// <summary>
        /// Completes when a session exists; otherwise it waits for the SessionID setter to receive
        /// a non-null value.
        /// </summary>
        public async Task WaitForLoginAsync()
        {
            if (Instance.SessionID != null)
            {
                return;
            }
            loginCount++;
            await loginSemaphore.WaitAsync();
        }

        /// <summary>
        /// Completes when no session exists; otherwise it waits for SessionID to be set to null,
        /// which also happens when the API reports an unauthorized request.
        /// </summary>
        public async Task WaitForLogoutAsync()
        {
            if (Instance.SessionID == null)
            {
                return;
            }
            logoutCount++;
            await logoutSemaphore.WaitAsync();
        }

        public int UpdateInterval = 20000;
        public int CallLoadLimit = 10;
        public int MessageLoadLimit = 20;

        /// <summary>
        /// SIP account values stay null until assigned; this object does not fill them in.
        /// </summary>
        public string SIPHost = null;
        public string SIPProxy = null;
        public string SIPUsername = null;
        public string SIPPassword = null;
        public string SIPAccountURL = null;

        private string baseURL;
        public string BaseURL { get
            {
                return baseURL;
            }
        }

        public string PusherClientID = "YOUR_PUSHER_CLIENT_ID";

        public string FacebookAppID = "YOUR_FACEBOOK_APP_ID";
        public string FacebookUserID = null;
        public string FacebookAccessToken = null;

        public string LiveConnectAppID = "YOUR_LIVE_CONNECT_APP_ID";

        public string ClientType = "TN_WIN_DESKTOP";
        public string ClientSecret = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Candidate endpoints; only the pair chosen by the Environment setter is exposed through
        /// BaseURL and Host.
        /// </summary>
        public string testURL = "http://dev.messaging-service.example/api2.0/";
        public string stageURL = "http://staging.messaging-service.example/api2.0/";
        public string prodURL = "http://api.messaging-service.example/api2.0/";

        public string testHost = "dev.messaging-service.example";
        public string stageHost = "staging.messaging-service.example";
        public string prodHost = "messaging-service.example";

        private string host;
        public string Host { get
            {
                return host;
            }
        }

        /// <summary>
        /// Accepts only "test", "stage" and "prod", setting the environment name, base URL and host
        /// together. Any other value throws ArgumentException before any field changes, so the
        /// previous environment stays in effect.
        /// </summary>
        private string environment;
        public string Environment 
        {
            get
            {
                return environment;
            }
            set {
                switch (value)
                {
                    case "test":
                        environment = value;
                        baseURL = testURL;
                        host = testHost;
                        break;
                    case "stage":
                        environment = value;
                        baseURL = stageURL;
                        host = stageHost;
                        break;
                    case "prod":
                        environment = value;
                        baseURL = prodURL;
                        host = prodHost;
                        break;
                    default:
                        throw new ArgumentException("Bad thing happen!");
                }
            }
        }

        /*
         * Methods and constructors
         * */
        private object configurationLock = new object();

        /// <summary>
        /// The unauthorized handler clears SessionID, which marks the account unready and releases
        /// any logout waiters. The environment defaults to production, so BaseURL and Host are set
        /// from construction onward.
        /// </summary>
        private AppInfo()
        {
            APIBase.OnUnauthorized += new APIBase.Unauthorized(() => {
                SessionID = null;
            });
            Environment = "prod";
        }

        /// <summary>
        /// Per-user roaming application data folder with a fixed subfolder name; it is computed on
        /// each read.
        /// </summary>
        public string AppDataFolder {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RalriRix");
            }
        }
        /// <summary>
        /// Creates the folder on each access, so the database file path is valid before a
        /// connection opens. The path is wrapped in single quotes inside the Data Source value.
        /// </summary>
        public string DatabaseConnectionString
        {
            get
            {
                Directory.CreateDirectory(AppDataFolder);
                var dbPath = Path.Combine(AppDataFolder, "RalriRix.sdf");
                return "Data Source='" + dbPath + "'";
            }
        }

        /// <summary>
        /// Removes the saved configuration and the local database; any failure in either step is
        /// caught and ignored, and in-memory values are left unchanged.
        /// </summary>
        public void Clear()
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (store.FileExists("appinfo.cfg"))
                        store.DeleteFile("appinfo.cfg");
                }
                Models.Utilities.DeleteDatabase();
            }
            catch (Exception e) { };
        }

        /// <summary>
        /// Reads the configuration under the same lock as Save. A missing required key, a wrong
        /// type or an unreadable file lands in the outer catch, which resets the session, username,
        /// GUID and announcement id; fields assigned before the failure keep their loaded values.
        /// Optional keys have their own try blocks, so their absence leaves the defaults.
        /// </summary>
        public void Load()
        {
            lock(configurationLock)
            {
                var formatter = new DataContractSerializer(typeof(Dictionary<string, object>));
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    try
                    {
                        // With OpenOrCreate a missing file is created empty; deserialising it then
                        // throws, which routes a first run to the reset path below.
                        using (IsolatedStorageFileStream stream = store.OpenFile("appinfo.cfg", FileMode.OpenOrCreate, FileAccess.Read))
                        {
                            var dict = (Dictionary<string, object>)formatter.ReadObject(stream);
                            // Fields are assigned directly rather than through setters, so loading
                            // does not trigger a Save for each value or release login waiters.
                            sessionID = (string)dict["SessionID"];
                            username = (string)dict["Username"];
                            latestAnnouncementID = (int)dict["LatestAnnouncementID"];
                            language = (string)dict["Language"];
                            CultureManager.UICulture = CultureInfo.GetCultureInfo(language);
                            minimizeToTray = (bool)dict["MinimizeToTray"];
                            // Saved sound positions are indexes into the current lists; a stored
                            // index outside a list's range throws and falls into the outer reset.
                            ringtone = Resources.Sounds.Ringtones[(int)dict["Ringtone"]];
                            notificationSound = Resources.Sounds.NotificationSounds[(int)dict["NotificationSound"]];
                            showNotifications = (bool)dict["ShowNotifications"];
                            try {
                                guid = (Guid)dict["GUID"];
                            }catch(Exception e) {
                                guid = Guid.NewGuid();
                            };
                            try
                            {
                                // Uses the property setter, so a restored colour is also pushed
                                // into application resources. The colour string is parsed by
                                // ColorConverter in the format written by Color.ToString in Save.
                                OutgoingMessageBackgroundBrush =
                                    new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)dict["OutgoingMessageBackgroundColor"]));
                            }
                            catch (Exception e) { };
                            try
                            {
                                OutgoingMessageForegroundBrush =
                                    new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)dict["OutgoingMessageForegroundColor"]));
                            }
                            catch (Exception e) { };
                            try
                            {
                                // Device choices are only staged here; RefreshHardwareDevices
                                // resolves them once devices can be enumerated.
                                microphoneSetting = (string)dict["Microphone"];
                            }
                            catch(Exception e) {};
                            try
                            {
                                speakerSetting = (string)dict["Speaker"];
                            }
                            catch (Exception e) { };
                            try
                            {
                                webCamSetting = (string)dict["WebCam"];
                            }
                            catch (Exception e) { };
                            try
                            {
                                soundsToPlay = (ToPlay)(int)dict["SoundsToPlay"];
                            }
                            catch (Exception e) { };
                        }
                    }
                    catch (Exception e)
                    {
                        // These setters run inside the lock that Load already holds;
                        // LatestAnnouncementID calls Save, which takes the same lock again on this
                        // thread, and that works because Monitor locks are re-entrant.
                        SessionID = null;
                        Username = null;
                        guid = Guid.NewGuid();
                        LatestAnnouncementID = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every persisted value to "appinfo.cfg", replacing the previous file. Values come
        /// from fields, so getter fallbacks such as the first device are not saved. Devices and
        /// colours are added only when set, and a failed write is silently ignored.
        /// </summary>
        public void Save()
        {
            lock (configurationLock)
            {
                // Sounds are stored as list positions and the flags as an int, matching the casts
                // Load applies when reading them back.
                var dict = new Dictionary<string, object>() {
                    {"SessionID", SessionID},
                    {"Username", username},
                    {"LatestAnnouncementID", latestAnnouncementID},
                    {"Language", language},
                    {"MinimizeToTray", minimizeToTray},
                    {"Ringtone", Resources.Sounds.Ringtones.IndexOf(ringtone)},
                    {"NotificationSound", Resources.Sounds.NotificationSounds.IndexOf(notificationSound)},
                    {"ShowNotifications", showNotifications},
                    {"GUID", guid},
                    {"SoundsToPlay", (int)soundsToPlay},
                };

                if (microphone != null)
                {
                    // Driver and name joined by a newline, for example driver "D" and name "N"
                    // become "D\nN"; RefreshHardwareDevices rebuilds the same string when
                    // matching.
                    dict["Microphone"] = microphone.Driver + "\n" + microphone.Name;
                }

                if (speaker != null)
                {
                    dict["Speaker"] = speaker.Driver + "\n" + speaker.Name;
                }

                if (webCam != null)
                    { dict["WebCam"] = webCam.Name; }

                // Only the background brush is checked; the foreground colour is written in the
                // same step.
                if(OutgoingMessageBackgroundBrush != null)
                {
                    dict["OutgoingMessageBackgroundColor"] = OutgoingMessageBackgroundBrush.Color.ToString();
                    dict["OutgoingMessageForegroundColor"] = OutgoingMessageForegroundBrush.Color.ToString();
                }

                var formatter = new DataContractSerializer(typeof(Dictionary<string, object>));
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    try
                    {
                        // FileMode.Create truncates an existing file, so keys left out of this
                        // dictionary disappear from the saved configuration.
                        using (IsolatedStorageFileStream stream = store.OpenFile("appinfo.cfg", FileMode.Create, FileAccess.Write))
                        {
                            formatter.WriteObject(stream, dict);
                        }
                    }
                    catch (Exception e) { }
                }
            }
        }

        /// <summary>
        /// Lazily created on first access; the constructor's environment setup and handler
        /// subscription run at that point.
        /// </summary>
        private static AppInfo instance = null;
        public static AppInfo Instance
        {
            get
            {
                if (instance == null)
                    instance = new AppInfo();
                return instance;
            }
        }
    }
}
