/*
 * Keeps three bound lists in step with the message, call and conversation stores by handling their
 * collection-changed events: the conversation list, the open thread, and the call history. It also
 * sends outgoing messages one at a time through a timer-driven queue. The thread holds messages
 * and calls in ascending time order, each item linked through Next to the item after it, while the
 * call history and the conversation list run newest first; the two binary-search helpers find
 * insert points for both orders. Initialize fills the conversation and call lists,
 * ShowConversation opens a thread and LoadOlderMessages pages it backwards, while the message and
 * call handlers do nothing until a thread is open. A connection error stops background updates and
 * starts a one-second countdown that probes the server until it answers, with a reset event
 * recording whether the connection is up.
 */
using DirectShowLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Xaml;
using System.Windows.Data;
using System.Windows;
using RalriRix.API;
using RalriRix.Models;
using System.Threading.Tasks;
using System.Net.Http;
using RalriRix.Resources;
using RalriRix.Views;
using static RalriRix.Models.Utilities;
using System.Threading;
using System.Collections.Specialized;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RalriRix.ViewModels
{
    /// <summary>
    /// One shared instance, reached through Instance; the constructor is private. The three lock
    /// objects are registered with WPF binding, so bound views take the same lock the code holds
    /// while it changes a collection.
    /// </summary>
    public class MessagingViewModel : ViewModelBase
    {

        private MessagingViewModel()
        {
            // Bind the collections
            Conversations = new ObservableOrderedDictionary<string, ConversationViewModel>(c => c.Conversation.ContactValue);
            // Thread and call-history items wrap either a message or a call and are keyed by that
            // item's ID, so the key moves when a sent message gets its server ID and must be
            // refreshed (see completeSendMessage). Conversations are keyed by contact value.
            Messages = new ObservableOrderedDictionary<long, MessageViewModel>(mvm => mvm.Message != null ? mvm.Message.ID : mvm.Call.ID);
            Calls = new ObservableOrderedDictionary<long, MessageViewModel>(mvm => mvm.Message != null ? mvm.Message.ID : mvm.Call.ID);
            // Synchronization is registered through the UI dispatcher. Because this constructor
            // runs from the static field initializer, Application.Current must already exist when
            // the class is first used.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                BindingOperations.EnableCollectionSynchronization(Conversations, conversationsLock);
                BindingOperations.EnableCollectionSynchronization(Calls, callsLock);
                BindingOperations.EnableCollectionSynchronization(Messages, messagesLock);
            }));
            // The queue timer must exist before any SendMessage call, so it is built here, before
            // any store event can arrive.
            initializeQueueSender();

            // Setup events
            Models.Messages.Instance.CollectionChanged += Messages_CollectionChanged;
            Models.Calls.Instance.CollectionChanged += Calls_CollectionChanged;
            Models.Conversations.Instance.CollectionChanged += Conversations_CollectionChanged;
            Calling.Calling.Instance.OnCallReceived += Instance_OnCallReceived;
            Calling.Calling.Instance.OnCallMade += Instance_OnCallMade;
            Calling.Calling.Instance.OnCallEnded += Instance_OnCallEnded;
            APIBase.OnConnectionError += APIBase_OnConnectionError;
            // Runs each second while reconnecting and counts RefreshTime down, probing the server
            // when it reads 1. On success the timer stops, background updates resume and
            // ConnectionMRE is set, releasing the thread blocked in APIBase_OnConnectionError. On
            // failure the value becomes 31, so the decrement below leaves 30 and another wait
            // begins. Example: after an error RefreshTime is 30, 29 ticks bring it to 1, and the
            // 30th tick probes.
            ConnectionTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
            {
                if (RefreshTime == 1)
                {
                    if (IsConnectedToServer())
                    {
                        ConnectionTimer.Stop();
                        BackgroundUpdate.Start();
                        RefreshTime = 0;
                        ConnectionMRE.Set();
                    }
                    else
                    {
                        RefreshTime = 31;
                    }
                }
                RefreshTime -= 1;
            };
        }

        /// <summary>
        /// Only the first error while connected starts reconnecting. It clears ConnectionMRE, stops
        /// background updates, starts the 30-second countdown and then blocks the raising thread
        /// until the timer or RefreshConnection sets the event again. Errors raised while already
        /// reconnecting return at once without blocking.
        /// </summary>
        private void APIBase_OnConnectionError()
        {
            if (!ConnectionMRE.IsSet)
            {
                return;
            }
            ConnectionMRE.Reset();
            BackgroundUpdate.Stop();
            RefreshTime = 30;
            ConnectionTimer.Start();
            ConnectionMRE.Wait();
        }

        /// <summary>
        /// Manual retry that acts only while reconnecting. A successful probe ends the countdown
        /// exactly as the timer does; a failed one puts the countdown back to 30.
        /// </summary>
        public void RefreshConnection()
        {
            if (!ConnectionMRE.IsSet)
            {
                if (IsConnectedToServer())
                {
                    ConnectionTimer.Stop();
                    BackgroundUpdate.Start();
                    RefreshTime = 0;
                    ConnectionMRE.Set();
                }
                else
                {
                    RefreshTime = 30;
                }
            }
        }

        /// <summary>
        /// Both call-start events replace CurrentCall with a view model over the new call, and a
        /// call end clears it.
        /// </summary>
        private void Instance_OnCallReceived(Calling.ActiveCall sender, EventArgs args)
        {
            CurrentCall = new CallViewModel(sender);
        }

        private void Instance_OnCallMade(Calling.ActiveCall sender, EventArgs args)
        {
            CurrentCall = new CallViewModel(sender);
        }

        private void Instance_OnCallEnded(Calling.ActiveCall sender, EventArgs args)
        {
            CurrentCall = null;
        }

        /// <summary>
        /// Set while connected, reset on a connection error; the thread blocked in
        /// APIBase_OnConnectionError waits on it.
        /// </summary>
        ManualResetEventSlim ConnectionMRE = new ManualResetEventSlim(true);
        /// <summary>
        /// Ticks once a second until stopped; it is started only by APIBase_OnConnectionError.
        /// </summary>
        Timer ConnectionTimer = new Timer(1000)
        {
            AutoReset = true
        };

        /// <summary>
        /// Seconds left before the next reconnect probe; change notifications are raised only when
        /// the value differs.
        /// </summary>
        public int RefreshTime
        {
            get { return refreshTime; }
            set
            {
                if (refreshTime != value)
                {
                    base.NotifyPropertyChanging("RefreshTime");
                    refreshTime = value;
                    base.NotifyPropertyChanged("RefreshTime");
                }
            }
        }

        int refreshTime;

        private object conversationsLock = new object();
        private object messagesLock = new object();
        private object callsLock = new object();

        private ObservableOrderedDictionary<string, ConversationViewModel> conversations;
        private ObservableOrderedDictionary<long, MessageViewModel> messages;
        private ObservableOrderedDictionary<long, MessageViewModel> calls;
        private Contact currentContact;
        private CallViewModel currentCall;

        /// <summary>
        /// These setters raise notifications unconditionally; the constructor assigns each
        /// collection once.
        /// </summary>
        public ObservableOrderedDictionary<string, ConversationViewModel> Conversations
        {
            get { return conversations; }
            set
            {
                base.NotifyPropertyChanging("Conversations");
                conversations = value;
                base.NotifyPropertyChanged("Conversations");
            }
        }

        public ObservableOrderedDictionary<long, MessageViewModel> Messages
        {
            get { return messages; }
            set
            {
                base.NotifyPropertyChanging("Messages");
                messages = value;
                base.NotifyPropertyChanged("Messages");
            }
        }

        public ObservableOrderedDictionary<long, MessageViewModel> Calls
        {
            get { return calls; }
            set
            {
                base.NotifyPropertyChanging("Calls");
                calls = value;
                base.NotifyPropertyChanged("Calls");
            }
        }

        public Contact CurrentContact
        {
            get { return currentContact; }
            set
            {
                base.NotifyPropertyChanging("CurrentContact");
                currentContact = value;
                base.NotifyPropertyChanged("CurrentContact");
            }
        }

        public CallViewModel CurrentCall
        {
            get { return currentCall; }
            set
            {
                base.NotifyPropertyChanging("CurrentCall");
                currentCall = value;
                base.NotifyPropertyChanged("CurrentCall");
            }
        }

        /// <summary>
        /// With one recipient, the stored conversation for that contact value is reused, or created
        /// if there is none. With several, a group is created on the server first, and then the
        /// contacts, the conversation, its member list and its name are stored. The result is read
        /// from Conversations, which Conversations_CollectionChanged fills when the store adds a
        /// conversation.
        /// </summary>
        public async Task<ConversationViewModel> NewConversation(List<Contact> recipients, string title = null)
        {
            Conversation conv;
            if (recipients.Count == 1)
            {
                var c = recipients.First();
                if ((conv = await Models.Conversations.Instance.Get(c.ContactValue)) == null)
                {
                    conv = new Conversation(c.ContactValue, c.ContactType);
                    await Models.Conversations.Instance.Add(conv);
                }
            }
            else
            {
                // The default title joins the names with a comma and a space and drops the
                // trailing separator. Example: names X and Y give "X, Y, ", cut by two characters
                // to "X, Y". An empty recipient list also lands in this branch, and its empty
                // title passes the length check unchanged.
                if (title == null)
                {
                    title = "";
                    foreach (var c in recipients)
                    {
                        title += c.Name + ", ";
                    }

                    title = title.Length > 2 ? title.Substring(0, title.Length - 2) : title;
                }


                string groupId;
                // A server failure shows a message box and returns null before anything is stored
                // locally.
                try
                {
                    groupId = await Users.CreateGroup(recipients, title);
                }
                catch (Exception)
                {
                    MessageBox.Show("Could not create group");
                    return null;
                }


                // The server's group ID becomes the conversation's contact value, and so its key
                // in Conversations.
                conv = new Conversation(groupId, ContactType.CONTACT_TYPE_GROUP);

                var members = new List<GroupMember>();
                foreach (var c in recipients)
                {
                    await Contacts.Instance.Add(c);
                    members.Add(new GroupMember(conv.ContactValue, c.ContactValue, c.ContactType));
                }
                await Models.Conversations.Instance.Add(conv);
                await Models.Conversations.Instance.UpdateGroup(conv, members);
                await Contacts.Instance.SetName(conv.ContactValue, title);
            }

            return Conversations[conv.ContactValue];
        }

        /// <summary>
        /// Throws ArgumentException for anything but a group. Each invitee is invited on the
        /// server, saved as a contact and appended to the conversation's member list; the
        /// conversation is then added to the store again and its members updated. An exception from
        /// an invite propagates, so earlier invitees are already invited and saved but UpdateGroup
        /// is not reached.
        /// </summary>
        public async Task<ConversationViewModel> ConversationInviteMembers(Conversation conv, List<Contact> invitees)
        {
            if (conv.ContactType != ContactType.CONTACT_TYPE_GROUP)
                throw new ArgumentException("Cannot invite members to non-group conversation.");

            var members = conv.GroupMembers;
            foreach (var c in invitees)
            {
                await Users.InviteGroupMember(conv.ContactValue, c.ContactValue, c.ContactType);
                await Contacts.Instance.Add(c);
                members.Add(new GroupMember(conv.ContactValue, c.ContactValue, c.ContactType));
            }
            await Models.Conversations.Instance.Add(conv);
            await Models.Conversations.Instance.UpdateGroup(conv, members);

            return Conversations[conv.ContactValue];
        }

        /// <summary>
        /// First navigates the right pane to the messages page on the UI thread and waits for that
        /// to run. The thread is switched only when the requested contact differs from
        /// CurrentContact. Reopening the current contact only navigates, and null closes the
        /// thread.
        /// </summary>
        public async Task ShowConversation(string contactValue)
        {
            await Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (MainWindow.Instance.RightPane.Content != MainWindow.Pages.MessagesPage)
                {
                    MainWindow.Instance.RightPane.Navigate(MainWindow.Pages.MessagesPage);
                }
            }));

            if (CurrentContact == null || CurrentContact.ContactValue != contactValue)
            {
                if (contactValue != null)
                {
                    CurrentContact = await Contacts.Instance.Get(contactValue);
                    // The thread is emptied under its lock before anything else. LoadOlderMessages
                    // then starts from an empty thread and loads the newest page.
                    lock (messagesLock) Messages.Clear();
                    Conversation c = CurrentContact.Conversation;
                    // Unread items are marked read in the store, and the conversation entry is
                    // refreshed so that it reflects the read state.
                    if (c.UnreadCount > 0)
                    {
                        await Models.Conversations.Instance.MarkRead(c);
                        await this.Conversations[c.ContactValue].RefreshConversation();
                    }

                    // An HttpRequestException from the server fetch is ignored, and the thread
                    // keeps whatever was loaded.
                    try
                    {
                        await LoadOlderMessages(contactValue);
                    }
                    catch (HttpRequestException) { }
                }
                else
                {
                    CurrentContact = null;
                }
            }
        }

        private string conversationSearchFilter = "";
        /// <summary>
        /// Stored lower-cased and compared after lower-casing, so input differing only in case
        /// raises no notification. A null value throws at ToLower.
        /// </summary>
        public string ConversationSearchFilter
        {
            get { return conversationSearchFilter; }
            set
            {
                if (value.ToLower() != conversationSearchFilter)
                {
                    NotifyPropertyChanging("ConversationSearchFilter");
                    conversationSearchFilter = value.ToLower();
                    NotifyPropertyChanged("ConversationSearchFilter");
                }
            }
        }

        private string recentsSearchFilter = "";
        /// <summary>
        /// Follows the same lower-casing rule as ConversationSearchFilter.
        /// </summary>
        public string RecentsSearchFilter
        {
            get { return recentsSearchFilter; }
            set
            {
                if (value.ToLower() != recentsSearchFilter)
                {
                    NotifyPropertyChanging("RecentsSearchFilter");
                    recentsSearchFilter = value.ToLower();
                    NotifyPropertyChanged("RecentsSearchFilter");
                }
            }
        }

        public async Task DeleteConversation(Conversation conv)
        {
            // Delete on server
            try
            {
                // A group is left on the server before its thread is deleted there. Any server
                // exception is swallowed, and the local conversation is removed regardless.
                if (conv.ContactType == ContactType.CONTACT_TYPE_GROUP)
                    await Users.LeaveGroup(conv.ContactValue);
                await Messaging.Delete(conv.ContactValue);
            }
            catch (Exception) { }

            // Delete locally
            await Models.Conversations.Instance.Remove(conv);
        }

        #region Update Data Model
        /// <summary>
        /// Needs an open thread, because the message is addressed to CurrentContact. It is shown
        /// and queued at once. successCallback runs from the queue timer's handler after the send
        /// attempt, whether it succeeded or failed.
        /// </summary>
        public void SendTextMessage(string message, Action<MessageViewModel> successCallback)
        {
            Random rand = new Random(Guid.NewGuid().GetHashCode());
            // The ID is a random non-positive number, so the message can be keyed in Messages
            // until the server assigns the real ID. DeleteMessage treats an ID of 0 or more as
            // already on the server. Each Random gets its own seed, so two sends within the same
            // clock tick do not draw the same ID.
            int id = -Math.Abs(rand.Next()); // Generate negative random message id as filler
            Message msg = new Message(id, CurrentContact.ContactValue, CurrentContact.ContactType, true, MessageType.MESSAGE_TYPE_TEXT, DateTime.UtcNow, message);

            SendMessage(msg, successCallback);
        }

        /// <summary>
        /// Works like SendTextMessage, but the file path is passed as both content arguments and
        /// the contact type comes from the conversation. After a successful send,
        /// completeSendMessage copies the file under the server ID.
        /// </summary>
        public void SendImageMessage(string fileName, Action<MessageViewModel> successCallback = null)
        {
            Random rand = new Random(Guid.NewGuid().GetHashCode());
            int id = -Math.Abs(rand.Next()); // Generate negative random message id as filler
            Message msg = new Message(id, CurrentContact.ContactValue, CurrentContact.Conversation.ContactType, true, MessageType.MESSAGE_TYPE_IMAGE, DateTime.UtcNow, fileName, fileName);
            SendMessage(msg, successCallback);
        }

        /// <summary>
        /// Messages with a server ID are deleted on the server and then locally. If the server call
        /// throws, the message is kept. Unsent messages with a filler ID are deleted locally only.
        /// </summary>
        public async Task DeleteMessage(MessageViewModel item)
        {
            // Delete on server
            if (item.Message.ID >= 0)
            {
                try
                {
                    await Messaging.Delete(item.Message);

                    // Delete locally
                    await Models.Messages.Instance.Remove(item.Message);
                }
                catch (Exception) { }
            }
            else
            {
                await Models.Messages.Instance.Remove(item.Message);
            }
        }

        /// <summary>
        /// Stamps the message with the current time, removes its bubble and queues it again, so it
        /// comes back at its new time. It keeps its filler ID and SendFailed flag, which lets
        /// completeSendMessage delete the stored failed copy once the server accepts it. No
        /// callback is passed.
        /// </summary>
        public void ResendMessage(MessageViewModel item)
        {
            Message msg = item.Message;
            msg.Timestamp = DateTime.UtcNow;
            lock (messagesLock) Messages.Remove(item);
            SendMessage(msg);
        }
        #endregion

        #region Update ViewModel
        /// <summary>
        /// Pending sends with their callbacks. The lock on the queue itself also guards
        /// queueTimerActive.
        /// </summary>
        Queue<Tuple<Message, Action<MessageViewModel>>> sendQueue = new Queue<Tuple<Message, Action<MessageViewModel>>>();
        Timer queueTimer;
        bool queueTimerActive;

        /// <summary>
        /// Builds a serial send loop. Each tick stops the timer, takes one item, awaits its send
        /// and its callback, then restarts the timer. Sends therefore never overlap, follow queue
        /// order, and are spaced by at least 100 ms.
        /// </summary>
        private void initializeQueueSender()
        {
            queueTimer = new Timer(100);
            queueTimer.Elapsed += async (object sender, ElapsedEventArgs args) =>
            {
                queueTimer.Stop();

                Message msg;
                Action<MessageViewModel> successCallback;
                lock (sendQueue)
                {
                    // The queue is drained, so the timer stays stopped and queueTimerActive turns
                    // false. Until then it stays true, so SendMessage does not start a second send.
                    if (sendQueue.Count == 0) { queueTimerActive = false; return; }

                    var item = sendQueue.Dequeue();
                    msg = item.Item1;
                    successCallback = item.Item2;
                }

                var sent = await completeSendMessage(msg);
                if (successCallback != null)
                    successCallback(sent);

                queueTimer.Start();
            };
            // Starts idle; SendMessage starts the timer when an item is queued and the loop is not
            // running.
            queueTimer.Stop();
            queueTimerActive = false;
        }

        /// <summary>
        /// Sends one queued message and reconciles it with the thread and the store. On success the
        /// message takes the server's ID; on failure it keeps its filler ID and is flagged. Either
        /// way it is added to the store, the conversation entry is refreshed, and the bubble now
        /// keyed by the message's ID is returned.
        /// </summary>
        private async Task<MessageViewModel> completeSendMessage(Message msg)
        {
            long oldID = msg.ID;

            // Send message to server, replacing msg ID
            long newID = -1;
            try
            {
                newID = await Messaging.Send(msg);
            }
            catch (Exception) { }
            // newID stays -1 when Send throws, so an exception and a negative server result both
            // count as a failed send.
            if (newID < 0)
            {
                msg.SendFailed = true;
            }
            else
            {
                if (msg.SendFailed)
                {
                    // A resend: the failed copy stored under the filler ID gives way to the sent one.
                    using (var db = new RalriRixDataContext(trackWrites: true))
                    {
                        db.Messages.DeleteAllOnSubmit(db.Messages.Where(m => m.ID == oldID));
                        db.SubmitChanges();
                    }
                }
                msg.SendFailed = false;
                msg.ID = newID;

                // Move image from filler ID to new ID
                if (msg.Type == MessageType.MESSAGE_TYPE_IMAGE)
                {
                    // The copy is named after the server ID; for example, ID 4711 gives
                    // Images\4711.png under the app data folder. File.Copy does not overwrite, so
                    // an existing file of that name throws here. Content then points at the copy.
                    string baseFolder = System.IO.Path.Combine(AppInfo.Instance.AppDataFolder, "Images");
                    Directory.CreateDirectory(baseFolder);

                    string newFileName = System.IO.Path.Combine(baseFolder, newID + ".png");
                    File.Copy(msg.Content, newFileName);
                    msg.Content = newFileName;
                }
            }

            // Change message key, unless the thread was switched or the bubble deleted meanwhile
            if (this.Messages.ContainsKey(oldID)) this.Messages.RefreshKey(oldID);

            // Add this as a new local message, representing the copy returned from the server
            await Models.Messages.Instance.Add(msg, false);

            // Read under the message's current ID after the re-key above; after a failure the ID
            // is unchanged, so it is the filler ID.
            var ret = Messages[msg.ID];
            await Conversations[msg.ContactValue].RefreshConversation();

            return ret;
        }

        /// <summary>
        /// Shows the message in the thread at once, moves its conversation to the top of the list,
        /// and queues the real send. The bubble stays keyed by the filler ID until
        /// completeSendMessage re-keys it.
        /// </summary>
        private void SendMessage(Message msg, Action<MessageViewModel> successCallback = null)
        {
            MessageViewModel mvm = new MessageViewModel(msg, null) { Contact = CurrentContact };
            lock (messagesLock)
            {
                Messages.Add(mvm);
            }

            // Move the conversation to the top
            lock (conversationsLock)
            {
                // Index 0 means the conversation is already on top, so no move is needed.
                int index = Conversations.IndexOf(Conversations[msg.ContactValue]);
                if (index != 0)
                    Conversations.Move(index, 0);
            }

            lock (sendQueue)
            {
                sendQueue.Enqueue(new Tuple<Message, Action<MessageViewModel>>(msg, successCallback));
                // The timer is started only when the loop is idle; a running loop picks up the new
                // item on its next tick.
                if (!queueTimerActive)
                {
                    queueTimerActive = true;
                    queueTimer.Start();
                }
            }
        }
        #endregion

        /// <summary>
        /// Refreshes from the server first. Then, one contact after another, fetches up to
        /// MessageLoadLimit of the newest messages (null start) for each contact that has no stored
        /// messages.
        /// </summary>
        public async Task InitialLoad()
        {
            await Messaging.Refresh();

            int limit = AppInfo.Instance.MessageLoadLimit;
            List<Contact> contacts = Contacts.Instance.List();
            foreach (var c in contacts)
            {
                // Load messages from server for contacts without local messages
                if (!await Models.Messages.Instance.Any(m => m.ContactValue == c.ContactValue))
                    await Messaging.LoadOlderMessages(c.ContactValue, null, limit);
            }
        }

        /// <summary>
        /// Loads the page older than the first item in the thread. Stored messages and calls are
        /// used when this contact is open and the store has any. Otherwise the page is fetched from
        /// the server. The return value counts the messages and calls of the page.
        /// </summary>
        public async Task<int> LoadOlderMessages(string contactValue)
        {
            // The thread's first item is its oldest, so its timestamp bounds the page; an empty
            // thread gives a null start. The last item of each stored list is taken as its oldest,
            // so both lists are read newest first.
            int limit = AppInfo.Instance.MessageLoadLimit;
            MessageViewModel oldestMessage = Messages.FirstOrDefault();
            DateTime? start = oldestMessage?.Timestamp;
            List<Message> oldMessages = Conversation.GetMessages(contactValue, limit, start);
            List<MyCall> oldCalls = Conversation.GetCalls(contactValue, limit, start);
            Message oldestMessageInConv = oldMessages.LastOrDefault();
            MyCall oldestCallInConv = oldCalls.LastOrDefault();
            // A full list may go on further back, so both lists stop at the later of the full
            // lists' oldest items, and the next page starts where this one ends.
            DateTime cutoff = DateTime.MinValue;
            // Example with limit 50: 50 messages reaching back to 10:00 and 12 calls reaching back
            // to 08:00 give a cutoff of 10:00, so calls before 10:00 wait for a later page. When
            // both lists are full, with oldest message 10:00 and oldest call 11:00, the cutoff is
            // 11:00. If neither list is full, the cutoff stays MinValue and everything is kept.
            if (oldMessages.Count == limit) cutoff = oldestMessageInConv.Timestamp;
            if (oldCalls.Count == limit && oldestCallInConv.Timestamp > cutoff) cutoff = oldestCallInConv.Timestamp;
            oldMessages.RemoveAll(m => m.Timestamp < cutoff);
            oldCalls.RemoveAll(c => c.Timestamp < cutoff);

            // Add messages from DB to current messages
            if (CurrentContact != null && CurrentContact.ContactValue == contactValue)
            {
                // When the store has nothing for this page, or another contact is open, the page
                // comes from the server below instead.
                if (oldMessages.Any() || oldCalls.Any())
                {
                    lock (messagesLock)
                    {
                        // Messages arrive newest first, so inserting each one at index 0 leaves
                        // the thread ascending. Each new item's Next is the item it pushed down,
                        // which is its successor in time.
                        foreach (var msg in oldMessages)
                        {
                            MessageViewModel mvm = new MessageViewModel(msg) { Contact = CurrentContact };
                            var second = Messages.FirstOrDefault();
                            Messages.Insert(0, mvm);
                            mvm.Next = second;
                        }
                        // Calls are merged by binary search on timestamp and spliced into the Next
                        // chain between their neighbours. ElementAtOrDefault gives null past
                        // either end, including at index -1.
                        foreach (var call in oldCalls)
                        {
                            MessageViewModel mvm = new MessageViewModel(call) { Contact = CurrentContact };
                            int index = GetSortedIndex(Messages, mv => mv.Timestamp, mvm);
                            var prev = Messages.ElementAtOrDefault(index - 1);
                            if (prev != null) prev.Next = mvm;
                            var next = Messages.ElementAtOrDefault(index);
                            Messages.Insert(index, mvm);
                            mvm.Next = next;
                        }
                    }

                    return oldMessages.Count + oldCalls.Count;
                }
            }

            // Load from server
            Message start_msg = Messages.FirstOrDefault(mvm => mvm.Message != null)?.Message;
            return await Messaging.LoadOlderMessages(contactValue, start_msg, limit);
        }

        #region GUI Triggers
        /// <summary>
        /// Counts as call history: call and voicemail messages, plus incoming text messages whose
        /// content starts with "Missed call from " followed by at least one more character.
        /// </summary>
        bool IsCallHistoryMessage(Message msg)
        {
            return msg.Type == MessageType.MESSAGE_TYPE_CALL ||
                       msg.Type == MessageType.MESSAGE_TYPE_VOICEMAIL ||
                       (msg.Type == MessageType.MESSAGE_TYPE_TEXT &&
                       !msg.IsOutgoing &&
                       System.Text.RegularExpressions.Regex.IsMatch(msg.Content, "^Missed call from .+"));
        }

        /// <summary>
        /// Upper-bound binary search over a list sorted ascending by key. It returns the index just
        /// past every element whose key is less than or equal to the item's, so an item with an
        /// equal key goes after the existing ones. Example with keys [1, 3, 3, 5] and item 3:
        /// middle 2 holds 3, so start becomes 3; middle 3 holds 5, so end becomes 3; the result is
        /// 3. An empty list gives 0.
        /// </summary>
        public int GetSortedIndex<T, TKey>(IList<T> list, Func<T, TKey> keySelector, T item) where TKey : IComparable<TKey>
        {
            int start = 0, end = list.Count;

            TKey itemValue = keySelector(item);

            while (start < end)
            {
                var middle = start + (end - start) / 2;
                var midVal = keySelector(list[middle]);
                var compared = midVal.CompareTo(itemValue);
                if (compared <= 0)
                    start = middle + 1; // try the next element
                else if (compared > 0)
                    end = middle; // try the previous element
            }
            return start;
        }

        /// <summary>
        /// Mirror for lists sorted descending: returns the index past every element whose key is
        /// greater than or equal to the item's. Example with keys [9, 5, 5, 2] and item 5: middle 2
        /// holds 5, so start becomes 3; middle 3 holds 2, so end becomes 3; the new 5 lands at
        /// index 3.
        /// </summary>
        public int GetReverseSortedIndex<T, TKey>(IList<T> list, Func<T, TKey> keySelector, T item) where TKey : IComparable<TKey>
        {
            int start = 0, end = list.Count;

            TKey itemValue = keySelector(item);

            while (start < end)
            {
                var middle = start + (end - start) / 2;
                var midVal = keySelector(list[middle]);
                var compared = midVal.CompareTo(itemValue);
                if (compared >= 0)
                    start = middle + 1; // try the next element
                else if (compared < 0)
                    end = middle; // try the previous element
            }
            return start;
        }

        /// <summary>
        /// For the open contact, CurrentContact keeps its identity and takes the new fields through
        /// Copy. Every bubble and the conversation entry receive the passed object itself. A
        /// contact that is neither open nor listed changes nothing.
        /// </summary>
        public void RefreshContact(Contact c)
        {
            if (CurrentContact != null && CurrentContact.ContactValue == c.ContactValue)
            {
                CurrentContact.Copy(c);
                foreach (var m in this.Messages)
                    m.Contact = c;
            }
            if (this.Conversations.ContainsKey(c.ContactValue))
                this.Conversations[c.ContactValue].Contact = c;
        }

        /// <summary>
        /// Mirrors store changes on messages into the open thread, the call history and the
        /// conversation order. Nothing happens while no thread is open; Add, Remove and Replace are
        /// handled, and any other action throws.
        /// </summary>
        async Task Messages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (CurrentContact != null)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    List<string> newLatestAdded = new List<string>();
                    List<Message> newMessagesToAdd = new List<Message>();
                    List<Message> newCallsToAdd = new List<Message>();
                    foreach (Message msg in e.NewItems)
                    {
                        // Skips the single outgoing message already on screen. SendMessage
                        // inserted its bubble, and completeSendMessage re-keyed it before adding
                        // it to the store, so the lookup by ID finds it.
                        if (msg.IsOutgoing && e.NewItems.Count == 1 && Messages[msg.ID] != null) continue;

                        // A message at or after its conversation's latest time marks that
                        // conversation for reordering, each contact at most once.
                        if (msg.Timestamp >= msg.Conversation.LatestMessageTime && newLatestAdded.SingleOrDefault(c => c == msg.ContactValue) == null)
                            newLatestAdded.Add(msg.ContactValue);

                        if (msg.ContactValue == CurrentContact.ContactValue)
                            newMessagesToAdd.Add(msg);
                        // Call-history messages join Calls for any contact, unless an entry with
                        // that ID is already listed.
                        if (IsCallHistoryMessage(msg) && Calls[msg.ID] == null)
                            newCallsToAdd.Add(msg);
                    }
                    if (CurrentContact != null &&
                        newMessagesToAdd.Count > 0 &&
                        newMessagesToAdd.FirstOrDefault().ContactValue == CurrentContact.ContactValue)
                    {
                        // Each message is merged into the ascending thread. The upper-bound index
                        // puts it after items with the same timestamp, and it takes over its
                        // predecessor's Next link. At index 0 it links to the former first item
                        // instead.
                        foreach (var msg in newMessagesToAdd)
                        {
                            MessageViewModel mvm = new MessageViewModel(msg) { Contact = CurrentContact };
                            int index;
                            lock (messagesLock)
                            {
                                index = GetSortedIndex(Messages, mv => mv.Timestamp, mvm);
                                Messages.Insert(index, mvm);
                                if (index > 0)
                                {
                                    var prev = Messages.ElementAtOrDefault(index - 1);
                                    mvm.Next = prev.Next;
                                    prev.Next = mvm;
                                }
                                else mvm.Next = Messages.ElementAtOrDefault(index + 1);
                            }
                        }
                    }
                    // Calls stays newest first, so the descending search is used.
                    foreach (var call in newCallsToAdd)
                    {
                        var mvm = new MessageViewModel(call) { Contact = call.Contact };
                        int index;
                        lock (callsLock)
                        {
                            index = GetReverseSortedIndex(Calls, mv => mv.Timestamp, mvm);
                            Calls.Insert(index, mvm);
                        }
                    }
                    foreach (var cvmContact in newLatestAdded)
                    {
                        var cvm = Conversations[cvmContact];
                        if (cvm != null)
                        {
                            await cvm.RefreshConversation();
                            lock (conversationsLock)
                            {
                                // The entry moves to just before the first conversation older than
                                // it. Example: with times [9, 7, 5, 3] and this entry, refreshed
                                // to 8, at index 3, the first older one is at index 1, so Move(3,
                                // 1) gives [9, 8, 7, 5]. When the entry moves down, the target
                                // drops by one because removing it shifts later items up. With no
                                // older conversation, the last index is the target before that
                                // adjustment.
                                int oldLoc = Conversations.IndexOf(cvm);
                                int newLoc = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.LatestMessageTime < cvm.LatestMessageTime));
                                newLoc = newLoc == -1 ? Conversations.Count - 1 : newLoc;
                                if (oldLoc < newLoc) newLoc--;
                                if (oldLoc != newLoc) Conversations.Move(oldLoc, newLoc);
                            }
                        }
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    // Before removing the item, its predecessor is relinked past it so the Next
                    // chain stays whole. An item older than the loaded page is not in the thread.
                    foreach (Message msg in e.OldItems)
                    {
                        if (msg.ContactValue == CurrentContact.ContactValue && Messages[msg.ID] != null)
                        {
                            var old = Messages[msg.ID];
                            var prev = Messages.ElementAtOrDefault(Messages.IndexOf(old) - 1);
                            if (prev != null) prev.Next = old.Next;
                            lock (messagesLock) Messages.Remove(old);
                        }
                        if (IsCallHistoryMessage(msg))
                        {
                            var oldCall = Calls[msg.ID];
                            if (oldCall != null) lock (callsLock) Calls.Remove(oldCall);
                        }
                        // The entry shows what is now the conversation's latest message.
                        var cvm = Conversations[msg.ContactValue];
                        if (cvm != null) await cvm.RefreshConversation();
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    // Old and new items are paired by position. A call-history message updates its
                    // Calls entry in place, or is inserted newest first if absent. For the open
                    // thread, the bubble takes the new message or, if absent, is merged by time
                    // into the thread and its Next chain.
                    List<string> newestAdded = new List<string>();
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        Message msg = (Message)e.OldItems[i];
                        Message newMsg = (Message)e.NewItems[i];
                        if (IsCallHistoryMessage(newMsg))
                        {
                            var oldMvm = Calls[msg.ID];
                            if (oldMvm != null)
                            {
                                oldMvm.Message = newMsg;
                            }
                            else
                            {
                                var newMvm = new MessageViewModel(newMsg) { Contact = newMsg.Contact };
                                lock (callsLock)
                                {
                                    var index = GetReverseSortedIndex(Calls, mv => mv.Timestamp, newMvm);
                                    Calls.Insert(index, newMvm);
                                }
                            }
                        }
                        if (msg.ContactValue == CurrentContact.ContactValue)
                        {
                            // Only a time strictly later than the conversation's latest triggers a
                            // reorder here, unlike the at-or-after test for added messages.
                            if (newMsg.Timestamp > newMsg.Conversation.LatestMessageTime && newestAdded.SingleOrDefault(c => c == newMsg.ContactValue) == null)
                                newestAdded.Add(newMsg.ContactValue);

                            var old = Messages[msg.ID];
                            if (old != null)
                            {
                                old.Message = newMsg;
                            }
                            else
                            {
                                var newMvm = new MessageViewModel(newMsg) { Contact = CurrentContact };
                                lock (messagesLock)
                                {
                                    var index = GetSortedIndex(Messages, mv => mv.Timestamp, newMvm);
                                    Messages.Insert(index, newMvm);
                                    var prev = Messages.ElementAtOrDefault(index - 1);
                                    if (prev != null)
                                    {
                                        newMvm.Next = prev.Next;
                                        prev.Next = newMvm;
                                    }
                                    else
                                        newMvm.Next = Messages.ElementAtOrDefault(index + 1);
                                }
                            }
                        }
                    }
                    // Reorders each marked conversation the same way as for added messages:
                    // refresh first, then move before the first older entry.
                    foreach (var contactValue in newestAdded)
                    {
                        var cvm = Conversations[contactValue];
                        if (cvm != null)
                        {
                            await cvm.RefreshConversation();
                            lock (conversationsLock)
                            {
                                int oldLoc = Conversations.IndexOf(cvm);
                                int newLoc = Conversations.IndexOf(Conversations.FirstOrDefault(c => c.LatestMessageTime < cvm.LatestMessageTime));
                                newLoc = newLoc == -1 ? Conversations.Count - 1 : newLoc;
                                if (oldLoc < newLoc) newLoc--;
                                if (oldLoc != newLoc) Conversations.Move(oldLoc, newLoc);
                            }
                        }
                    }
                }
                else
                    throw new Exception("Unsupported action: " + e.Action);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Counterpart of Messages_CollectionChanged for the call store; a call appears both as a
        /// bubble in the thread and in the call history. Nothing happens while no thread is open,
        /// and actions other than Add, Remove and Replace throw.
        /// </summary>
        private async void Calls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (CurrentContact != null)
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    List<string> newLatestAdded = new List<string>();
                    List<MyCall> newMessagesToAdd = new List<MyCall>();
                    List<MyCall> newCallsToAdd = new List<MyCall>();
                    foreach (MyCall call in e.NewItems)
                    {
                        // A call already in the thread under its ID is neither merged again nor
                        // counted for reordering.
                        if (Messages[call.ID] == null)
                        {
                            if (call.Timestamp >= call.Conversation.LatestMessageTime && newLatestAdded.SingleOrDefault(c => c == call.ContactValue) == null)
                                newLatestAdded.Add(call.ContactValue);

                            if (call.ContactValue == CurrentContact.ContactValue)
                                newMessagesToAdd.Add(call);
                        }
                        if (Calls[call.ID] == null)
                            newCallsToAdd.Add(call);
                    }
                    if (CurrentContact != null &&
                        newMessagesToAdd.Count > 0 &&
                        newMessagesToAdd.FirstOrDefault().ContactValue == CurrentContact.ContactValue)
                    {
                        // Calls merge into the ascending thread and its Next chain exactly as new
                        // messages do.
                        foreach (var call in newMessagesToAdd)
                        {
                            MessageViewModel mvm = new MessageViewModel(call) { Contact = CurrentContact };
                            int index;
                            lock (messagesLock)
                            {
                                index = GetSortedIndex(Messages, mv => mv.Timestamp, mvm);
                                Messages.Insert(index, mvm);
                                if (index > 0)
                                {
                                    var prev = Messages.ElementAtOrDefault(index - 1);
                                    mvm.Next = prev.Next;
                                    prev.Next = mvm;
                                }
                                else mvm.Next = Messages.ElementAtOrDefault(index + 1);
                            }
                        }
                        // New calls join the call history at their position in its newest-first
                        // order.
                        foreach (var call in newCallsToAdd)
                        {
                            var mvm = new MessageViewModel(call) { Contact = call.Contact };
                            int index;
                            lock (callsLock)
                            {
                                index = GetReverseSortedIndex(Calls, mv => mv.Timestamp, mvm);
                                Calls.Insert(index, mvm);
                            }
                        }
                    }
                    // A conversation with a newer call moves straight to the top and is then
                    // refreshed; unlike the message handler, it is not compared with other
                    // entries.
                    foreach (var cvmContact in newLatestAdded)
                    {
                        ConversationViewModel cvm;
                        lock (conversationsLock)
                        {
                            cvm = Conversations[cvmContact];
                            int oldLoc = Conversations.IndexOf(cvm);
                            if (oldLoc != 0) Conversations.Move(oldLoc, 0);
                        }
                        await cvm.RefreshConversation();
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    // Each removed call leaves the thread, with its predecessor relinked past it,
                    // and then leaves the call history.
                    foreach (MyCall call in e.OldItems)
                    {
                        if (call.ContactValue == CurrentContact.ContactValue && Messages[call.ID] != null)
                        {
                            var oldMessage = Messages[call.ID];
                            var prev = Messages.ElementAtOrDefault(Messages.IndexOf(oldMessage) - 1);
                            if (prev != null) prev.Next = oldMessage.Next;
                            lock (messagesLock) Messages.Remove(oldMessage);
                        }
                        var old = Calls[call.ID];
                        lock (callsLock) Calls.Remove(old);
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    // Old and new calls are paired by position. The call-history entry takes the
                    // new call, or a new entry is inserted newest first. For the open thread, the
                    // bubble is updated or merged in by time.
                    List<string> newestAdded = new List<string>();
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        MyCall call = (MyCall)e.OldItems[i];
                        MyCall newCall = (MyCall)e.NewItems[i];
                        var oldMvm = Calls[call.ID];
                        if (oldMvm != null)
                        {
                            oldMvm.Call = newCall;
                        }
                        else
                        {
                            var newMvm = new MessageViewModel(newCall);
                            newMvm.Contact = newCall.Contact;
                            lock (callsLock)
                            {
                                var index = GetReverseSortedIndex(Calls, mv => mv.Timestamp, newMvm);
                                Calls.Insert(index, newMvm);
                            }
                        }

                        if (call.ContactValue == CurrentContact.ContactValue)
                        {
                            var oldMessage = Messages[call.ID];
                            if (newCall.Timestamp > newCall.Conversation.LatestMessageTime && newestAdded.SingleOrDefault(c => c == newCall.ContactValue) == null)
                                newestAdded.Add(newCall.ContactValue);

                            if (oldMessage != null)
                            {
                                oldMessage.Call = newCall;
                            }
                            else
                            {
                                var newMvm = new MessageViewModel(newCall);
                                newMvm.Contact = CurrentContact;
                                lock (messagesLock)
                                {
                                    var index = GetSortedIndex(Messages, mv => mv.Timestamp, newMvm);
                                    Messages.Insert(index, newMvm);
                                    var prev = Messages.ElementAtOrDefault(index - 1);
                                    if (prev != null)
                                    {
                                        newMvm.Next = prev.Next;
                                        prev.Next = newMvm;
                                    }
                                    else
                                        newMvm.Next = Messages.ElementAtOrDefault(index + 1);
                                }
                            }
                        }
                    }
                    // Conversations with a later call move to the top and are then refreshed.
                    foreach (var contactValue in newestAdded)
                    {
                        ConversationViewModel cvm;
                        lock (conversationsLock)
                        {
                            cvm = Conversations[contactValue];
                            int oldLoc = Conversations.IndexOf(cvm);
                            if (oldLoc != 0) Conversations.Move(oldLoc, 0);
                        }
                        await cvm.RefreshConversation();
                    }
                }
                else
                    throw new Exception("Unsupported action: " + e.Action);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Mirrors the conversation store into Conversations. Unlike the message and call handlers,
        /// it runs whether or not a thread is open; Add, Replace and Remove are handled, and other
        /// actions throw.
        /// </summary>
        private async Task Conversations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Conversation conv in e.NewItems)
                {
                    // Each new entry is refreshed before insertion and placed newest first by its
                    // conversation's latest message time. UnreadConversations is announced when
                    // the conversation has unread items.
                    var cvm = new ConversationViewModel(conv);
                    await cvm.RefreshConversation();
                    lock (conversationsLock)
                        this.Conversations.Insert(GetReverseSortedIndex(Conversations, c => c.Conversation.LatestMessageTime, cvm), cvm);
                    if (conv.UnreadCount > 0)
                        NotifyPropertyChanged("UnreadConversations");
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                // Pairs old and new items only up to the shorter list; one no longer listed (a
                // conversation removed meanwhile) is skipped.
                for (int i = 0; i < e.OldItems.Count && i < e.NewItems.Count; i++)
                {
                    var old = Conversations[((Conversation)e.OldItems[i]).ContactValue];
                    if (old != null) old.Conversation = (Conversation)e.NewItems[i];
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Conversation conv in e.OldItems)
                {
                    ConversationViewModel cvm = Conversations[conv.ContactValue];
                    // A second delete of a conversation that is already gone finds nothing.
                    if (cvm == null) continue;
                    lock (conversationsLock)
                        Conversations.Remove(cvm);
                    // The store deleted the conversation's messages and calls with it.
                    lock (callsLock)
                        foreach (var old in Calls.Where(c => c.ContactValue == conv.ContactValue).ToList())
                            Calls.Remove(old);
                    // The removed conversation's unread count decides whether UnreadConversations
                    // is announced.
                    if (cvm.Conversation.UnreadCount > 0)
                        NotifyPropertyChanged("UnreadConversations");
                }
            }
            else
                throw new Exception("Unsupported action: " + e.Action);
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Created when the class is first used, which runs the constructor and its event
        /// subscriptions at that point.
        /// </summary>
        private static MessagingViewModel instance = new MessagingViewModel();

        public static MessagingViewModel Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Fills the conversation list newest first and builds the call history: call-history
        /// messages and calls together, sorted newest first, and then cut to CallLoadLimit. Both
        /// lists are refilled from the store, so a second run (after a sign-in) lists each once.
        /// </summary>
        public async Task Initialize()
        {
            lock (conversationsLock) Conversations.Clear();
            lock (callsLock) Calls.Clear();
            // The store list is sorted newest first here, so plain appends keep the order that
            // GetReverseSortedIndex expects for later inserts.
            foreach (ConversationViewModel cvm in Models.Conversations.Instance.List().OrderByDescending(c => c.LatestMessageTime).Select(c => new ConversationViewModel(c)))
            {
                await cvm.RefreshConversation();
                // Each entry is refreshed before it is added, one conversation at a time.
                Conversations.Add(cvm);
            }

            // Call history messages
            IEnumerable<MessageViewModel> messageHistory = Models.Messages.Instance.List(IsCallHistoryMessage).Select(m => new MessageViewModel(m) { Contact = m.Contact });
            // Calls
            IEnumerable<MessageViewModel> calls = Models.Calls.Instance.List().Select(c => new MessageViewModel(c) { Contact = c.Contact });

            // Add messages and calls newest first
            foreach (var msg in messageHistory.Concat(calls).OrderByDescending(mvm => mvm.Timestamp).Take(AppInfo.Instance.CallLoadLimit))
                Calls.Add(msg);
        }
        #endregion
    }
}
