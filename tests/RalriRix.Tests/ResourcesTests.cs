/*
 * Tests for two resource types. ObservableOrderedDictionary is built with a key selector over
 * ContactValue, so it must keep its list order and its key lookup in step through each kind of
 * change. AsyncDelegate is tested on two points: += and -= must leave earlier variables unchanged,
 * and InvokeAsync must run every handler even when one of them fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalriRix.Models;
using RalriRix.Resources;
using Xunit;

namespace RalriRix.Tests
{
    public class ObservableOrderedDictionaryTests
    {
        /// <summary>
        /// Init runs under a lock and returns early once it is done, so calling it from each test
        /// instance registers the pack scheme and sets the data folders only once.
        /// </summary>
        public ObservableOrderedDictionaryTests()
        {
            TestEnvironment.Init();
        }

        // Keyed as ContactsViewModel keys its contacts.
        private static ObservableOrderedDictionary<string, Contact> AliceAndBob()
        {
            // The key selector is read when an item goes in, so each contact is keyed by its
            // ContactValue at that moment.
            var contacts = new ObservableOrderedDictionary<string, Contact>(c => c.ContactValue);
            contacts.Add(new Contact("alice"));
            contacts.Add(new Contact("bob"));
            return contacts;
        }

        [Theory]
        [InlineData("Add", "alice,bob,carol", "")]
        [InlineData("Insert", "carol,alice,bob", "")]
        [InlineData("Remove", "bob", "alice")]
        [InlineData("RemoveAt", "alice", "bob")]
        [InlineData("Clear", "", "alice,bob")]
        public void KeysFollowTheList(string operation, string listed, string gone)
        {
            var contacts = AliceAndBob();
            switch (operation)
            {
                case "Add": contacts.Add(new Contact("carol")); break;
                case "Insert": contacts.Insert(0, new Contact("carol")); break;
                // Removal is by item, not by key, so the test also checks that the item's key goes
                // with it.
                case "Remove": contacts.Remove(contacts["alice"]); break;
                // Index 1 is bob, so only alice stays listed.
                case "RemoveAt": contacts.RemoveAt(1); break;
                case "Clear": contacts.Clear(); break;
            }

            Assert.Equal(listed, string.Join(",", contacts.Select(c => c.ContactValue)));
            foreach (Contact contact in contacts)
                Assert.Same(contact, contacts[contact.ContactValue]);
            foreach (string key in gone.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                Assert.False(contacts.ContainsKey(key));
                // A missing key makes the indexer return null rather than throw.
                Assert.Null(contacts[key]);
            }
        }

        [Fact]
        public void DuplicateKeyOnAddIsListedButTheFirstKeepsTheKey()
        {
            var contacts = AliceAndBob();
            Contact first = contacts["alice"];
            // Count reaching 3 shows the new contact is still listed. The lookup under "alice"
            // still returns the original object, so the first entry keeps the key.
            contacts.Add(new Contact("Alice"));
            Assert.Equal(3, contacts.Count);
            Assert.Same(first, contacts["alice"]);
        }

        [Fact]
        public void RefreshKeyMovesTheItemToItsNewKey()
        {
            var contacts = AliceAndBob();
            Contact alice = contacts["alice"];
            // Changing ContactValue alone does not re-key the entry. RefreshKey must be given the
            // old key so the entry can be found and moved.
            alice.ContactValue = "alicia";
            contacts.RefreshKey("alice");
            Assert.Same(alice, contacts["alicia"]);
            Assert.False(contacts.ContainsKey("alice"));
        }
    }

    public class AsyncDelegateTests
    {
        [Fact]
        public void PlusAndMinusLeaveTheOriginalUnchanged()
        {
            List<string> ran = new List<string>();
            Func<object, EventArgs, Task> a = (s, e) => { ran.Add("a"); return Task.CompletedTask; };
            Func<object, EventArgs, Task> b = (s, e) => { ran.Add("b"); return Task.CompletedTask; };
            AsyncDelegate<EventArgs> empty = new AsyncDelegate<EventArgs>();
            // AsyncDelegate acts as a value: each += or -= yields a new instance. Here empty, both
            // and onlyB end up as three separate handler sets.
            AsyncDelegate<EventArgs> both = empty;
            both += a;
            both += b;
            AsyncDelegate<EventArgs> onlyB = both;
            onlyB -= a;

            string Run(AsyncDelegate<EventArgs> d)
            {
                ran.Clear();
                // Wait blocks until the handlers finish, so ran is complete before it is joined.
                d.InvokeAsync(this, EventArgs.Empty).Wait();
                return string.Join(",", ran);
            }
            Assert.Equal("", Run(empty));
            // "a,b" shows handlers run in the order they were added.
            Assert.Equal("a,b", Run(both));
            Assert.Equal("b", Run(onlyB));
        }

        [Fact]
        public async Task InvokeAsyncRunsEveryHandlerAndFaultsWhenOneThrows()
        {
            List<string> ran = new List<string>();
            AsyncDelegate<EventArgs> handlers = new AsyncDelegate<EventArgs>();
            // After Task.Yield the handlers may finish on other threads, so writes to ran are
            // locked.
            handlers += async (s, e) => { await Task.Yield(); lock (ran) ran.Add("first"); };
            handlers += async (s, e) => { await Task.Yield(); throw new InvalidOperationException("handler failed"); };
            handlers += async (s, e) => { await Task.Yield(); lock (ran) ran.Add("third"); };

            // Awaiting surfaces the handler's own exception type, not a wrapper. The third handler
            // still runs even though the second throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => handlers.InvokeAsync(this, EventArgs.Empty));
            // Completion order is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "first", "third" }, ran.OrderBy(r => r));
        }
    }
}
