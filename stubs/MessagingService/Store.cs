// A small working replacement of the messaging service for development and tests.
// Store.cs: the service's in-memory state (users, sessions, groups, messages, announcements,
// media) and the rules that work on it. No database: everything is lost when the process ends.
// All members are used under the lock Store.Gate.
using System.Text.RegularExpressions;

namespace MessagingService;

public sealed class User
{
    public string Username = "", Email = "", FirstName = "", LastName = "", Signature = "";
    public string? Password, FacebookId, Dob, Gender, Phone, SipUsername, SipPassword;
    public long Credits;
    public int Voicemail;                      // 0 off, 1 default greeting, 2 custom greeting
    public byte[]? Greeting;                   // the custom greeting's WAV bytes
    public DateTime? LastPhoneRelease;
    public bool PasswordResetAsked;            // set by the forgotten-password request
    public readonly List<ContactEntry> Contacts = new();
}

public sealed class ContactEntry { public string Value = ""; public int Type; public string Name = ""; }
public sealed class Member { public string Value = ""; public int Type; }
public sealed class Group { public string Id = "", Title = ""; public readonly List<Member> Members = new(); }
public sealed class Announcement { public long Id; public string Text = ""; public DateTime Date; }

public sealed class Msg
{
    public long Id; public string Owner = "";
    public int Direction, Type, ContactType;    // direction 1 in, 2 out
    public string Text = "", ContactValue = ""; public string? ContactName;
    public bool Read; public DateTime Date;
}

public sealed class Store
{
    public readonly object Gate = new();
    public readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> Sessions = new();          // session id -> username
    public readonly Dictionary<string, Group> Groups = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Msg> Messages = new();
    public readonly List<Announcement> Announcements = new();
    public readonly Dictionary<string, (byte[] Data, string Type)> Media = new();
    readonly HashSet<string> issuedNumbers = new();
    readonly string[] serviceHosts;
    long nextMessageId = 1;
    int nextGroupId = 1;

    public Store(IEnumerable<string> serviceHosts, IEnumerable<string> announcements)
    {
        this.serviceHosts = serviceHosts.Select(h => h.Trim().ToLowerInvariant()).Where(h => h != "").ToArray();
        var now = DateTime.UtcNow;
        // Announcements take their IDs from the messages' sequence: the client keeps both in one
        // table keyed by that ID.
        foreach (var text in announcements)
            Announcements.Add(new Announcement { Id = nextMessageId++, Text = text, Date = now });
    }

    /// <summary>Same shape the client gives contact values: e-mail domains lower case and
    /// &lt;name&gt;@&lt;service host&gt; cut to the name, phone numbers digits only without a
    /// leading 1, anything else lower case.</summary>
    public string Normalize(string? value)
    {
        var v = (value ?? "").Trim();
        int at = v.LastIndexOf('@');
        if (at >= 0)
        {
            var domain = v[(at + 1)..].ToLowerInvariant();
            return serviceHosts.Contains(domain) ? v[..at].ToLowerInvariant() : v[..at] + "@" + domain;
        }
        if (Regex.IsMatch(v, @"^[0-9()+\-. #*]*[0-9][0-9()+\-. #*]*$"))
        {
            var digits = Regex.Replace(v, @"\D", "");
            return digits.Length == 11 && digits[0] == '1' ? digits[1..] : digits;
        }
        return v.ToLowerInvariant();
    }

    /// <summary>The user a contact value names: a username, a user's phone number or
    /// &lt;username&gt;@&lt;service host&gt;; null for anyone outside the service.</summary>
    public User? FindUser(string? value)
    {
        var v = Normalize(value);
        if (v == "") return null;
        if (Users.TryGetValue(v, out var u)) return u;
        return Users.Values.FirstOrDefault(x => x.Phone == v);
    }

    public static string DisplayName(User u)
    {
        var name = (u.FirstName + " " + u.LastName).Trim();
        return name == "" ? u.Username : name;
    }

