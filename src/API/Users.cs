/*
 * Talks to a remote REST service for the logged-in user and mirrors its replies into the local
 * Contacts and Conversations stores. Every public method first requires
 * AppInfo.Instance.IsAccountReady. Each then sends one request through the inherited GET, POST,
 * PATCH or DELETE helpers and reads the JSON body with Newtonsoft.Json dynamic access. Request
 * paths are built under users/{username} or contacts/. Most methods clear
 * AppInfo.Instance.SessionID on a 401 before the status check throws. The static rename and create
 * events are raised only after a success status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RalriRix.Models;

namespace RalriRix.API
{
    /// <summary>
    /// Holds only static members, so its events and calls are used through the class itself and
    /// share the AppInfo.Instance session state.
    /// </summary>
    class Users : APIBase
    {
        //
        // Events
        //
        public delegate void ContactRenamedHandler(string sender, EventArgs args);
        /// <summary>
        /// Raised by Rename after the service accepts a rename of a non-group contact, with that
        /// contact's value as sender.
        /// </summary>
        public static event ContactRenamedHandler OnContactRenamed;

        public delegate void GroupRenamedHandler(string sender, EventArgs args);
        /// <summary>
        /// Raised by Rename after a group title change succeeds, with the group's contact value as
        /// sender.
        /// </summary>
        public static event GroupRenamedHandler OnGroupRenamed;

        public delegate void GroupCreatedHandler(string sender, EventArgs args);
        /// <summary>
        /// Raised by CreateGroup with the contact value the service returned for the new group,
        /// just before that value is returned.
        /// </summary>
        public static event GroupCreatedHandler OnGroupCreated;

        //
        // Get User Contact List, Update & Synchronize ContactsCollection
        //
        public static async Task GetContacts()
        {
            // Throws before any request is sent when no account is ready; the same guard opens
            // every method below.
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            // The username is URL-encoded so characters such as '/' or '?' cannot change the
            // request path.
            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/contacts";
            HttpResponseMessage response = await GET(url);
            string json = await response.Content.ReadAsStringAsync();

            // The body must be a top-level JSON array; any other shape makes this cast throw
            // InvalidCastException.
            JArray contactsData = (JArray)JsonConvert.DeserializeObject(json);
            foreach (var contactData in contactsData)
            {
                // Each element is reparsed into a dynamic object, whose missing fields read as
                // null instead of throwing.
                dynamic contact = JsonConvert.DeserializeObject(contactData.ToString());
                Contact model;
                // A missing contact_type gives the model a null type rather than a default one.
                if (contact.contact_type != null)
                {
                    model = new Contact((string)contact.contact_value, (ContactType)contact.contact_type);
                }
                else
                {
                    model = new Contact((string)contact.contact_value, null);
                }

                // Only a non-empty name is copied, so an empty string from the service never
                // becomes the model's Name.
                if (!string.IsNullOrEmpty((string)contact.name))
                {
                    model.Name = (string)contact.name;
                }

                // Merges by contact value: a known contact only gets its name refreshed, while an
                // unknown one is stored whole. The type of a cached contact is not changed here.
                Contact cachedContact = await Contacts.Instance.Get(model.ContactValue);
                if (cachedContact != null)
                {
                    // A blank name from the service keeps the stored one.
                    if (!string.IsNullOrEmpty((string)contact.name))
                    {
                        await Contacts.Instance.SetName(model.ContactValue, model.Name);
                    }
                }
                else
                {
                    await Contacts.Instance.Add(model);
                }

                // this could be null if empty
                _ = model.Conversation;
            }
        }

        //
        // Get Groups that User is Apart Of
        //
        public static async Task GetGroups()
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups";
            HttpResponseMessage response = await GET(url);
            string json = await response.Content.ReadAsStringAsync();

            // Uses the same array expectation as GetContacts. Each group object is read for
            // contact_value, title and a members array.
            JArray groupsData = (JArray)JsonConvert.DeserializeObject(json);
            foreach (var groupData in groupsData)
            {
                dynamic group = JsonConvert.DeserializeObject(groupData.ToString());

                // couldn't possibly have no members
                if (group.members.Count == 0)
                {
                    continue;
                }

                // Groups are stored as contacts of type CONTACT_TYPE_GROUP, with the group title
                // as the name.
                Contact model = new Contact((string)group.contact_value, ContactType.CONTACT_TYPE_GROUP);

                model.Name = (string)group.title;

                // Unlike the contact path, a cached group's name is overwritten with the title on
                // every sync, whatever the title holds.
                Contact cachedContact = await Contacts.Instance.Get(model.ContactValue);
                if (cachedContact != null)
                {
                    await Contacts.Instance.SetName(model.ContactValue, model.Name);
                }
                else
                {
                    await Contacts.Instance.Add(model);
                }

                // Each member row is tagged with the group's contact value. The whole list is then
                // passed to UpdateGroup together with the group's conversation.
                List<GroupMember> members = new List<GroupMember>();
                foreach (var member in group.members)
                {
                    members.Add(new GroupMember(
                        model.ContactValue,
                        (string)member.contact_value,
                        (ContactType)member.contact_type
                    ));
                }
                await Conversations.Instance.UpdateGroup(model.Conversation, members);
            }
        }

        //
        // Get Network Type of Contact
        //
        public static async Task<bool> CheckNetwork(string contactValue)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "contacts/" + WebUtility.UrlEncode(contactValue);
            HttpResponseMessage response = await GET(url);
            // Unlike the list calls above, a non-success status throws here before the body is
            // read.
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync();
            dynamic contact = JsonConvert.DeserializeObject(json);

            // Returns true only when network_type equals 1; any other value gives false.
            return contact.network_type == 1;
        }

        //
        // Update a User at API and Locally
        //
        public static async Task Rename(Contact contact)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            HttpResponseMessage response;
            // Groups and ordinary contacts use different endpoints and bodies; a group sends only
            // its title.
            if (contact.ContactType == ContactType.CONTACT_TYPE_GROUP)
            {
                string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups/" + WebUtility.UrlEncode(Utilities.FormatContactValueForAPI(contact.ContactValue));

                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["title"] = contact.Name;
                string postData = JsonConvert.SerializeObject(parameters);
                response = await PATCH(url, null, postData);
            } else
            {
                string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/contacts/" + Utilities.FormatContactValueForAPI(contact.ContactValue);

                // everything needs to be included, as null isn't accepted for name
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["ringtone"] = "";
                // The explicit int cast makes the type go out as a number in the JSON body.
                parameters["contact_type"] = (int)contact.ContactType;
                parameters["name"] = contact.Name;
                string postData = JsonConvert.SerializeObject(parameters);
                response = await PATCH(url, null, postData);
            }

            // A 401 drops the stored session id first, and the status check below still throws, so
            // the caller sees the failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppInfo.Instance.SessionID = null;
            }
            response.EnsureSuccessStatusCode();

            // The events fire only after a success status, so subscribers never see a rename the
            // service rejected.
            if(contact.ContactType == ContactType.CONTACT_TYPE_GROUP)
            {
                OnGroupRenamed(contact.ContactValue, new EventArgs());
            } else
            {
                OnContactRenamed(contact.ContactValue, new EventArgs());
            }
        }

        //
        // Create Group
        //
        public static async Task<string> CreateGroup(List<Contact> members, string title)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["title"] = title;

            // create array of objects for each member
            List<Dictionary<string, object>> memberParameters = new List<Dictionary<string, object>>();

            // Each member becomes an object holding its API-formatted contact value and its
            // ContactType. The default serializer writes the ContactType as the enum's number.
            foreach(var member in members)
            {
                memberParameters.Add(new Dictionary<string, object>{
                    {"contact_value", Utilities.FormatContactValueForAPI(member.ContactValue) },
                    {"contact_type", member.ContactType }
                });
            }
            // For two members and the title "Team", the body is
            // {"title":"Team","members":[{...},{...}]}.
            parameters["members"] = memberParameters;

            string postData = JsonConvert.SerializeObject(parameters);
            HttpResponseMessage response = await POST(url, null, postData);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppInfo.Instance.SessionID = null;
            }
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync();
            dynamic data = JsonConvert.DeserializeObject(json);

            // The new group's contact value is read from the reply, announced through
            // OnGroupCreated, then returned. Nothing is added to the local stores here.
            OnGroupCreated((string)data.contact_value, new EventArgs());
            return data.contact_value;
        }

        //
        // Get Group Information
        //
        public static async Task<List<GroupMember>> GetGroupInfo(string contactValue)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups/" + WebUtility.UrlEncode(Utilities.FormatContactValueForAPI(contactValue));
            HttpResponseMessage response = await GET(url);

            List<GroupMember> members = new List<GroupMember>();

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppInfo.Instance.SessionID = null;
            }

            // A 404 yields the still-empty list instead of an exception, so it looks the same as a
            // group with no members.
            if(response.StatusCode == HttpStatusCode.NotFound)
            {
                return members;
            }

            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync();
            dynamic data = JsonConvert.DeserializeObject(json);
            
            // As a side effect, a present title updates the locally stored name before the members
            // are read.
            if(data.title != null)
            {
                await Contacts.Instance.SetName(contactValue, (string)data.title);
            }
            
            // The rows are only returned, not saved; unlike GetGroups, no UpdateGroup call is made
            // here.
            foreach(var member in data.members)
            {
                members.Add(new GroupMember(
                    contactValue,
                    (string)member.contact_value,
                    (ContactType)member.contact_type
                ));
            }
            
            return members;
        }

        //
        // Invite a New Member to the Group
        //
        public static async Task InviteGroupMember(string conversationContactValue, string memberContactValue, ContactType memberContactType)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups/" + WebUtility.UrlEncode(Utilities.FormatContactValueForAPI(conversationContactValue)) + "/members";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // A single member object is sent under "member" as a PATCH to the group's members
            // path.
            parameters["member"] = new Dictionary<string, object>() {
                { "contact_value", Utilities.FormatContactValueForAPI(memberContactValue) }, { "contact_type", memberContactType }
            };
            string postData = JsonConvert.SerializeObject(parameters);
            HttpResponseMessage response = await PATCH(url, null, postData);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppInfo.Instance.SessionID = null;
            }

            // A 400 whose error_code is GROUP_MEMBER_EXISTS counts as success, so repeated invites
            // do not fail. Any other 400 falls through to the throwing check.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string json = await response.Content.ReadAsStringAsync();
                dynamic data = JsonConvert.DeserializeObject(json);
                if (data.error_code == "GROUP_MEMBER_EXISTS")
                {
                    // ignore if exists
                    return;
                }
            }

            response.EnsureSuccessStatusCode();
        }

        //
        // Leave a Group
        //
        public static async Task<bool> LeaveGroup(string contactValue)
        {
            if (!AppInfo.Instance.IsAccountReady)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/groups/" + WebUtility.UrlEncode(Utilities.FormatContactValueForAPI(contactValue));
            // Returns false when the service answers 404 and true on a success status; every other
            // failing status throws.
            HttpResponseMessage response = await DELETE(url, null);

            if(response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppInfo.Instance.SessionID = null;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // already not in group
                return false;
            }

            response.EnsureSuccessStatusCode();
            return true;
        }
    }
}
