// Stand-in for Infralution.Localization.Wpf (WPF localization helper). Not the real library: a
// small working replacement that sets the UI culture for the current thread and for new threads.

using System.Globalization;
using System.Threading;

namespace Infralution.Localization.Wpf
{
    /// <summary>
    /// Holds the culture the user interface is shown in.
    /// </summary>
    public static class CultureManager
    {
        /// <summary>
        /// The UI culture of the current thread. Setting it changes the current thread and the
        /// default for threads started later, so resources look up the new language.
        /// </summary>
        public static CultureInfo UICulture
        {
            get
            {
                return Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                CultureInfo.DefaultThreadCurrentUICulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }
    }
}