    /// <summary>Usernames are letters, digits, '.', '_' and '-', not all digits (they would read as
    /// phone numbers) and not a name the service uses itself.</summary>
    public bool NameAvailable(string name) =>
        Regex.IsMatch(name, @"^[A-Za-z0-9._-]{1,64}$") && !Regex.IsMatch(name, @"^[0-9.\-]+$")
        && !Regex.IsMatch(name, @"^group[0-9]+$", RegexOptions.IgnoreCase)
        && !new[] { "suggestions", "announcements" }.Contains(name.ToLowerInvariant())
        && !Users.ContainsKey(name);

    public string NewSession(User u)
    {
        var id = Guid.NewGuid().ToString("N");
        Sessions[id] = u.Username;
        return id;
    }

    /// <summary>A fresh number: the area code and seven digits, never handed out before.</summary>
    public string NewNumber(string areaCode)
    {
        while (true)
        {
            var n = areaCode + Random.Shared.Next(200, 1000) + Random.Shared.Next(0, 10000).ToString("D4");
            if (issuedNumbers.Add(n)) return n;
        }
    }

    public bool IsMember(Group g, User u) => g.Members.Any(m => FindUser(m.Value) == u);

    public Group CreateGroup(User creator, string title, IEnumerable<Member> members)
    {
        var g = new Group { Id = "group" + nextGroupId++, Title = title };
        g.Members.Add(new Member { Value = creator.Username, Type = 1 });
        foreach (var m in members) AddMember(g, m);
        Groups[g.Id] = g;
        return g;
    }

    /// <summary>False when the member is already in the group (same value or same user).</summary>
    public bool AddMember(Group g, Member m)
    {
        m.Value = Normalize(m.Value);
        var user = FindUser(m.Value);
        if (m.Value == "" || g.Members.Any(x => x.Value == m.Value || (user != null && FindUser(x.Value) == user))) return false;
        g.Members.Add(m);
        return true;
    }

    public void AddContact(User u, string value, int type, string? name = null)
    {
        var c = u.Contacts.FirstOrDefault(x => x.Value == value);
        if (c == null) u.Contacts.Add(c = new ContactEntry { Value = value, Type = type });
        if (type != 0) c.Type = type;
        if (name != null) c.Name = name;
    }

    Msg Add(string owner, int direction, int type, string text, string contactValue, int contactType, string? contactName, DateTime date)
    {
        var m = new Msg
        {
            Id = nextMessageId++, Owner = owner, Direction = direction, Type = type, Text = text,
            Read = direction == 2, Date = date, ContactValue = contactValue, ContactType = contactType, ContactName = contactName,
        };
        Messages.Add(m);
        return m;
    }

    /// <summary>Stores the sender's outgoing copy and an incoming copy for each recipient on the
    /// service; returns the outgoing copy's id, or null when the group is unknown or the sender is
    /// not in it. Recipients outside the service only get the outgoing copy.</summary>
    public long? Send(User from, string contactValue, int contactType, int type, string text)
    {
        var cv = Normalize(contactValue);
        var now = DateTime.UtcNow;
        if (Groups.TryGetValue(cv, out var g))
        {
            if (!IsMember(g, from)) return null;
            var id = Add(from.Username, 2, type, text, g.Id, 5, null, now).Id;
            var name = DisplayName(from);
            foreach (var u in g.Members.Select(m => FindUser(m.Value)).Where(u => u != null && u != from).Distinct())
                Add(u!.Username, 1, type, text, g.Id, 5, name, now);
            return id;
        }
        if (contactType == 5 || cv == "") return null;
        var outId = Add(from.Username, 2, type, text, cv, contactType, null, now).Id;
        AddContact(from, cv, contactType);
        var to = FindUser(cv);
        if (to != null)
        {
            // The recipient sees the sender as the kind of value the sender used: the sender's
            // number when a number was messaged (username when the sender has no number).
            bool byNumber = to.Phone == cv && from.Phone != null;
            Add(to.Username, 1, type, text, byNumber ? from.Phone! : from.Username, byNumber ? 2 : 1, null, now);
        }
        return outId;
    }
}
