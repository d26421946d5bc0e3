/*
 * Enumerates voicemail modes; OFF is 0, the type's default value, then ON_DEFAULT 1 and ON_CUSTOM
 * 2.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

using RalriRix.Models;

namespace RalriRix.API {
    public enum VoicemailType {
        VOICEMAIL_TYPE_OFF = 0,
        VOICEMAIL_TYPE_ON_DEFAULT,
        VOICEMAIL_TYPE_ON_CUSTOM
    };
}
