/*
 * Tests the SIP helpers and Calling's start-up against AppInfo's shared settings. The constructor
 * makes the account ready, each test sets whatever SIP fields it needs, and Dispose wipes the
 * endpoint, account, SIP fields and audio devices so that the next test begins from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RalriRix.Calling;
using Xunit;

namespace RalriRix.Tests
{
    /// <summary>
    /// Calling is a process-wide singleton and Initialize does nothing once an endpoint exists, so
    /// each test starts without one and puts Calling and AppInfo back as it found them.
    /// </summary>
    public class CallingTests : IDisposable
    {
        public CallingTests()
        {
            TestEnvironment.Init();
            // A ready account, as after sign-in with a phone number.
            AppInfo.Instance.SessionID = "session-1";
            AppInfo.Instance.PhoneNumber = "2125551234";
            // This runs after both values are set, so the account readiness reflects them.
            AppInfo.Instance.updateAccountReady();
        }

        public void Dispose()
        {
            // Clearing Endpoint lets the next test's Initialize build a new one instead of
            // skipping.
            Calling.Calling.Instance.Endpoint = null;
            Calling.Calling.Instance.Account = null;
            AppInfo info = AppInfo.Instance;
            info.SIPHost = info.SIPUsername = info.SIPPassword = info.SIPAccountURL = info.SIPProxy = null;
            info.SessionID = null;
            info.PhoneNumber = null;
            info.updateAccountReady();
            // Initialize fills the device lists and picks a microphone and a speaker, so these are
            // emptied for the next test.
            info.Microphones = new List<AppInfo.HardwareDevice>();
            info.Speakers = new List<AppInfo.HardwareDevice>();
            info.Microphone = null;
            info.Speaker = null;
        }

        /// <summary>
        /// The formatted number becomes 2125551234, dropping the +1 and the punctuation, and Alice
        /// becomes alice; either one becomes the user part in front of the SIPHost set below.
        /// </summary>
        [Theory]
        [InlineData("+1 (212) 555-1234", "sip:2125551234@sip.host.example")]
        [InlineData("Alice", "sip:alice@sip.host.example")]
        public void FormatSIPURL(string contactValue, string expected)
        {
            AppInfo.Instance.SIPHost = "sip.host.example";
            Assert.Equal(expected, SIPHelper.FormatSIPURL(contactValue));
        }

        [Fact]
        public async Task InitializeWithoutSIPHostThrows()
        {
            // Without SIPHost the error message is fixed, and no endpoint is left behind.
            ArgumentException error = await Assert.ThrowsAsync<ArgumentException>(() => Calling.Calling.Instance.Initialize());
            Assert.Equal("Error: SIP information not set", error.Message);
            Assert.Null(Calling.Calling.Instance.Endpoint);
        }

        [Fact]
        public async Task InitializeWithTheSIPSettingsReadiesCallingAndItsAudioDevices()
        {
            AppInfo info = AppInfo.Instance;
            info.SIPHost = "sip.host.example";
            info.SIPUsername = "alice";
            info.SIPPassword = "secret";
            info.SIPAccountURL = "sip:alice@sip.host.example";
            info.SIPProxy = "sip:proxy.host.example";

            // All five SIP fields are set above; the asserts expect an endpoint, an account, and
            // the same device picked as both microphone and speaker.
            await Calling.Calling.Instance.Initialize();

            Assert.NotNull(Calling.Calling.Instance.Endpoint);
            Assert.NotNull(Calling.Calling.Instance.Account);
            Assert.Equal(("stand-in", "Stand-in audio device"), (info.Microphone.Driver, info.Microphone.Name));
            Assert.Equal(("stand-in", "Stand-in audio device"), (info.Speaker.Driver, info.Speaker.Name));
        }
    }
}
