/*
 * Checks that settings written by one AppInfo are read back by a fresh AppInfo that loads the
 * saved file, as after a restart.
 */
using System;
using Xunit;

namespace RalriRix.Tests
{
    /// <summary>
    /// AppInfo's settings across a restart: each start is a new AppInfo that loads the saved file.
    /// </summary>
    public class AppInfoTests
    {
        public AppInfoTests()
        {
            TestEnvironment.Init();
        }

        private static AppInfo Start()
        {
            // Activator with nonPublic reaches the hidden constructor, giving an instance apart
            // from AppInfo.Instance.
            var appInfo = (AppInfo)Activator.CreateInstance(typeof(AppInfo), nonPublic: true);
            appInfo.Load();
            return appInfo;
        }

        [Fact]
        public void TheFirstRunsGUIDIsKeptForTheNextStart()
        {
            AppInfo.Instance.Clear();

            Guid guid = Start().GUID;

            Assert.NotEqual(Guid.Empty, guid);
            Assert.Equal(guid, Start().GUID);
        }

        [Fact]
        public void TheSoundsToPlayAreKeptForTheNextStart()
        {
            Start().SoundsToPlay = 1;

            var next = Start();

            // A SoundsToPlay of 1 reads back as the notification sound on and the ringtone off.
            Assert.Equal((true, false), (next.PlayNotificationSound, next.PlayRingtone));
        }
    }
}
