/*
 * Code-behind for the conversation page, bound to the shared MessagingViewModel singleton. It
 * sends text, emoticon, picked-image and webcam-snapshot messages through the view model, and
 * scrolls to the newest message once the view model reports the send. Events from the Messages
 * collection and the view model also scroll the list to the bottom, but only while the user is
 * near it. Scrolling near the top loads older messages, and the recorded offset keeps the view
 * steady as content grows above it. Call events switch the MenuPane between the menu and call-menu
 * pages. Voicemail controls are forwarded to MainWindow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using RalriRix.Calling;
using RalriRix.Converters;
using RalriRix.Models;
using RalriRix.Resources;
using RalriRix.ViewModels;
using RalriRix.API;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WPFMediaKit.DirectShow.MediaPlayers;
using DirectShowLib;
using WPFMediaKit.DirectShow.Controls;
using System.Net.Http;


namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for MessagesPage.xaml
    /// </summary>
    public partial class MessagesPage : Page
    {
        /// <summary>
        /// Holds one static instance of each side-menu page, created on first use of the class, so
        /// every navigation reuses the same page objects and whatever state they keep.
        /// </summary>
        public class Pages
        {
            public static MenuPage MenuPage = new MenuPage();
            public static CallMenuPage CallMenuPage = new CallMenuPage();
        }

        /// <summary>
        /// Routed commands for the message context menu; their handlers below expect the command
        /// parameter to be the clicked MessageViewModel.
        /// </summary>
        public static readonly RoutedUICommand CopyCommand  = new RoutedUICommand("Copy Message", "CopyMessage", typeof(MainWindow));
        public static readonly RoutedUICommand DeleteCommand= new RoutedUICommand("Delete Message", "DeleteMessage", typeof(MainWindow));
        public static readonly RoutedUICommand ResendCommand= new RoutedUICommand("Resend Message", "ResendMessage", typeof(MainWindow));

        private MessagingViewModel ViewModel;
        /// <summary>
        /// Guards the one-time grouping and popup wiring in MessagesPage_Loaded, since Loaded can
        /// fire again whenever the page is put back into a visual tree.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Vertical offset recorded at the end of each MessagesListBox_ScrollChanged;
        /// MessagesListBox_ExtentChanged adds the extent change to it to keep the same content in
        /// view.
        /// </summary>
        private double originalPosition;

        public MessagesPage()
        {
            // Set before InitializeComponent so the XAML bindings resolve against the singleton
            // view model from the start.
            DataContext = ViewModel = MessagingViewModel.Instance;
            Loaded += new RoutedEventHandler(MessagesPage_Loaded);


            InitializeComponent();

            Messages.Instance.CollectionChanged += Messages_CollectionChanged;

            ViewModel.PropertyChanged += ViewModel_MessagesPropertyChanged;
            // AddHandler is used because ScrollChanged is raised by the ScrollViewer inside the
            // ListBox and bubbles up to it.
            MessagesListBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessagesListBox_ExtentChanged));

            Calling.Calling.Instance.OnCallEnded += Instance_OnCallEnded;
            Calling.Calling.Instance.OnCallMade += Instance_OnCallMade;
            Calling.Calling.Instance.OnCallAnswered += Instance_OnCallAnswered;
        }

        void Instance_OnCallMade(Calling.ActiveCall sender, EventArgs args)
        {
            // Queues the navigation on this page's dispatcher, so it runs on the UI thread
            // whatever thread raises the call event.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.MenuPane.Navigate(Pages.CallMenuPage);
            }));
        }

        void Instance_OnCallAnswered(Calling.ActiveCall sender, EventArgs args)
        {
            // Only answered incoming calls switch the menu pane to the call menu here; outgoing
            // calls already switched to it when made.
            if (!sender.IsOutgoing) // if not outgoing, then incoming
            {
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    this.MenuPane.Navigate(Pages.CallMenuPage);
                }));
            }
        }

        void Instance_OnCallEnded(Calling.ActiveCall sender, EventArgs args)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // When a call ends the pane goes back to the regular menu page.
                this.MenuPane.Navigate(Pages.MenuPage);
            }));
        }

        private void MessagesPage_Loaded(object sender, RoutedEventArgs e)
        {
            CurrentMessage.Focus();
            
            ScrollToBottom();
            
            // Restores the call menu if the page is loaded while a call is already in progress.
            if (ViewModel.CurrentCall != null)
            {
                this.MenuPane.Navigate(Pages.CallMenuPage);
            }
            

            if (firstLoad)
            {
                // Ordering group
                CollectionView groupedMessages = (CollectionView)CollectionViewSource.GetDefaultView(MessagesListBox.ItemsSource);
                PropertyGroupDescription groupDescription = new PropertyGroupDescription("Timestamp", new DateConverter());
                groupedMessages.GroupDescriptions.Clear();
                groupedMessages.GroupDescriptions.Add(groupDescription);
                firstLoad = false;

                MenuPane.Navigate(Pages.MenuPage);

                // A Popup does not follow its placement target when that target or the window
                // moves or resizes. Nudging HorizontalOffset by one and back makes it recompute
                // its position without any net shift.
                EmoticonToggle.LayoutUpdated += (s, args) =>
                {
                    EmoticonPopup.HorizontalOffset += 1;
                    EmoticonPopup.HorizontalOffset -= 1;
                };

                Window.GetWindow(EmoticonToggle).LocationChanged += (s, args) =>
                {
                    EmoticonPopup.HorizontalOffset += 1;
                    EmoticonPopup.HorizontalOffset -= 1;
                };

                Window.GetWindow(EmoticonToggle).SizeChanged += (s, args) =>
                {
                    EmoticonPopup.HorizontalOffset += 1;
                    EmoticonPopup.HorizontalOffset -= 1;
                };


                TakePictureToggle.LayoutUpdated += (s, args) =>
                {
                    WebcamPopup.HorizontalOffset += 1;
                    WebcamPopup.HorizontalOffset -= 1;
                };

                Window.GetWindow(TakePictureToggle).LocationChanged += (s, args) =>
                {
                    WebcamPopup.HorizontalOffset += 1;
                    WebcamPopup.HorizontalOffset -= 1;
                };

                Window.GetWindow(TakePictureToggle).SizeChanged += (s, args) =>
                {
                    WebcamPopup.HorizontalOffset += 1;
                    WebcamPopup.HorizontalOffset -= 1;
                };

            }
        }



        private async void TakePictureToggle_Toggle(object sender, RoutedEventArgs e)
        {
            ToggleButton toggle = sender as ToggleButton;

            if (toggle.IsChecked == true)
            {
                // Yields to the dispatcher once, so the device is assigned in a later continuation
                // rather than inside the Checked event itself.
                await Task.Delay(1);
                WebcamCapture.VideoCaptureDevice = AppInfo.Instance.WebCam;
            }
            else
                WebcamCapture.VideoCaptureDevice = null;
        }


        private void MessageCameraCapture_Click(object sender, RoutedEventArgs e)
        {
            string imagePath = Path.Combine(AppInfo.Instance.AppDataFolder, "webcam_image.jpg");
            try
            {
                // Renders the live capture element at its native video size and 96 DPI into a
                // bitmap that can be encoded as a still frame.
                RenderTargetBitmap rtb =
                    new RenderTargetBitmap( WebcamCapture.NaturalVideoWidth, WebcamCapture.NaturalVideoHeight, 96, 96, PixelFormats.Default);

                rtb.Render(WebcamCapture);

                // Unchecking the toggle closes the popup and releases the camera, so it waits
                // until the frame has been rendered from the element.
                TakePictureToggle.IsChecked = false;

                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));

                // FileMode.Create overwrites the same file in the app data folder on every
                // capture, so each snapshot replaces the previous one.
                FileStream fs = new FileStream(imagePath, FileMode.Create);
                encoder.Save(fs);
                fs.Close();

            } catch (Exception)
            {
                // On any failure while rendering or saving, the popup is closed and nothing is
                // sent.
                TakePictureToggle.IsChecked = false;
                return;
            }

            // The callback runs when the view model reports the send, and scrolls the list to the
            // new message.
            ViewModel.SendImageMessage(imagePath,
               (MessageViewModel mv) =>
               {
                   ScrollToBottom();
               });
        
        }


        private void MessageCameraSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var devices = MultimediaUtil.VideoInputDevices;

            // Reapplies the configured webcam from AppInfo to the capture element when the camera
            // selection changes.
            WebcamCapture.VideoCaptureDevice = AppInfo.Instance.WebCam;
        }

        private async void CallButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selected contact; the switch to the call menu follows from
            // the OnCallMade event.
            if (ViewModel.CurrentContact != null)
            {
                await Calling.Calling.Instance.MakeCall(ViewModel.CurrentContact);
            }
        }

        private void SendImageButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();

            // Set a filter to only accept image files
            fileDialog.Filter = "Image files (*.png; *.jpg; *.bmp; *.gif)|*.png;*.jpg;*.bmp;*.gif|All files (*.*)|*.*";
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            // Run the dialog, then check the result and if they cancel or close it without a choice, cancel the message
            bool? result = fileDialog.ShowDialog();
            // A null dialog result counts as a cancel, just like false.
            if (!(result ?? false))
                return;

            CurrentMessage.Focus();


            // Send the message, and scroll to the bottom after the async HTTP completes
            ViewModel.SendImageMessage(fileDialog.FileName,
                (MessageViewModel mv) =>
                {
                    ScrollToBottom();  
                });
        }

        private void CurrentMessage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Enter sends; Enter with any modifier is left to the text box. Marking it
            // handled keeps the key from reaching the text box, and raising ClickEvent runs
            // SendButton_Click the same way a mouse click would.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None && e.Key == Key.Enter)
            {
                e.Handled = true;
                SendButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentMessage.Focus();

            // Whitespace-only input is not sent; the box is cleared before the asynchronous send
            // so typing can continue at once.
            string value = CurrentMessage.Text.Trim();

            if (value == "")
                return;

            CurrentMessage.Text = "";

            ViewModel.SendTextMessage(value,
                (MessageViewModel mv) =>
                {
                    ScrollToBottom();  
                });
        }

        private void Emoticon_Clicked(object sender, RoutedEventArgs e)
        {
            // The popup closes even when the tag has no matching symbol, in which case nothing is
            // appended.
            EmoticonToggle.IsChecked = false;

            string emoticonSymbol;
            if (!Emoticons.EmoticonSymbols.TryGetValue((string)((Button)sender).Tag, out emoticonSymbol))
                return;

            // If the last char is a space, then just append the emoticon, otherwise
            // append a space's worth of content followed by the emoticon
            string lastChar = CurrentMessage.Text.Length > 0 ? CurrentMessage.Text.Substring(CurrentMessage.Text.Length - 1) : "";
            // For example, text "hi" gets " " plus the symbol, while text "hi " or an empty box
            // gets the symbol alone, because an empty lastChar also counts as whitespace.
            emoticonSymbol = string.IsNullOrWhiteSpace(lastChar) ? emoticonSymbol : " " + emoticonSymbol;

            CurrentMessage.AppendText(emoticonSymbol);
            // Moves the caret to the end so further typing follows the emoticon.
            CurrentMessage.SelectionStart = CurrentMessage.Text.Length;
        }

        // Context menu commands
        private void CommandBinding_Copy(object sender, ExecutedRoutedEventArgs e)
        {
            MessageViewModel message = e.Parameter as MessageViewModel;

            if (message.Message.Type == MessageType.MESSAGE_TYPE_IMAGE)
            {
                // Image message content is used as the image URI, so copying loads the picture
                // from there rather than copying the path text. A sent file that is no image
                // (picked under "All files") copies nothing.
                try
                {
                    BitmapImage img = new BitmapImage(new Uri(message.Message.Content));
                    Clipboard.SetImage(img);
                }
                catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is FormatException)
                {
                }
            }
            else
            {
                string copyMessage;
                // Non-text messages are copied as a readable line, e.g. "Call to Name at date time
                // (content)", where the parenthesised part is added only when Content is not
                // empty.
                if (message.Message.Type == MessageType.MESSAGE_TYPE_SYSTEM)
                    copyMessage = message.SystemMessageString;
                else if (message.Message.Type == MessageType.MESSAGE_TYPE_CALL)
                    copyMessage = "Call to " + message.Message.Contact.Name + " at " + message.Message.Timestamp.ToShortDateString()
                            + " " + message.Message.Timestamp.ToShortTimeString()
                            + ((message.Message.Content != "") ? " (" + message.Message.Content + ")" : "");
                else if (message.Message.Type == MessageType.MESSAGE_TYPE_VOICEMAIL)
                    copyMessage = "Voicemail from " + message.Message.Contact.Name + " at " + message.Message.Timestamp.ToShortDateString()
                            + " " + message.Message.Timestamp.ToShortTimeString();
                else
                    copyMessage = message.Message.Content;

                Clipboard.SetText(copyMessage);
            }
        }

        private async void CommandBinding_Delete(object sender, ExecutedRoutedEventArgs e)
        {
            MessageViewModel message = e.Parameter as MessageViewModel;

            MainWindow mainWindow = (MainWindow)Window.GetWindow(this);
            // The confirmation box is owned by the main window; only Yes deletes, and any other
            // answer leaves the message alone.
            MessageBoxResult result = MessageBox.Show(mainWindow,
                "Would you like to permanently delete the message?", "Delete Message",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                await ViewModel.DeleteMessage(message);
            }
        }

        private void CommandBinding_Resend(object sender, ExecutedRoutedEventArgs e)
        {
            MessageViewModel message = e.Parameter as MessageViewModel;
            ViewModel.ResendMessage(message);
        }

        private void ViewModel_MessagesPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A replaced Messages collection, such as after switching contact, jumps the list to
            // its newest message.
            if (e.PropertyName == "Messages")
            {
                ScrollToBottom();
            }
        }

        /// <summary>
        /// Reacts only to added or replaced items, and only while a contact is open.
        /// </summary>
        private async Task Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ViewModel.CurrentContact == null)
                return;

            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                bool tooFarFromBottom = false;

                // Reads the ScrollViewer on the application dispatcher. If the view is more than
                // 40 units from the bottom, the user has scrolled up and is left in place. For
                // example, ScrollableHeight 1000 and offset 950 give delta 50, so no scroll
                // happens; offset 970 gives 30, so it scrolls.
                await System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    ScrollViewer scroller = FindElementScrollViewer(MessagesListBox);
                    double delta = scroller.ScrollableHeight - scroller.VerticalOffset;

                    if (delta > 40)
                    {
                        tooFarFromBottom = true;
                    }
                    
                }));

                if (tooFarFromBottom)
                    return;

                // Scrolls once if any new message belongs to the open contact; messages for other
                // contacts do not move the view.
                foreach (Message message in e.NewItems)
                {
                    if (message.ContactValue == ViewModel.CurrentContact.ContactValue)
                    {
                        ScrollToBottom();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below parent, returning the first ScrollViewer
        /// found. The parent itself is not tested, and the result is null when there is none.
        /// </summary>
        private static ScrollViewer FindElementScrollViewer(DependencyObject parent)
        {
            //Get total number of child controls in Parent Element
            int childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer)
                {
                    return child as ScrollViewer;
                }

                ScrollViewer found = FindElementScrollViewer(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        private async Task ScrollToBottom()
        {
            // With no messages there is nothing to show and no scroll is queued.
            RalriRix.ViewModels.MessageViewModel last = ViewModel.Messages.LastOrDefault();
            if (last != null)
                await System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Queued on the dispatcher, so the scroll runs after the current handler has
                    // finished.
                    MessagesListBox.ScrollIntoView(last);
           
                }));
        }

        private void VoicemailSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double>e)
        {
            // Voicemail playback lives in MainWindow; these handlers only find the row's
            // MessageViewModel and pass it on, skipping rows with no message.
            MessageViewModel message = (sender as Slider).DataContext as MessageViewModel;
            MainWindow main = Window.GetWindow(this) as MainWindow;   
            if (message != null)
            {
                main.VoicemailSeek(message, e.NewValue);
            }           
        }

        private void VoicemailPlayButton_Click(object sender, RoutedEventArgs e)
        {
            MessageViewModel message = (sender as Button).DataContext as MessageViewModel;
            MainWindow main = Window.GetWindow(this) as MainWindow;
            if (message != null)
            {
                main.VoicemailPlay(message);
            }
        }

        private void VoicemailPauseButton_Click(object sender, RoutedEventArgs e)
        {          
            // Unlike the other two handlers this uses a direct cast, so a DataContext that is not
            // a MessageViewModel throws here rather than being skipped.
            MessageViewModel message = (MessageViewModel)((Button)sender).DataContext;          
            MainWindow main = Window.GetWindow(this) as MainWindow;
            if (message != null)
            {
                main.VoicemailPause(message);
            }          
        }


        private void MessagesListBox_ExtentChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroll = Utilities.FindVisualChild<ScrollViewer>(this.MessagesListBox);

            // Maintain the position whenever the ExtentHeight changed
            if (e.ExtentHeightChange != 0)
            {
                scroll.ScrollToVerticalOffset(originalPosition + e.ExtentHeightChange);
            }
        }

        private async void MessagesListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scroll = Utilities.FindVisualChild<ScrollViewer>(this.MessagesListBox);

            // This is to determine if they are scrolling up to get old messages
            if (e.ExtentHeightChange == 0 && e.VerticalChange != 0 && e.VerticalOffset < 30
                && ViewModel.CurrentContact != null /* It's possible current contact is null here due to race condition */)
            {
                ListBox list = sender as ListBox;
                // The handler detaches itself while loading, so the scroll events caused by the
                // inserted messages cannot start a second load. Removing it with a new delegate
                // works because delegates compare by target and method.
                list.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessagesListBox_ScrollChanged));
                
                try
                {
                    await ViewModel.LoadOlderMessages(ViewModel.CurrentContact.ContactValue);
                }
                catch (HttpRequestException httpEx) { }

                list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessagesListBox_ScrollChanged));
                // Forces the ScrollViewer to re-measure and update layout now, so its offsets
                // reflect the loaded messages before originalPosition is recorded.
                scroll.InvalidateArrange();
                scroll.InvalidateMeasure();
                scroll.InvalidateScrollInfo();

                // Not sure, but for some reason it misses a condition when the content below hasn't been updated..thus we need both updates to get accuracy
                scroll.UpdateLayout();
            }
            // Recorded on every scroll change, including the ones that do not load anything.
            originalPosition = scroll.VerticalOffset;
        }

        private async void Page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse press on the page marks the open conversation as read, but only if it has
            // unread messages. It then refreshes the view model's copy of that conversation, keyed
            // by the contact value.
            if (ViewModel.CurrentContact != null && ViewModel.CurrentContact.Conversation != null && ViewModel.CurrentContact.Conversation.UnreadCount > 0)
            {
                await Models.Conversations.Instance.MarkRead(ViewModel.CurrentContact.Conversation);

                await ViewModel.Conversations[ViewModel.CurrentContact.ContactValue].RefreshConversation();
            }
        }

        private void ReconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The reconnect button only delegates to the view model's connection refresh.
            ViewModel.RefreshConnection();
        }
    }
}
