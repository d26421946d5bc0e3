using System;
using Xunit;

// AppInfo and the models are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriRix.Tests
{
    /// <summary>
    /// Does what WPF's Application does at start, so that AppInfo's pack:// sound URIs parse.
    /// </summary>
    static class TestEnvironment
    {
        private static readonly object initLock = new object();
        private static bool initialized;

        public static void Init()
        {
            lock (initLock)
            {
                if (initialized)
                    return;
                // AppInfo.Save writes to the isolated storage under the data folder, and downloads go
                // to AppInfo.AppDataFolder under the config folder: keep both apart.
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RalriRix.Tests");
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
                if (!UriParser.IsKnownScheme("pack"))
                    UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
                initialized = true;
            }
        }
    }
}
