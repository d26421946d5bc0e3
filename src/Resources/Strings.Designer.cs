using System.Resources;

namespace RalriRix.Resources
{
    /// <summary>
    /// Strongly typed access to Strings.resx; each property reads its entry for the current UI
    /// culture.
    /// </summary>
    internal class Strings
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("RalriRix.Resources.Strings", typeof(Strings).Assembly);
                }
                return resourceManager;
            }
        }

        internal static string Yesterday
        {
            get { return ResourceManager.GetString("Yesterday"); }
        }

        internal static string DefaultGroupName
        {
            get { return ResourceManager.GetString("DefaultGroupName"); }
        }
    }
}
