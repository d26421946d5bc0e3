/*
 * Stores call records in a LINQ to SQL "calls" table and reports changes to them through
 * collection-changed events. Add, Remove, Get and UpdateDuration each open a fresh data context on
 * a worker thread and submit their changes. Write conflicts are settled by taking the database
 * values. Once the background work finishes, the matching event is raised. MyCall is the mapped
 * row, and its DurationSeconds and FreeCall setters keep the derived Duration and CreditsUsed in
 * step. Contact and Conversation query related rows by ContactValue each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using RalriRix.API;
using RalriRix.Calling;

namespace RalriRix.Models
{
    public class Calls : INotifyCollectionChanged
    {
        /// <summary>
        /// Created when the type is first used and handed out by Instance, so subscribers who go
        /// through Instance share one event source.
        /// </summary>
        private static Calls instance = new Calls();

        /// <summary>
        /// Wraps the single call in a list so that single and batch adds share one code path.
        /// </summary>
        public Task Add(MyCall call)
        {
            return Add(new List<MyCall>() { call });
        }

        /// <summary>
        /// Splits the input by whether a row with the same ID already exists and inserts only the
        /// new ones. Existing calls are not written here; they are only reported as replaced.
        /// </summary>
        public async Task Add(List<MyCall> calls)
        {
            // Both lists are filled inside the worker lambda and read after the await to build the
            // events.
            List<MyCall> added = new List<MyCall>(),
              updated = new List<MyCall>();
            await Task.Run(() =>
            {
                using (var dataContext = new RalriRixDataContext(true))
                {
                    foreach (MyCall call in calls)
                    {
                        // ID is the primary key, so at most one row can match.
                        var callExist = dataContext.Calls.SingleOrDefault(c => c.ID == call.ID);
                        if (callExist != null) { updated.Add(call); }
                        else { added.Add(call); }
                    }
                    dataContext.Calls.InsertAllOnSubmit(added);
                    try
                    {
                        // ContinueOnConflict tries every pending change and gathers all conflicts
                        // before throwing ChangeConflictException.
                        dataContext.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException)
                    {
                        // OverwriteCurrentValues replaces the in-memory values with the database
                        // values and nothing is resubmitted, so the stored row wins. Any other
                        // exception propagates through the await, and then no event is raised.
                        foreach (var conflict in dataContext.ChangeConflicts)
                        {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });
            if (added.Count > 0)
            {
                // One Add event carries every inserted call in the batch.
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            }
            if (updated.Count > 0)
            {
                // The same list is passed as both the new and old items, because the objects are
                // not refreshed here.
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, updated, updated));
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. The rows are materialised by ToList before
        /// the context is disposed.
        /// </summary>
        public List<MyCall> List()
        {
            using (var dataContext = new RalriRixDataContext(true))
            {
                return dataContext.Calls.ToList();
            }
        }

        public async Task Remove(MyCall call)
        {
            await Task.Run(() =>
            {
                using (var dataContext = new RalriRixDataContext(true))
                {
                    // The lookup is by ID, so the caller's object does not need to belong to this
                    // context.
                    var callExist = dataContext.Calls.SingleOrDefault(c => c.ID == call.ID);
                    // This return only leaves the lambda, so the Remove event below is still
                    // raised when no row matched.
                    if (callExist == null) { return; }
                    dataContext.Calls.DeleteOnSubmit(callExist);
                    try
                    {
                        dataContext.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException)
                    {
                        foreach (var conflict in dataContext.ChangeConflicts)
                        {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, call));
        }

        /// <summary>
        /// The task's result is null when no row has that ID.
        /// </summary>
        public Task<MyCall> Get(long id)
        {
            return Task.Run(() =>
            {
                using (var dataContext = new RalriRixDataContext(true))
                {
                    return dataContext.Calls.SingleOrDefault(c => c.ID == id);
                }
            });
        }

        public async Task UpdateDuration(long id, TimeSpan duration)
        {
            // Declared outside the lambda so the code after the await can see the loaded row. It
            // stays null when the ID is unknown.
            MyCall call = null;
            await Task.Run(() =>
            {
                using (var dataContext = new RalriRixDataContext(true))
                {
                    call = dataContext.Calls.SingleOrDefault(c => c.ID == id);
                    if (call == null) { return; }
                    // Convert.ToInt32 rounds to the nearest integer, with ties going to even: 90.5
                    // s gives 90 and 91.5 s gives 92. The setter also updates Duration and
                    // CreditsUsed.
                    call.DurationSeconds = Convert.ToInt32(duration.TotalSeconds);
                    try
                    {
                        dataContext.SubmitChanges(ConflictMode.ContinueOnConflict);
                    }
                    catch (ChangeConflictException)
                    {
                        foreach (var conflict in dataContext.ChangeConflicts)
                        {
                            conflict.Resolve(RefreshMode.OverwriteCurrentValues);
                        }
                    }
                }
            });
            if (call != null) {
                var list = new List<MyCall>() { call };
                // Reports the row as loaded and modified in the now-disposed context.
                NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, list, list));        
            }
            
        }

        public static Calls Instance { get { return instance; } }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected void NotifyCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Copying the handler to a local keeps an unsubscribe between the check and the call
            // from leaving it null.
            var handler = CollectionChanged;
            if (handler != null)
                handler(this, e);
        }
    }

    /// <summary>
    /// Every property setter raises the changing and changed notifications, but only when the value
    /// actually differs.
    /// </summary>
    [Table(Name = "calls")]
    public class MyCall : ModelBase
    {
        private long id;

        /// <summary>
        /// The database identity assigns the value when the row is inserted.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "BIGINT NOT NULL IDENTITY")]
        public long ID
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    NotifyPropertyChanging("ID");
                    id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private bool isOutgoing;

        [Column]
        public bool IsOutgoing
        {
            get { return isOutgoing; }
            set
            {
                if (isOutgoing != value)
                {
                    NotifyPropertyChanging("IsOutgoing");
                    isOutgoing = value;
                    NotifyPropertyChanged("IsOutgoing");
                }
            }
        }

        private int durationSeconds;

        [Column]
        public int DurationSeconds
        {
            get { return durationSeconds; }
            set
            {
                if (durationSeconds != value)
                {
                    NotifyPropertyChanging("DurationSeconds");
                    durationSeconds = value;
                    NotifyPropertyChanged("DurationSeconds");
                    // Duration is not a column; it is derived only here.
                    Duration = new TimeSpan(0, 0, value);
                    // Reads freeCall, and the duration field that was set on the line above; the
                    // FreeCall setter computes it again, so either may be set first. A free call
                    // costs 0. Otherwise the cost is the whole minutes plus one: 0 s gives 1, 59 s
                    // gives 1, 60 s gives 2 and 125 s gives 3.
                    CreditsUsed = freeCall ? 0 : (int)duration.TotalMinutes + 1;
                }
            }
        }


        private TimeSpan duration;

        /// <summary>
        /// The private setter means only DurationSeconds can change this value.
        /// </summary>
        public TimeSpan Duration
        {
            get { return duration; }
            private set
            {
                if (duration != value)
                {
                    NotifyPropertyChanging("Duration");
                    duration = value;
                    NotifyPropertyChanged("Duration");
                }
            }
        }

        private DateTime timestamp;

        [Column]
        public DateTime Timestamp
        {
            get { return timestamp; }
            set
            {
                if (timestamp != value)
                {
                    NotifyPropertyChanging("Timestamp");
                    timestamp = value;
                    NotifyPropertyChanged("Timestamp");
                }
            }
        }

        private string contactValue;

        [Column]
        public string ContactValue
        {
            get { return contactValue; }
            set
            {
                if (contactValue != value)
                {
                    NotifyPropertyChanging("ContactValue");
                    // The stored value is the normalised one, while the check above compares the
                    // raw input. Assigning an unnormalised value that matches again still
                    // notifies.
                    contactValue = Utilities.NormalizeContactValue(value);
                    NotifyPropertyChanged("ContactValue");
                }
            }
        }

        private ContactType contactType;

        [Column]
        public ContactType ContactType
        {
            get { return contactType; }
            set
            {
                if (contactType != value)
                {
                    NotifyPropertyChanging("ContactType");
                    contactType = value;
                    NotifyPropertyChanged("ContactType");
                }
            }
        }

        private bool freeCall;
        [Column]
        public bool FreeCall
        {
            get { return freeCall; }
            set
            {
                if (freeCall != value)
                {
                    NotifyPropertyChanging("FreeCall");
                    freeCall = value;
                    NotifyPropertyChanged("FreeCall");
                    // Mirrors the derivation in DurationSeconds, using the current duration field.
                    // For example, a call of 125 s made not free gives 3.
                    CreditsUsed = freeCall ? 0 : (int)duration.TotalMinutes + 1;
                }
            }
        }

        private int creditsUsed;
        /// <summary>
        /// Not a column. It is recomputed whenever FreeCall or DurationSeconds changes, and a value
        /// set directly lasts only until then.
        /// </summary>
        public int CreditsUsed
        {
            get { return creditsUsed; }
            set
            {
                if (creditsUsed != value)
                {
                    NotifyPropertyChanging("CreditsUsed");
                    creditsUsed = value;
                    NotifyPropertyChanged("CreditsUsed");
                }
            }
        }

        /// <summary>
        /// Version column that LINQ to SQL checks on update and delete. A mismatch produces the
        /// conflicts that the submit calls catch.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary version;

        public Contact Contact
        {
            get
            {
                // Opens a new context on every read. When no stored contact matches, it returns a
                // new, unsaved Contact built from this call's value and type.
                using (var dataContext = new RalriRixDataContext(true))
                {
                    var contact = dataContext.Contacts.SingleOrDefault(c => c.ContactValue == ContactValue);
                    if (contact == null)
                    {
                        return new Contact(ContactValue, ContactType);
                    }
                    return contact;
                }
            }
        }

        public Conversation Conversation
        {
            get
            {
                using(var dataContext = new RalriRixDataContext(true))
                {
                    // Returns null when no conversation matches. SingleOrDefault throws if more
                    // than one row shares the value.
                    return dataContext.Conversations.SingleOrDefault(c => c.ContactValue == ContactValue);
                }
            }
        }

        /// <summary>
        /// Writes fields directly, bypassing the setters. So nothing is notified, ContactValue is
        /// not normalised, and DurationSeconds, Duration and CreditsUsed stay at zero.
        /// </summary>
        public MyCall(ActiveCall call)
        {
            this.isOutgoing = call.IsOutgoing;
            this.contactValue = call.Remote.ContactValue;
            this.contactType = call.Remote.ContactType;
            this.timestamp = call.Timestamp;
            this.freeCall = call.FreeCall;
        }

        /// <summary>
        /// Parameterless constructor that LINQ to SQL uses to materialise rows.
        /// </summary>
        public MyCall()
        {

        }

    }
}
