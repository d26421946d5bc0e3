/*
 * Checks how the API wrappers report refusals from the messaging service that ApiTestBase starts
 * for each test, with the client logged out. Each test seeds the service's store directly through
 * NewUser or SignIn, makes one client call, and asserts both the returned status or exception type
 * and what the call left in AppInfo's session fields. Most of these failures are expected to leave
 * SessionID null or unchanged, so a refused call never half-logs the client in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MessagingService;
using RalriRix.API;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    /// <summary>The refusals the API jobs branch on, as the program sees them.</summary>
    public class ApiErrorPathTests : ApiTestBase
    {
        [Fact]
        public async Task LoginOfAnUnknownUserIsInvalidUsername()
        {
            // NewName returns a name that was never added to svc.Store.Users, so the service has
            // no such user at all.
            Assert.Equal(Sessions.SessionStatus.InvalidUsername, await Sessions.Login(NewName(), Password));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task LoginWithAWrongPasswordIsInvalidPassword()
        {
            var user = NewUser();

            // The user exists with the password "secret1", so only the password can be at fault.
            Assert.Equal(Sessions.SessionStatus.InvalidPassword, await Sessions.Login(user.Username, "wrong"));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task SignUpWithAnEmailInUseIsEmailUsed()
        {
            var user = NewUser();

            // A fresh username paired with the stored user's email makes the email the only
            // collision.
            Assert.Equal(Sessions.SignUpStatus.EmailUsed, await Sessions.SignUp(NewName(), user.Email, Password, "Ann", "Lee"));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task SignUpWithATakenNameIsUsernameUsed()
        {
            var user = NewUser();

            Assert.Equal(Sessions.SignUpStatus.UsernameUsed, await Sessions.SignUp(user.Username, "new@mail.example", Password, "Ann", "Lee"));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task FacebookSignUpWithAFacebookIdInUseIsFacebookUsed()
        {
            // The store keeps the same User object that NewUser returned, so setting FacebookId
            // here is what the service sees.
            NewUser().FacebookId = "fb-1001";

            Assert.Equal(Sessions.SignUpStatus.FacebookUsed, await Sessions.FacebookSignUp(NewName(), "new@mail.example", "fb-1001", "fb-token", "Ann", "Lee"));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task FacebookSignUpThatFacebookRefusesIsFacebookFailed()
        {
            // No user holds this Facebook id in this test; the empty access token is what differs
            // from the previous test, and the expected result is FacebookFailed rather than
            // FacebookUsed.
            Assert.Equal(Sessions.SignUpStatus.FacebookFailed, await Sessions.FacebookSignUp(NewName(), "new@mail.example", "fb-1001", "", "Ann", "Lee"));
            Assert.Null(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task GetAvailableUsernameWithoutSuggestionReturnsTheBaseName()
        {
            // With no suggestion from the service, the name asked for comes back unchanged.
            Assert.Equal("!!", await Sessions.GetAvailableUsername("!!"));
        }

        [Fact]
        public async Task ReleasePhoneNumberTooSoonIsAnArgumentException()
        {
            var user = SignIn();
            // A release one day ago is expected to be refused as too soon, leaving in AppInfo the
            // number that SignIn stored there.
            user.LastPhoneRelease = DateTime.UtcNow.AddDays(-1);

            await Assert.ThrowsAsync<ArgumentException>(Sessions.ReleasePhoneNumber);
            Assert.Equal(user.Phone, AppInfo.Instance.PhoneNumber);
        }

        [Fact]
        public async Task ChangePasswordWithAWrongOldPasswordIsFalseAndKeepsTheSession()
        {
            var user = SignIn();

            // A false result must leave both the stored password and the client's session
            // untouched.
            Assert.False(await Constants.ChangePassword("wrong", "secret2"));
            Assert.Equal(Password, user.Password);
            Assert.NotNull(AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task UpdateWithAnEmailInUseIsFalse()
        {
            var user = SignIn();
            var taken = NewUser().Email;
            // Update reads the new address from AppInfo, so the taken address is put there; the
            // stored user must keep the address NewUser gave it.
            AppInfo.Instance.Email = taken;

            Assert.False(await Constants.Update(Constants.UpdatedValues.Email));
            Assert.Equal(user.Username + "@mail.example", user.Email);
        }

        [Fact]
        public async Task InviteGroupMemberWhoIsAlreadyInIsAccepted()
        {
            var user = SignIn();
            // The group starts with this phone member and has the creator listed ahead of it;
            // inviting the same number again must neither throw nor add a duplicate.
            var group = svc.Store.CreateGroup(user, "Team", new[] { new Member { Value = "6465550100", Type = 2 } });

            await Users.InviteGroupMember(group.Id, "6465550100", ContactType.CONTACT_TYPE_PHONE);
            Assert.Equal(new[] { user.Username, "6465550100" }, group.Members.Select(m => m.Value));
        }

        [Fact]
        public async Task LeaveGroupThatTheUserIsNotInIsFalse()
        {
            SignIn();

            // No group was created in this test, so the user belongs to none.
            Assert.False(await Users.LeaveGroup("group99"));
        }

        [Fact]
        public async Task LoginWhileLoggedInIsAnArgumentException()
        {
            var user = SignIn();
            // The session is captured first so that the last assert proves the second login did
            // not replace it.
            var session = AppInfo.Instance.SessionID;

            await Assert.ThrowsAsync<ArgumentException>(() => Sessions.Login(user.Username, Password));
            Assert.Equal(session, AppInfo.Instance.SessionID);
        }

        [Fact]
        public async Task CallsThatNeedALoginRefuseWithoutOne()
        {
            // The base constructor logged the client out, so every call below is made without a
            // SessionID and each must throw ArgumentException.
            var message = new Message(1, "6465550100", ContactType.CONTACT_TYPE_PHONE, true, MessageType.MESSAGE_TYPE_TEXT, DateTime.UtcNow, "hi");
            var calls = new Func<Task>[]
            {
                () => Sessions.ObtainPhoneNumber("646"),
                Sessions.ReleasePhoneNumber,
                Constants.Fetch,
                () => Constants.Update(Constants.UpdatedValues.Email),
                () => Constants.ChangePassword(Password, "secret2"),
                () => Users.CheckNetwork("6465550100"),
                () => Users.Rename(new Contact("6465550100")),
                () => Users.CreateGroup(new List<Contact> { new Contact("6465550100") }, "Team"),
                () => Users.InviteGroupMember("group1", "6465550100", ContactType.CONTACT_TYPE_PHONE),
                () => Users.LeaveGroup("group1"),
                () => Messaging.Send(message),
                () => Messaging.Delete(message),
                () => Messaging.Delete("6465550100"),
                () => Messaging.MarkRead(new Conversation("6465550100", ContactType.CONTACT_TYPE_PHONE)),
            };

            // Each call is awaited separately, so the first one that does not throw fails the
            // test.
            foreach (var call in calls)
                await Assert.ThrowsAsync<ArgumentException>(call);
        }

        [Fact]
        public async Task AnExpiredSessionIsCleared()
        {
            SignIn();
            // Emptying the service's sessions makes the client's SessionID unknown to it; Fetch
            // then fails with an HTTP error, and the client is expected to drop the session.
            svc.Store.Sessions.Clear();

            await Assert.ThrowsAsync<HttpRequestException>(Constants.Fetch);
            Assert.Null(AppInfo.Instance.SessionID);
        }
    }
}
