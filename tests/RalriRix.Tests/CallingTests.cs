using System;
using System.Collections.Generic;
using System.Reflection;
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
            AppInfo.Instance.updateAccountReady();
        }

        public void Dispose()
        {
            Calling.Calling.Instance.Endpoint = null;
            Calling.Calling.Instance.Account = null;
            AppInfo info = AppInfo.Instance;
            info.SIPHost = info.SIPUsername = info.SIPPassword = info.SIPAccountURL = info.SIPProxy = null;
            info.SessionID = null;
            info.PhoneNumber = null;
            info.updateAccountReady();
            info.Microphones = new List<AppInfo.HardwareDevice>();
            info.Speakers = new List<AppInfo.HardwareDevice>();
            info.Microphone = null;
            info.Speaker = null;
        }

        private static T StandInField<T>(Type type, object instance, string name)
        {
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);
        }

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
            ArgumentException error = await Assert.ThrowsAsync<ArgumentException>(() => Calling.Calling.Instance.Initialize());
            Assert.Equal("Error: SIP information not set", error.Message);
            Assert.Null(Calling.Calling.Instance.Endpoint);
        }

        [Fact]
        public async Task InitializeCreatesEndpointAndAccountFromTheSIPSettings()
        {
            AppInfo info = AppInfo.Instance;
            info.SIPHost = "sip.host.example";
            info.SIPUsername = "alice";
            info.SIPPassword = "secret";
            info.SIPAccountURL = "sip:alice@sip.host.example";
            info.SIPProxy = "sip:proxy.host.example";

            await Calling.Calling.Instance.Initialize();

            Calling.Endpoint endpoint = Calling.Calling.Instance.Endpoint;
            Assert.NotNull(endpoint);
            List<TransportConfig> transports = StandInField<List<TransportConfig>>(typeof(global::Endpoint), endpoint, "transports");
            Assert.Equal(0u, Assert.Single(transports).port);
            Assert.True(StandInField<bool>(typeof(global::Endpoint), endpoint, "started"));

            Calling.Account account = Calling.Calling.Instance.Account;
            Assert.NotNull(account);
            Assert.Equal(0, StandInField<int>(typeof(global::Account), account, "transportId"));
            AccountConfig config = StandInField<AccountConfig>(typeof(global::Account), account, "config");
            Assert.Equal("sip:alice@sip.host.example", config.idUri);
            Assert.Equal("sip:sip.host.example", config.regConfig.registrarUri);
            AuthCredInfo credentials = Assert.Single(config.sipConfig.authCreds);
            Assert.Equal(("digest", "sip.host.example", "alice", 0, "secret"),
                (credentials.scheme, credentials.realm, credentials.username, credentials.dataType, credentials.data));
            Assert.Equal("sip:proxy.host.example", Assert.Single(config.sipConfig.proxies));

            Assert.Equal(("stand-in", "Stand-in audio device"), (info.Microphone.Driver, info.Microphone.Name));
            Assert.Equal(("stand-in", "Stand-in audio device"), (info.Speaker.Driver, info.Speaker.Name));

            // Once the endpoint exists, Initialize returns at once.
            await Calling.Calling.Instance.Initialize();
            Assert.Same(endpoint, Calling.Calling.Instance.Endpoint);
        }
    }
}
