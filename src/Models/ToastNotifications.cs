/*
 * Routes pushed events, incoming chat messages and incoming calls to the toast window and to
 * sounds. One lazily created instance subscribes to call and message events when it is built and
 * binds handlers for the "new_message" and "alert" push events. SetBrowser exposes that instance
 * to script in a local HTML page, and NotificationReceived hands each event's JSON to the handler
 * bound under its name. All window and player work is posted to the WPF dispatcher, and the
 * message sound and the ringtone share one MediaPlayer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using RalriRix.Views;
using Newtonsoft.Json;
using System.Windows.Media;
using System.Windows;
using RalriRix.API;
using RalriRix.Calling;

namespace RalriRix.Models
{
    /// <summary>
    /// ComVisible lets script in the hosted page reach the public members once this object is set
    /// as ObjectForScripting.
    /// </summary>
    [ComVisible(true), PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class ToastNotifications
    {
        private static ToastNotifications instance;

        /// <summary>
        /// Holds at most one handler per event name, because BindToEvent refuses to replace one.
        /// </summary>
        private Dictionary<string, Action<string>> pushHandlers;

        /// <summary>
        /// The message sound and the ringtone share this player, so each Open replaces whatever it
        /// was playing.
        /// </summary>
        private MediaPlayer mediaPlayer;

        /// <summary>
        /// The first access runs the constructor, which subscribes to the call and message events
        /// and binds two push handlers.
        /// </summary>
        public static ToastNotifications Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ToastNotifications();
                }
                return instance;
            }
        }

        public static Views.ToastNotifications notificationsWindow = new Views.ToastNotifications();

        /// <summary>
        /// Public so script can call it through ObjectForScripting. Names with no bound handler are
        /// ignored without error.
        /// </summary>
        public void NotificationReceived(string name, string data)
        {
            if (pushHandlers.ContainsKey(name))
            {
                pushHandlers[name](data);
            }
        }

        /// <summary>
        /// A duplicate name throws ArgumentException, so "new_message" and "alert" cannot be bound
        /// again after the constructor.
        /// </summary>
        public void BindToEvent(string eventName, Action<string> handler)
        {
            if (pushHandlers.ContainsKey(eventName))
            {
                throw new ArgumentException("Handler for " + eventName + " already exists!");
            }
            else
            {
                pushHandlers[eventName] = handler;
            }
        }

        public void SetBrowser(WebBrowser browser)
        {
            browser.ObjectForScripting = this;
            // This is attached before Navigate so the first load is caught, and it runs again on
            // every later load. The channel is "notifications" followed by the session ID.
            browser.LoadCompleted += (o, e) =>
            {
                browser.InvokeScript("subscribe", "notifications" + AppInfo.Instance.SessionID, AppInfo.Instance.PusherClientID);
            };

            // The page must sit beside the executing assembly.
            string thePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PushNotifications.html");
            browser.Navigate(new Uri("file://" + thePath));
        }

        public async Task AddNotification(Views.Notification notification)
        {
            // Awaiting the dispatcher operation waits until the window has been changed on the UI
            // thread.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                notificationsWindow.AddNotification(notification);
            }));
        }

        public async Task RemoveNotification(Views.Notification notification)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                notificationsWindow.RemoveNotification(notification);
            }));
        }

        private ToastNotifications()
        {
            mediaPlayer = new MediaPlayer();
            pushHandlers = new Dictionary<string, Action<string>>();

            Calling.Calling.Instance.OnCallReceived += Calls_OnCallReceived;
            API.Messaging.OnMessageReceived += Messaging_OnMessageReceived;

            // Here the payload only triggers a refresh. The title and message it carries are
            // parsed but not shown.
            this.BindToEvent("new_message", async data =>
            {
                dynamic json = JsonConvert.DeserializeObject(data);
                string title = (string)json.title;
                string message = (string)json.message;

                await API.Messaging.Refresh();
            });

            this.BindToEvent("alert", async data =>
            {
                dynamic json = JsonConvert.DeserializeObject(data);
                string title = (string)json.title;
                string message = (string)json.message;

                // An alert belongs to no conversation: its title stands where a contact's name does.
                await AddNotification(new Views.Notification(new Contact() { Name = title }, message));
            });
        }

        private async void Messaging_OnMessageReceived(Message sender, EventArgs args)
        {
            // System messages carry JSON, while other messages carry their content as plain text.
            if (sender.Type == MessageType.MESSAGE_TYPE_SYSTEM)
            {
                // A system message's Content is JSON, and its "string" field is what the toast
                // shows.
                dynamic json = JsonConvert.DeserializeObject(sender.Content);

                await ToastNotifications.Instance.AddNotification(new Views.Notification(sender.Contact, (string)json["string"]));
            }
            else
            {
                ToastNotifications.Instance.AddNotification(new Views.Notification(sender.Contact, sender.Content));
            }

            // The sound is posted after the toast, and on the UI thread, because the player was
            // created there.
            if (AppInfo.Instance.PlayNotificationSound)
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mediaPlayer.Open(AppInfo.Instance.NotificationSound.Location);
                    mediaPlayer.Play();
                }));
            }
        }

        private async void Calls_OnCallReceived(ActiveCall sender, EventArgs args)
        {
            // The call window is created and shown on the dispatcher thread, since a WPF window
            // belongs to the thread that creates it.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                IncomingCallNotification notif = new IncomingCallNotification();
                notif.Show();
            }));

            // The ringtone reuses the shared player, so it cuts off any message sound that is
            // still playing.
            if (AppInfo.Instance.PlayRingtone)
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mediaPlayer.Open(AppInfo.Instance.Ringtone.Location);
                    mediaPlayer.Play();
                }));
            }
        }
    }
}
