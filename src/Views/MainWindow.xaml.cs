/*
 * Runs the application's main window, kept as a singleton reachable through Instance, with a tray
 * icon beside it. On load it applies saved message brushes, initializes messaging, starts the tray
 * blink timer and the voicemail player hooks, then either opens the sign-in window or loads
 * contacts, groups and messages and starts background updates, retrying network calls through
 * Attempt. Calling events switch the right pane or open conversations, and the selected tab
 * decides which pages the middle and right frames show. UserClosedWindow steers Closing: a user
 * close may hide to the tray, while a close from code hides the window or shuts the application
 * down. Every voicemail method shares one media element, tracked through currentVoicemail.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Reflection;
using System.Drawing;
using System.IO;
using System.Timers;
using System.Threading.Tasks;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned as the tray icon's left-click command in MainWindow_Loaded.
        /// </summary>
        public static readonly RoutedUICommand OpenWindowCommand = new RoutedUICommand("Open Window", "OpenWindow", typeof(MainWindow));

        /// <summary>
        /// Show brings back a window hidden by Hide, and Activate brings it to the foreground, so
        /// this works whether the window was hidden or only behind others.
        /// </summary>
        private void CommandBinding_OpenWindow(object sender, ExecutedRoutedEventArgs e)
        {
            Show();
            Activate();
        }

        /// <summary>
        /// Set by the constructor, so it holds the most recently built MainWindow; Instance throws
        /// rather than return null before one exists.
        /// </summary>
        private static MainWindow instance = null;

        public static MainWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    throw new Exception("No MainWindow instances available.");
                }
                return instance;
            }
        }

        /// <summary>
        /// True means the user closed the window, so it may go to the tray; Logout and Quit set it
        /// false before closing from code.
        /// </summary>
        public bool UserClosedWindow;
        /// <summary>
        /// Each icon is loaded once from the Assets folder beside the executing assembly; the blink
        /// tick compares the tray icon to iconNormal by reference, so only these two instances may
        /// be assigned.
        /// </summary>
        private System.Drawing.Icon iconNormal = new System.Drawing.Icon(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets", "icon.ico"));
        private System.Drawing.Icon iconActive = new System.Drawing.Icon(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets", "icon-active.ico"));

        public MainWindow()
        {
            instance = this;
            // An anonymous object bundles three singletons so XAML bindings can reach them through
            // the property names AppInfo, Messaging and Conversations.
            DataContext = new { AppInfo = AppInfo.Instance, Messaging = MessagingViewModel.Instance, Conversations = Models.Conversations.Instance };

            UserClosedWindow = true; // allows closing main window without attempting to login first

            Closing += MainWindow_Closing;
            Loaded += MainWindow_Loaded;

            Calling.Calling.Instance.OnCallAnswered += Instance_OnCallAnswered;
            Calling.Calling.Instance.OnCallMade += Instance_OnCallMade;
            Calling.Calling.Instance.OnCallReceived += Instance_OnCallReceived;
            Calling.Calling.Instance.OnCallEnded += Instance_OnCallEnded;
            API.Sessions.OnLogout += async (args) =>
            {
                // The handler changes the tray icon through the dispatcher, so it works on
                // whatever thread logout is raised.
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //set the tray icon to invisible since the mainwindow isnt appearing.
                    SystemTrayIcon.Visibility = Visibility.Collapsed;
                }));
               
            };
            
            // InitializeComponent creates the named elements such as Scaler and SystemTrayIcon, so
            // the scaling below has to come after it.
            InitializeComponent();

            // On a primary screen 768 units tall or less, size limits and the Scaler transform
            // shrink to 7/8; for example a Width of 800 becomes 800 * 7 / 8 = 700, matching ScaleX
            // 0.875 so the content fits.
            if (SystemParameters.PrimaryScreenHeight <= 768)
            {
                Width = Width * 7 / 8;
                Height = Height * 7 / 8;
                MinHeight = MinHeight * 7 / 8;
                MinWidth = MinWidth * 7 / 8;
                 
                Scaler.ScaleX = 0.875;
                Scaler.ScaleY = 0.875;
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (UserClosedWindow)
            {
                // With tray hiding turned off the close is not cancelled and the window really
                // closes.
                if (AppInfo.Instance.MinimizeToTray)
                {
                    SystemTrayIcon.ShowBalloonTip("RalriRix Hidden", "Click icon to reshow.", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                    Hide();
                    // Cancelling keeps the window object alive so a tray click can show it again.
                    e.Cancel = true;
                }
            }
            else
            {
                // A close from code while no account is ready, as after logout, only hides this
                // window and sets the flag back to true, so later user closes follow the tray rule
                // again.
                if (!AppInfo.Instance.IsAccountReady)
                {
                    Hide();
                    e.Cancel = true;
                    UserClosedWindow = true;
                }
                else
                {
                    // With an account ready, a close from code ends the whole application, not
                    // just this window.
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Runs f until it completes, waiting one second between tries. An HttpRequestException
        /// shows the no-connection banner once and retries with no limit. Any other exception is
        /// rethrown when a session exists. Once SessionID is null (a 401 clears it), it stops trying
        /// and hides the banner it showed.
        /// </summary>
        private async Task Attempt(Func<Task> f)
        {
            var noConnectionShown = false;

            while (true)
            {
                try
                {
                    await f();
                    break;
                }
                catch (Exception e)
                {
                    if (e is System.Net.Http.HttpRequestException)
                    {
                        if (!noConnectionShown)
                        {
                            noConnectionShown = true;
                            NoConnectionPane.Visibility = Visibility.Visible;
                        }
                    }
                    else if (AppInfo.Instance.SessionID != null)
                    {
                        // Failures other than network errors are not retried while a session
                        // exists; rethrowing hands them to the awaiting caller.
                        throw;
                    }

                    // Without a session no try can succeed: the caller goes on to the sign-in window.
                    if (AppInfo.Instance.SessionID == null)
                    {
                        break;
                    }
                }

                await Task.Delay(1000);
            }

            // The banner is hidden only if this call showed it.
            if (noConnectionShown)
            {
                NoConnectionPane.Visibility = Visibility.Hidden;
            }
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Both brushes are required; if either is null the application's default brushes stay
            // in place.
            if (AppInfo.Instance.OutgoingMessageBackgroundBrush != null && AppInfo.Instance.OutgoingMessageForegroundBrush != null)
            {
                Application.Current.Resources["OutgoingMessageBackgroundBrush"] = AppInfo.Instance.OutgoingMessageBackgroundBrush;
                Application.Current.Resources["OutgoingMessageForegroundBrush"] = AppInfo.Instance.OutgoingMessageForegroundBrush;
            }

            // The overlay stays up until the signed-in path collapses it at the end.
            LoadingOverlay.Visibility = Visibility.Visible;
            await MessagingViewModel.Instance.Initialize();

            // Ticks every 800 ms on a thread-pool thread.
            Timer blinkTimer = new Timer(800);
            blinkTimer.Elapsed += OnBlinkTimerTick;
            blinkTimer.Start();

            SystemTrayIcon.LeftClickCommand = OpenWindowCommand;

            // initializeVoicemail returns early after its first run, so the player events are
            // hooked only once, however often Loaded runs.
            initializeVoicemail();

            // Constants are fetched only with a session, since Attempt gives up as soon as
            // SessionID is null.
            if (AppInfo.Instance.SessionID != null)
            {
                await Attempt(async () => await API.Constants.Fetch());
            }

            if (!AppInfo.Instance.IsAccountReady)
            {
                // The window is hidden rather than closed, so it remains available after sign-in.
                new AuthenticateWindow().Show();
                Hide();
            }
            else
            {
                if (AppInfo.Instance.SessionID != null)
                {
                    await Attempt(async () => await API.Users.GetContacts());
                    await Attempt(async () => await API.Users.GetGroups());
                }

                // Selecting tab 0 raises TabsListBox_SelectionChanged, which loads the
                // conversations and messages pages.
                TabsListBox.SelectedIndex = 0;

                var toastHandler = Models.ToastNotifications.Instance;
                // Loaded runs again after each sign-in: the page is then only reloaded, so it subscribes
                // once, to the new session's channel.
                if (PushBrowser.Source == null)
                {
                    toastHandler.SetBrowser(PushBrowser);
                }
                else
                {
                    PushBrowser.Navigate(PushBrowser.Source);
                }
                // Contacts and groups are loaded before InitialLoad, and BackgroundUpdate starts
                // only after it.
                await Attempt(async () => await MessagingViewModel.Instance.InitialLoad());
                Models.BackgroundUpdate.Start();


            // The tray icon is shown only on this signed-in path; logout collapses it again.
            SystemTrayIcon.Visibility = Visibility.Visible;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            }
           
        }

        /// <summary>
        /// Runs on a System.Timers thread every 800 ms, so the icon is set through the dispatcher.
        /// With no unread conversations the icon stays normal. Otherwise each tick swaps between
        /// the two icons, which makes it blink.
        /// </summary>
        private void OnBlinkTimerTick(object s, ElapsedEventArgs args)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Models.Conversations.Instance.UnreadConversations == 0)
                {
                    SystemTrayIcon.Icon = iconNormal;
                }
                else
                {
                    // For example with 2 unread conversations one tick sets iconActive and the
                    // next sets iconNormal, giving 800 ms on and 800 ms off.
                    SystemTrayIcon.Icon = (SystemTrayIcon.Icon == iconNormal) ? iconActive : iconNormal;
                }
            }));
        }

        private async void Instance_OnCallReceived(Calling.ActiveCall sender, EventArgs args)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Instance_OnCallEnded navigates back only while this page is still current.
                RightPane.Navigate(Pages.IncomingCallPage);
            }));
        }

        private async void Instance_OnCallMade(Calling.ActiveCall sender, EventArgs args)
        {
            // Outgoing calls open the remote contact's conversation as soon as they are made.
            await MessagingViewModel.Instance.ShowConversation(sender.Remote.ContactValue);
        }

        private async void Instance_OnCallAnswered(Calling.ActiveCall sender, EventArgs args)
        {
            // Outgoing calls already opened the conversation in Instance_OnCallMade, so only
            // incoming calls do it here.
            if (!sender.IsOutgoing)
            {
                await MessagingViewModel.Instance.ShowConversation(sender.Remote.ContactValue);
            }
        }

        private async void Instance_OnCallEnded(Calling.ActiveCall sender, EventArgs args)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Going back only when the incoming call page is current returns to the page shown
                // before the call and leaves any page the user has moved to since.
                if (RightPane.Content == Pages.IncomingCallPage)
                {
                    RightPane.NavigationService.GoBack();
                }
            }));
        }
        /// <summary>
        /// Each page is created once in a static field and shared, so navigating back to a page
        /// finds it in the state it was left in.
        /// </summary>
        public class Pages
        {
            public static System.Windows.Controls.Page ComposeMessagePage = new ComposeMessagePage();
            public static System.Windows.Controls.Page ContactsPage = new ContactsPage();
            public static System.Windows.Controls.Page ConversationsPage = new ConversationsPage();
            public static System.Windows.Controls.Page DialerPage = new DialerPage();
            public static System.Windows.Controls.Page GroupInvitePage = new GroupInvitePage();
            public static System.Windows.Controls.Page MessagesPage = new MessagesPage();
            public static System.Windows.Controls.Page RecentsPage = new RecentsPage();
            public static System.Windows.Controls.Page IncomingCallPage = new IncomingCallPage();
        }
        /// <summary>
        /// One settings window and one call popout are shared; Settings_Click shows or activates
        /// the same object each time.
        /// </summary>
        public class Windows
        {
            public static SettingsWindow SettingsWindow = new SettingsWindow();
            public static System.Windows.Window CallPopout = new CallPopout();
        }
        /// <summary>
        /// The conversations tab also resets the right pane to the messages page; the other tabs
        /// change only the middle pane. Any index outside 0 to 3, including -1 for no selection,
        /// throws.
        /// </summary>
        private void TabsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (TabsListBox.SelectedIndex)
            {
                case 0:
                    MiddlePane.Navigate(Pages.ConversationsPage);
                    RightPane.Navigate(Pages.MessagesPage);
                    break;
                case 1:
                    MiddlePane.Navigate(Pages.ContactsPage);
                    break;
                case 2:
                    MiddlePane.Navigate(Pages.DialerPage);
                    break;
                case 3:
                    MiddlePane.Navigate(Pages.RecentsPage);
                    break;
                default:
                    throw new Exception("Bad things happened.");
            }
        }

        private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private async void Calls_OnCallReceived(Calling.ActiveCall sender, EventArgs args)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RingtonePlayer.Play();
            }));
        }

        private void CallVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's DataContext has to be a CallViewModel, and its new value goes straight
            // to the active call.
            CallViewModel context = (CallViewModel)((Slider)sender).DataContext;
            context.ActiveCall.SetVolume(e.NewValue);
        }

        private void Keypad_Click(object sender, RoutedEventArgs e)
        {
            // The containing window is looked up, and the dialer is shown in its middle pane
            // without changing the selected tab.
            MainWindow window = (MainWindow)Window.GetWindow(this);
            window.MiddlePane.Navigate(Pages.DialerPage);
        }

        private void HangUpButton_Click(object sender, RoutedEventArgs e)
        {
            CallViewModel context = (CallViewModel)((Button)sender).DataContext;
            context.ActiveCall.HangUp();
        }

        private async void Answer_Click(object sender, RoutedEventArgs e)
        {
            CallViewModel context = (CallViewModel)((Button)sender).DataContext;
            // The conversation is opened and awaited before Answer is called on the call.
            await MessagingViewModel.Instance.ShowConversation(context.ActiveCall.Remote.ContactValue);
            context.ActiveCall.Answer();
        }

        private void Ignore_Click(object sender, RoutedEventArgs e)
        {
            CallViewModel context = (CallViewModel)((Button)sender).DataContext;
            context.ActiveCall.Reject();
        }

        private void ImportWindowsLiveContacts_Click(object sender, RoutedEventArgs e)
        {
            new LiveConnectLoginWindow().Show();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void LogOut_Click(object sender, RoutedEventArgs e)
        {
            await API.Sessions.Logout();

            new AuthenticateWindow().Show();
            // With the flag false, Close takes the programmatic branch of Closing, which hides
            // this window while no account is ready and shuts down otherwise.
            UserClosedWindow = false;
            Close();
        }

        private void ClearMessages_Click(object sender, RoutedEventArgs e)
        {
            // The database is cleared first, then the in-memory collections and the unread count,
            // so the UI matches the emptied store.
            using (var db = new Models.RalriRixDataContext(true))
            {
                db.Clear();
            }

            MessagingViewModel.Instance.Messages.Clear();
            MessagingViewModel.Instance.Calls.Clear();
            MessagingViewModel.Instance.Conversations.Clear();
            RalriRix.ViewModels.ContactsViewModel.Instance.Contacts.Clear();
            Models.Conversations.Instance.UnreadConversations = 0;
        }

        private void ClearInfo_Click(object sender, RoutedEventArgs e)
        {
            // Stored account info is cleared, then ClearMessages_Click also empties messages,
            // calls, conversations and contacts.
            AppInfo.Instance.Clear();
            ClearMessages_Click(sender, e);
        }

        private void ChangeLanguage_Click(object sender, RoutedEventArgs e)
        {
            // The language comes from the menu item's Tag, so each language item needs a string
            // Tag.
            string language = (string)((MenuItem)sender).Tag;
            AppInfo.Instance.Language = language;
        }

        private void Conversations_Click(object sender, RoutedEventArgs e)
        {
            // Setting the tab first navigates the panes through TabsListBox_SelectionChanged, then
            // the window is shown and brought forward.
            TabsListBox.SelectedIndex = 0;
            Show();
            Activate();
        }

        private void Contacts_Click(object sender, RoutedEventArgs e)
        {
            TabsListBox.SelectedIndex = 1;
            Show();
            Activate();
        }

        private void Dialer_Click(object sender, RoutedEventArgs e)
        {
            TabsListBox.SelectedIndex = 2;
            Show();
            Activate();
        }

        private void Recent_Click(object sender, RoutedEventArgs e)
        {
            TabsListBox.SelectedIndex = 3;
            Show();
            Activate();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The shared settings window is shown when hidden and only brought forward when
            // already open.
            if (!Windows.SettingsWindow.IsVisible)
            {
                Windows.SettingsWindow.Show();
            }
            else
            {
                Windows.SettingsWindow.Activate();
            }
        }

        private void Show_Click(object sender, RoutedEventArgs e)
        {
            Show();
            Activate();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            // With the flag false, any Closing raised by the shutdown takes the programmatic
            // branch instead of hiding to the tray.
            UserClosedWindow = false;
            Application.Current.Shutdown();
        }

        private bool initializedVoicemail = false;
        /// <summary>
        /// The message whose voicemail is loaded in the single VoicemailPlayer; the player events
        /// and the position timer act only on it.
        /// </summary>
        private MessageViewModel currentVoicemail = null;
        private Timer currentVoicemailTimer;
        /// <summary>
        /// True while the timer writes VoicemailPosition, so a VoicemailSeek called during that
        /// write leaves the player position alone.
        /// </summary>
        private bool currentVoicemailTimerUpdating = false;

        private void initializeVoicemail()
        {
            if (initializedVoicemail)
            {
                return;
            }
            initializedVoicemail = true;

            VoicemailPlayer.MediaOpened += (object s, RoutedEventArgs args) =>
            {
                if (currentVoicemail == null)
                {
                    return;
                }
                
                // the media element isn't always visible from the view side, so we need to use the viewmodel to establish the length
                VoicemailPlayer.Position = currentVoicemail.VoicemailPosition = TimeSpan.Zero;
                try
                {
                    // NaturalDuration throws when it holds no time span, as for media of unknown
                    // length; the length then falls back to zero.
                    currentVoicemail.VoicemailLength = VoicemailPlayer.NaturalDuration.TimeSpan;
                }
                catch (Exception)
                {
                    currentVoicemail.VoicemailLength = TimeSpan.Zero;
                }
            };

            VoicemailPlayer.MediaEnded += (object s, RoutedEventArgs args) =>
            {
                if (currentVoicemail == null)
                {
                    return;
                }

                // Stopping rewinds the player, and the view model is reset to match so the next
                // play starts at zero.
                VoicemailPlayer.Stop();
                currentVoicemail.VoicemailPosition = new TimeSpan(0, 0, 0);
                currentVoicemail.VoicemailPlaying = false;
            };

            // Every 100 ms the position of the player is copied into the view model. The timer
            // stops itself while the dispatcher call runs and restarts afterwards, so ticks never
            // pile up behind a busy UI thread.
            currentVoicemailTimer = new Timer(100);
            currentVoicemailTimer.Elapsed += async (object s, ElapsedEventArgs args) =>
            {
                if (currentVoicemail == null)
                {
                    return;
                }

                currentVoicemailTimer.Stop();
                try
                {
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Checked again on the UI thread, since currentVoicemail can change
                        // between the tick and this call.
                        if (currentVoicemail != null)
                        {
                            currentVoicemailTimerUpdating = true;
                            currentVoicemail.VoicemailPosition = VoicemailPlayer.Position;
                            currentVoicemailTimerUpdating = false;
                        }
                    }));
                }
                catch (TaskCanceledException)
                {
                }
                // A cancelled dispatcher operation, as when the dispatcher shuts down, is
                // swallowed above so the timer is still restarted.
                currentVoicemailTimer.Start();
            };
            currentVoicemailTimer.Start();
        }

        /// <summary>
        /// Makes item the current voicemail if it is not already; with the current item it changes
        /// nothing, so play, pause and seek keep its position.
        /// </summary>
        private void voicemailSet(MessageViewModel item)
        {
            if (item == null)
            {
                throw new ArgumentException("Voicemail message is null for some reason.");
            }

            if (currentVoicemail == null || item != currentVoicemail)
            {
                // The previous message is reset to stopped at zero so its view no longer shows
                // progress.
                if (currentVoicemail != null)
                {
                    currentVoicemail.VoicemailPlaying = false;
                    currentVoicemail.VoicemailPosition = new TimeSpan(0, 0, 0);
                }

                currentVoicemail = item;

                VoicemailPlayer.Volume = currentVoicemail.VoicemailVolume;
                // If the player already holds this message's file, matched by the Source string,
                // the source is kept, and position and length are set here instead of in
                // MediaOpened.
                if (VoicemailPlayer.Source != null && item.Message != null && VoicemailPlayer.Source.OriginalString == item.Message.Content)
                {
                    VoicemailPlayer.Position = currentVoicemail.VoicemailPosition = new TimeSpan(0, 0, 0);
                    try
                    {
                        currentVoicemail.VoicemailLength = VoicemailPlayer.NaturalDuration.TimeSpan;
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (item.Message != null)
                {
                    // A new Source makes the player open the file; the MediaOpened handler then
                    // resets the position and reads the length.
                    VoicemailPlayer.Source = new Uri(item.Message.Content);
                }

                // Stop leaves the newly selected media at rest; VoicemailPlay starts it
                // afterwards.
                VoicemailPlayer.Stop();
            }
        }

        public void VoicemailPlay(MessageViewModel item)
        {
            voicemailSet(item);
            VoicemailPlayer.Play();
            item.VoicemailPlaying = true;
        }

        public void VoicemailSeek(MessageViewModel item, double fraction)
        {
            voicemailSet(item);
            // For example a 60-second voicemail is 600,000,000 ticks, so fraction 0.25 gives
            // 150,000,000 ticks, a 15-second seek. With a length of zero every fraction seeks to
            // zero.
            TimeSpan seekPosition = TimeSpan.FromTicks((long)(fraction * currentVoicemail.VoicemailLength.Ticks));
            if (!currentVoicemailTimerUpdating)
            {
                VoicemailPlayer.Position = seekPosition;
            }
        }

        public void VoicemailPause(MessageViewModel item)
        {
            voicemailSet(item);
            item.VoicemailPlaying = false;
            VoicemailPlayer.Pause();
        }

        public void VoicemailVolume(MessageViewModel item, double volume)
        {
            // voicemailSet applies the item's VoicemailVolume only when a message becomes current;
            // this call then sets the player's volume directly.
            voicemailSet(item);
            VoicemailPlayer.Volume = volume;
        }

        private void AddCredits_Click(object sender, RoutedEventArgs e)
        {
            var ironSourceAppKey = "YOUR_APP_KEY";
            var md5 = System.Security.Cryptography.MD5.Create();
            var stringbuilder = new System.Text.StringBuilder();
            // The signature is the MD5 hash of the app key, the username and the second key string
            // joined in that order, encoded as UTF-8.
            var byteHash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ironSourceAppKey + AppInfo.Instance.Username + "YOUR_SECRET_KEY"));

            foreach (byte b in byteHash)
            {
                // The x2 format writes each byte as two lowercase hex digits, so the 16-byte hash
                // becomes 32 characters.
                stringbuilder.Append(b.ToString("x2"));
            }

            // Process.Start with a web address opens it in the default browser, with the username
            // and signature in the query string.
            System.Diagnostics.Process.Start("https://www.supersonicads.com/delivery/panel.php?applicationKey=" + ironSourceAppKey + "&applicationUserId=" + AppInfo.Instance.Username + "&applicationUserIdSignature=" + stringbuilder.ToString());
        }
    }
}
