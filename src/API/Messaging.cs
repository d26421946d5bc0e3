using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RalriRix.Models;

namespace RalriRix.API
{
    /// <summary>
    /// Static wrappers over the user's messages on the web API. Every call requires a ready
    /// account and builds its URL from the URL-encoded username. Messages travel as JSON through
    /// the JsonProperty names of Models.Message.
    /// </summary>
    class Messaging : APIBase
    {
        //
        // Events
        //
        public delegate void MessageReceivedHandler(Message sender, EventArgs args);
        public static event MessageReceivedHandler OnMessageReceived;

        public delegate void MessageSentHandler(Message sender, EventArgs args);
        public static event MessageSentHandler OnMessageSent;

        public delegate void MessageDeletedHandler(Message sender, EventArgs args);
        public static event MessageDeletedHandler OnMessageDeleted;

        public delegate void ConversationDeletedHandler(string sender, EventArgs args);
        public static event ConversationDeletedHandler OnConversationDeleted;

        private static string UserURL()
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            return "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username);
        }

        private static string ConversationURL(string contactValue)
        {
            return UserURL() + "/conversations/" + WebUtility.UrlEncode(Utilities.FormatContactValueForAPI(contactValue));
        }

        private static async Task<List<Message>> ReadMessages(HttpResponseMessage response)
        {
            string json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<Message>>(json);
        }

        //
        // Get the messages and announcements that arrived since the latest stored ones
        //
        public static async Task Refresh()
        {
            string url = UserURL();

            var messageParameters = new Dictionary<string, string>();
            messageParameters["start_message_id"] = Messages.Instance.GetLatestMessageID().ToString();
            List<Message> messages = await ReadMessages(await GET(url + "/messages", messageParameters));

            var announcementParameters = new Dictionary<string, string>();
            announcementParameters["start_announcement_id"] = AppInfo.Instance.LatestAnnouncementID.ToString();
            List<Message> announcements = await ReadMessages(await GET(url + "/announcements", announcementParameters));

            if (messages.Count > 0)
            {
                await Messages.Instance.Add(messages);
            }

            // Announcements are fetched from their own start ID, so they leave the latest message ID
            // alone and move the latest announcement ID instead.
            if (announcements.Count > 0)
            {
                await Messages.Instance.Add(announcements, false);
                AppInfo.Instance.LatestAnnouncementID = (int)announcements.Max(a => a.ID);
            }

            // Read is always true for outgoing messages, so this announces unread incoming ones.
            foreach (Message message in messages.Concat(announcements).Where(m => !m.Read))
            {
                OnMessageReceived?.Invoke(message, new EventArgs());
            }
        }

        //
        // Mark every message of a conversation read
        //
        public static async Task MarkRead(Conversation conversation)
        {
            string postData = JsonConvert.SerializeObject(new Dictionary<string, object>() { { "read", true } });
            HttpResponseMessage response = await PATCH(ConversationURL(conversation.ContactValue), null, postData);
            response.EnsureSuccessStatusCode();
        }

        //
        // Send a message and return the ID the service gave it
        //
        public static async Task<long> Send(Message message)
        {
            string url = UserURL() + "/messages";
            HttpResponseMessage response;

            if (message.Type == MessageType.MESSAGE_TYPE_IMAGE)
            {
                // The image travels as the raw body, so its fields go into the query string.
                var parameters = new Dictionary<string, string>();
                parameters["contact_value"] = Utilities.FormatContactValueForAPI(message.ContactValue);
                parameters["contact_type"] = ((int)message.ContactType).ToString();
                parameters["message_type"] = ((int)message.Type).ToString();
                response = await POST(url, parameters, "", File.ReadAllBytes(message.Content));
            }
            else
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["contact_value"] = Utilities.FormatContactValueForAPI(message.ContactValue);
                parameters["contact_type"] = (int)message.ContactType;
                parameters["message_type"] = (int)message.Type;
                parameters["message"] = message.Content;
                response = await POST(url, null, JsonConvert.SerializeObject(parameters));
            }
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync();
            dynamic data = JsonConvert.DeserializeObject(json);

            OnMessageSent?.Invoke(message, new EventArgs());
            return (long)data.id;
        }

        //
        // Delete one message
        //
        public static async Task Delete(Message message)
        {
            HttpResponseMessage response = await DELETE(UserURL() + "/messages/" + message.ID);
            response.EnsureSuccessStatusCode();

            OnMessageDeleted?.Invoke(message, new EventArgs());
        }

        //
        // Delete a whole conversation
        //
        public static async Task Delete(string contactValue)
        {
            HttpResponseMessage response = await DELETE(ConversationURL(contactValue));
            response.EnsureSuccessStatusCode();

            OnConversationDeleted?.Invoke(contactValue, new EventArgs());
        }

        //
        // Store up to limit messages of a conversation older than start (the newest when start is
        // null) and return how many came
        //
        public static async Task<int> LoadOlderMessages(string contactValue, Message start, int limit)
        {
            var parameters = new Dictionary<string, string>();
            parameters["limit"] = limit.ToString();
            if (start != null)
            {
                parameters["start_message_id"] = start.ID.ToString();
            }

            List<Message> messages = await ReadMessages(await GET(ConversationURL(contactValue) + "/messages", parameters));
            if (messages.Count > 0)
            {
                await Messages.Instance.Add(messages, false);
            }
            return messages.Count;
        }

        public static Task DownloadImage(Message message)
        {
            return DownloadMedia(message, "Images", ".png");
        }

        public static Task DownloadVoicemail(Message message)
        {
            return DownloadMedia(message, "Voicemail", ".wav");
        }

        /// <summary>
        /// Saves the file that the message's content points to as folder/ID.extension under the
        /// app data folder, and points the content at that copy. Content that is already a local
        /// file, or a download that fails, is left as it is.
        /// </summary>
        private static async Task DownloadMedia(Message message, string folderName, string defaultExtension)
        {
            Uri uri;
            if (!Uri.TryCreate(message.Content, UriKind.Absolute, out uri) || uri.IsFile)
            {
                return;
            }

            string folder = Path.Combine(AppInfo.Instance.AppDataFolder, folderName);
            Directory.CreateDirectory(folder);
            string extension = Path.GetExtension(uri.AbsolutePath);
            string path = Path.Combine(folder, message.ID + (extension == "" ? defaultExtension : extension));

            if (File.Exists(path) || await Utilities.DownloadFile(message.Content, path))
            {
                message.Content = path;
            }
        }
    }
}
