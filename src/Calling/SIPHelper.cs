/*
 * Builds a call target as sip:value@SIPHost from a normalized, API-formatted contact value.
 */
namespace RalriRix.Calling
{
    public static class SIPHelper
    {
        public static string FormatSIPURL(string contactValue)
        {
            return "sip:" + Models.Utilities.FormatContactValueForAPI(Models.Utilities.NormalizeContactValue(contactValue)) + "@" + AppInfo.Instance.SIPHost;
        }
    }
}
