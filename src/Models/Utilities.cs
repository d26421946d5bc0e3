/*
 * Static helpers for the app: creating and clearing the local call database, pinging the
 * configured host, searching the WPF visual tree, saving PNG avatars, downloading files, and
 * checking, formatting and normalizing contact values. Contact handling turns on IsNumber, which
 * sends a value down the phone path (the PhoneNumbers library, with "US" as the default region).
 * Values containing "@" take the email path, and anything else is treated as plain text.
 * FormatContactValueForAPI and FormatContactValueForDisplay are the entry points that route values
 * through these checks.
 */
using System.Windows.Threading;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using PhoneNumbers;

namespace RalriRix.Models
{
    class Utilities
    {
        public static void DeleteDatabase()
        {
            using (RalriRixDataContext dc = new RalriRixDataContext(true))
            {
                // Queues every row of Calls for deletion; in LINQ to SQL the rows are removed only
                // when changes are submitted.
                dc.Calls.DeleteAllOnSubmit(dc.Calls);
                dc.Clear();
            }
        }

        public static void LoadDatabase()
        {
            using (RalriRixDataContext dc = new RalriRixDataContext(true))
            {
                // Creates the database only when it is missing, so existing data survives repeated
                // calls.
                if (!dc.DatabaseExists())
                {
                    dc.CreateDatabase();
                }
            }

        }

        public static bool IsConnectedToServer()
        {
            try
            {
                Ping pinger = new Ping();
                string hostName = AppInfo.Instance.Host;
                byte[] buffer = new byte[32];
                int timeout = 1000;
                PingOptions options = new PingOptions();
                // Sends a 32-byte echo to the configured host and waits at most 1000 ms; a timeout
                // yields a non-Success status, so the method returns false.
                PingReply reply = pinger.Send(hostName, timeout, buffer, options);
                return (reply.Status == IPStatus.Success);
            }
            catch (Exception) { return false; /* web server is offline */ }

        }

        public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // Depth-first search: each child is tested before its own subtree, so the first match
            // in pre-order wins, and null means no descendant of type T exists.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                    return (T)child;
                else
                {
                    T childOfChild = FindVisualChild<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        private static string StoreImage(BitmapImage image, String folder)
        {
            Directory.CreateDirectory(folder);
            // A fresh GUID per call gives each saved image a unique file name, so earlier avatars
            // are never overwritten.
            String name = Guid.NewGuid().ToString().Trim(new char[] { '{', '}' });
            String path = Path.Combine(folder, name + ".png");
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (FileStream filestream = new FileStream(path, FileMode.OpenOrCreate))
            {
                encoder.Save(filestream);
            }
            // Returns the full path of the written PNG so callers can store or display it.
            return path;
        }

        public static string StoreAvatarImage(BitmapImage image)
        {
            return StoreImage(image, Path.Combine(AppInfo.Instance.AppDataFolder, "Avatars"));
        }

        public async static Task<bool> DownloadFile(string url, string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Only a WebException is turned into false; any other exception propagates to
                    // the awaiting caller.
                    await client.DownloadFileTaskAsync(url, path);
                }
            }
            catch (WebException)
            {
                return false;
            }
            return true;
        }

        public static string FormatContactValueForDisplay(string value)
        {
            // Empty input fails IsNumber, so it is returned unchanged.
            if (IsNumber(value))
            {
                AsYouTypeFormatter f = PhoneNumberUtil.GetInstance().GetAsYouTypeFormatter("US");
                string toReturn = "";
                for (int i = 0; i < value.Length; i++)
                {
                    // The formatter keeps state across calls and returns the whole formatted text
                    // so far, so only the output for the last character is kept.
                    toReturn = f.InputDigit(value[i]);
                }
                return toReturn;
            }

            return value;
        }

        public static string FormatContactValueForAPI(string contactValue)
        {
            return NormalizeContactValue(contactValue);
        }

        public static bool IsEmail(string contactValue)
        {
            return contactValue.Contains("@");
        }

        public static bool IsNumber(string number)
        {
            long parsed;
            // Strips parentheses, dashes, spaces, '#' and '*', then requires the rest to parse as
            // a 64-bit integer. "(555) 123-4567" passes, while a value longer than 19 digits
            // overflows and fails.
            return Int64.TryParse(number.Replace("(", "").Replace(")", "").Replace("-", "").Replace(" ", "").Replace("#", "").Replace("*", ""), out parsed);
        }

        public static bool IsValid(string contactValue)
        {
            if (IsNumber(contactValue))
            {
                if (!PhoneNumberUtil.IsViablePhoneNumber(contactValue))
                {
                    return false;
                }

                try
                {
                    PhoneNumbers.PhoneNumber number = PhoneNumberUtil.GetInstance().Parse(contactValue, "US");
                    string regionCode = PhoneNumberUtil.GetInstance().GetRegionCodeForNumber(number);
                    // A number counts as valid only when the library can map it to a region.
                    return !String.IsNullOrEmpty(regionCode);
                }
                catch
                {
                    return false;
                }
            }
            else if (contactValue.Contains("@"))
            {
                return Regex.IsMatch(contactValue,
                        @"^(?("")("".+?""@)|(([0-9a-zA-Z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-zA-Z])@))" +
                        @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,6}))$");
            }
            else
            {
                // Any other non-blank text is accepted as valid.
                return !string.IsNullOrWhiteSpace(contactValue);
            }
        }

        /// <summary>
        /// Formats the contact value:
        /// Emails: lower-case the domain part
        /// Phone Number: digits only, without a leading 1
        /// </summary>
        public static string NormalizeContactValue(string contactValue)
        {
            contactValue = contactValue.Trim();

            if (contactValue.Contains("@"))
            {
                int atSignIndex = contactValue.LastIndexOf('@');
                contactValue = contactValue.Substring(0, atSignIndex + 1) + contactValue.Substring(atSignIndex + 1).ToLower(); 
                if (contactValue.EndsWith("@" + AppInfo.Instance.testHost)
                    || contactValue.EndsWith("@" + AppInfo.Instance.stageHost)
                    || contactValue.EndsWith("@" + AppInfo.Instance.prodHost))
                {
                    // Addresses on one of the three configured app hosts are reduced to the part
                    // before the '@'.
                    return contactValue.Substring(0, atSignIndex);
                }
                return contactValue;
            }

            else if (Utilities.IsNumber(contactValue))
            {
                // Input the library does not treat as a viable number is returned trimmed but
                // otherwise unchanged.
                if (!PhoneNumberUtil.IsViablePhoneNumber(contactValue))
                {
                    return contactValue;
                }

                try
                {
                    PhoneNumbers.PhoneNumber number = PhoneNumberUtil.GetInstance().Parse(contactValue, "US");
                    string formattedContactValue = PhoneNumberUtil.GetInstance().Format(number, PhoneNumberFormat.E164);
                    formattedContactValue = Regex.Replace(contactValue, @"\D", "");
                    // The result is the digits of the trimmed input; a US country code is then
                    // dropped. "1 (555) 123-4567" gives "15551234567", which has 11 digits and
                    // starts with 1, so it becomes "5551234567".
                    if (formattedContactValue.Length == 11 && formattedContactValue.StartsWith("1"))
                    {
                        formattedContactValue = formattedContactValue.Substring(1);
                    }
                    return formattedContactValue;
                    
                }
                catch
                {
                    // If parsing fails, the trimmed input is returned as is.
                    return contactValue;
                }
            }
            else
            {
                // Values that are neither emails nor numbers are lower-cased in full.
                return contactValue.ToLower();
            }
        }
    }
}
