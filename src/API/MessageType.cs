using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

using RalriRix.Models;

namespace RalriRix.API {
    /// <summary>
    /// Values start at 1, so 0 is never a valid direction.
    /// </summary>
    internal enum MessageDirection {
        MESSAGE_DIRECTION_IN = 1,
        MESSAGE_DIRECTION_OUT,
    }

    public enum MessageType {
        /// <summary>Used for internal messages like number changes.</summary>
        MESSAGE_TYPE_SYSTEM = 0,
        /// <summary>Used for text messages.</summary>
        MESSAGE_TYPE_TEXT,
        MESSAGE_TYPE_IMAGE,
        MESSAGE_TYPE_AUDIO,
        MESSAGE_TYPE_VIDEO,
        MESSAGE_TYPE_APP,
        MESSAGE_TYPE_UNKNOWN,
        /// <summary>Used for image messages.</summary>
        MESSAGE_TYPE_URL_IMAGE,
        MESSAGE_TYPE_VOICEMAIL,
        MESSAGE_TYPE_ANNOUNCEMENT,
        /// <summary>
        /// Calls are numbered 101, apart from the message kinds, and the values between are
        /// unassigned.
        /// </summary>
        MESSAGE_TYPE_CALL = 101,
    };
}
