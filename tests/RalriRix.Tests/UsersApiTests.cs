/*
 * Tests for the Users API against the test service's store. Each test signs a user in through
 * ApiTestBase, calls one Users method, and reads the stored contacts or groups back. The expected
 * values show how entries are stored. Phone input such as "(646) 555-0100" is kept as its ten
 * digits, with type 2, while usernames carry type 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessagingService;
using RalriRix.API;
using RalriRix.Models;
using Xunit;

namespace RalriRix.Tests
{
    public class UsersApiTests : ApiTestBase
    {
        [Fact]
        public async Task CheckNetworkTellsUsersFromOutsiders()
        {
            SignIn();
            var bob = NewUser();

            Assert.True(await Users.CheckNetwork(bob.Username));
            // A plain number that belongs to no registered user counts as outside the network.
            Assert.False(await Users.CheckNetwork("6465550100"));
        }

        [Fact]
        public async Task RenameContactStoresTheName()
        {
            var user = SignIn();

            await Users.Rename(new Contact("(646) 555-0100") { Name = "Bob" });

            var entry = Assert.Single(user.Contacts);
            // The formatted number is stored as digits only, with type 2 and the given name.
            Assert.Equal(("6465550100", 2, "Bob"), (entry.Value, entry.Type, entry.Name));
        }

        [Fact]
        public async Task RenameGroupStoresTheTitle()
        {
            var user = SignIn();
            var group = svc.Store.CreateGroup(user, "Old", new Member[0]);

            // A Contact built from a group id with the group type renames the group's title
            // instead of adding a contact entry.
            await Users.Rename(new Contact(group.Id, ContactType.CONTACT_TYPE_GROUP) { Name = "Team" });

            Assert.Equal("Team", group.Title);
        }

        [Fact]
        public async Task CreateGroupReturnsAndAnnouncesTheNewGroup()
        {
            var user = SignIn();
            var bob = NewUser();
            string announced = null;
            // OnGroupCreated is static, so the handler is removed in finally to keep it from
            // seeing groups made by later tests.
            Users.GroupCreatedHandler handler = (id, e) => announced = id;
            Users.OnGroupCreated += handler;
            string groupId;
            try
            {
                groupId = await Users.CreateGroup(new List<Contact> { new Contact(bob.Username), new Contact("6465550100") }, "Team");
            }
            finally
            {
                Users.OnGroupCreated -= handler;
            }

            Assert.Equal(groupId, announced);
            var group = svc.Store.Groups[groupId];
            Assert.Equal("Team", group.Title);
            // The creator is listed first, then the invitees in the order given.
            Assert.Equal(new[] { (user.Username, 1), (bob.Username, 1), ("6465550100", 2) }, group.Members.Select(m => (m.Value, m.Type)));
        }

        [Fact]
        public async Task InviteGroupMemberAddsTheMember()
        {
            var user = SignIn();
            var group = svc.Store.CreateGroup(user, "Team", new Member[0]);

            // The formatted number is stored as its digits, added after the creator.
            await Users.InviteGroupMember(group.Id, "(646) 555-0100", ContactType.CONTACT_TYPE_PHONE);

            Assert.Equal(new[] { (user.Username, 1), ("6465550100", 2) }, group.Members.Select(m => (m.Value, m.Type)));
        }

        [Fact]
        public async Task LeaveGroupRemovesTheUser()
        {
            var user = SignIn();
            var bob = NewUser();
            var group = svc.Store.CreateGroup(user, "Team", new[] { new Member { Value = bob.Username, Type = 1 } });

            // LeaveGroup reports true, and only the signed-in user is removed; bob stays as the
            // sole member.
            Assert.True(await Users.LeaveGroup(group.Id));

            Assert.Equal(new[] { bob.Username }, group.Members.Select(m => m.Value));
        }
    }
}
