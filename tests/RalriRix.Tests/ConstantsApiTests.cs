/*
 * Tests the account calls of Constants against the per-test service: Fetch copying profile and SIP
 * details into AppInfo, Update sending only the flagged fields, the password change, and voicemail
 * switching. Each result is checked on the store's User object.
 */
using System.Threading.Tasks;
using RalriRix.API;
using Xunit;

namespace RalriRix.Tests
{
    public class ConstantsApiTests : ApiTestBase
    {
        [Fact]
        public async Task FetchMakesTheAccountReady()
        {
            var user = SignIn();
            // Clearing the number makes the account not ready before Fetch, so readiness
            // afterwards must come from Fetch.
            AppInfo.Instance.PhoneNumber = null;
            AppInfo.Instance.updateAccountReady();

            await Constants.Fetch();

            Assert.True(AppInfo.Instance.IsAccountReady);
            Assert.Equal((user.Phone, user.Email, "Ann", "Lee"),
                (AppInfo.Instance.PhoneNumber, AppInfo.Instance.Email, AppInfo.Instance.FirstName, AppInfo.Instance.LastName));
            // The SIP host is expected to be the host part of the service's URL.
            string sipHost = new System.Uri(svc.Url).Host;
            Assert.Equal((sipHost, user.SipUsername, user.SipPassword), (AppInfo.Instance.SIPHost, AppInfo.Instance.SIPUsername, AppInfo.Instance.SIPPassword));
            // The account URL quotes the first and last name, then wraps sip:username@host in
            // angle brackets.
            Assert.Equal("\"Ann Lee\" <sip:" + user.SipUsername + "@" + sipHost + ">", AppInfo.Instance.SIPAccountURL);
        }

        [Fact]
        public async Task UpdateSendsOnlyTheFlaggedValues()
        {
            var user = SignIn();
            AppInfo.Instance.FirstName = "Bea";
            AppInfo.Instance.LastName = "Kim";
            AppInfo.Instance.Signature = "-- Bea";

            // LastName is changed locally but not flagged, so the stored user must keep its old
            // last name.
            Assert.True(await Constants.Update(Constants.UpdatedValues.FirstName | Constants.UpdatedValues.Signature));

            Assert.Equal(("Bea", "Lee", "-- Bea"), (user.FirstName, user.LastName, user.Signature));
        }

        [Fact]
        public async Task ChangePasswordSetsTheNewPassword()
        {
            var user = SignIn();

            Assert.True(await Constants.ChangePassword(Password, "secret2"));

            Assert.Equal("secret2", user.Password);
        }

        [Theory]
        [InlineData(0, 2)]   // VOICEMAIL_TYPE_OFF: the resource is deleted
        [InlineData(1, 0)]   // VOICEMAIL_TYPE_ON_DEFAULT
        public async Task SetVoicemailSwitchesTheType(int type, int before)
        {
            var user = SignIn();
            // Each row starts from a different type than the one it sets, so the asserts prove a
            // change both on the service and in AppInfo.
            user.Voicemail = before;
            AppInfo.Instance.Voicemail = (VoicemailType)before;

            await Constants.SetVoicemail((VoicemailType)type);

            Assert.Equal(type, user.Voicemail);
            Assert.Equal((VoicemailType)type, AppInfo.Instance.Voicemail);
        }

        [Fact]
        public async Task SetVoicemailUploadsTheCustomGreeting()
        {
            var user = SignIn();
            var wav = new byte[] { 0x52, 0x49, 0x46, 0x46, 0x00, 0x0D, 0x0A, 0x2D, 0x2D, 0xFF, 0x10, 0x00 };

            // The custom greeting is expected to arrive byte for byte and to set the service's
            // type to 2.
            await Constants.SetVoicemail(VoicemailType.VOICEMAIL_TYPE_ON_CUSTOM, wav);

            Assert.Equal(2, user.Voicemail);
            Assert.Equal(wav, user.Greeting);
            Assert.Equal(VoicemailType.VOICEMAIL_TYPE_ON_CUSTOM, AppInfo.Instance.Voicemail);
        }
    }
}
