namespace RalriRix.Calling
{
    public static class SIPHelper
    {
        public static string FormatSIPURL(string contactValue)
        {
            // Normalized before API formatting, so the URI user part matches what incoming calls
            // normalize to.
            var tmp = Models.Utilities.FormatContactValueForAPI(Models.Utilities.NormalizeContactValue(contactValue));

            return "sip:" + tmp + "@" + AppInfo.Instance.SIPHost;
        }
    }
}
