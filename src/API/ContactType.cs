/*
 * Enumerates the kinds of contact, numbered from 1 so that no member takes the default value 0.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows.Threading;

using RalriRix.Models;

namespace RalriRix.API {
    /// <summary>Describes the type of RalriRix contact.</summary>
    public enum ContactType {
        CONTACT_TYPE_TN = 1,
        /// <summary>
        /// Implicit values continue from 1, so PHONE is 2 and ANNOUNCEMENT is 6.
        /// </summary>
        CONTACT_TYPE_PHONE,
        CONTACT_TYPE_EMAIL,
        CONTACT_TYPE_GV,
        CONTACT_TYPE_GROUP,
        CONTACT_TYPE_ANNOUNCEMENT,
    };
}
