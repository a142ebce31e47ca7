// A small working replacement of the Jalvotec chat backend for local runs and tests: the in-memory state and every view computed from it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalvotec.Server;

internal sealed class Account
{
	public string Id, Email, Password, Name, Status;
	public JsonObject Profile = new();
	public long LastOnlineTs;
	public int TzOffset;
}

internal sealed class Membership { public string AccountId, OrgId, Role, AcceptToken; public bool AcceptPending; }
internal sealed class Team { public string Id, Name, ShortName; public JsonObject Profile = new(); }
internal sealed class Room { public string Id, OrgId, Name; public bool Restricted, Support; public List<string> MemberIds = new(); }
internal sealed class Enterprise { public string Id, Name, Domain; public List<string> AccountIds; }
internal sealed class SessionInfo { public string Id, Cookie, AccountId, DeviceType, PushType, PushToken; }
internal sealed class StoredFile { public string Id, Name, ContentType; public byte[] Bytes; }

/// <summary>History of one room (forum id or dialog id "a-b").</summary>
internal sealed class RoomLog
{
	public readonly List<JsonObject> Messages = new();
	public long LastSeq, Version;
	public bool OffRecord;
}

/// <summary>JSON helpers shared by the REST and WebSocket parts.</summary>
internal static class J
{
	public static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	public static string Text(JsonNode n) => n?.ToJsonString(Opts);

	public static string S(JsonNode n)
	{
		if (n is not JsonValue v) return null;
		if (v.TryGetValue<string>(out var s)) return s;
		if (v.TryGetValue<long>(out var l)) return l.ToString();
		return v.TryGetValue<bool>(out var b) ? (b ? "true" : "false") : null;
	}

	public static long? L(JsonNode n)
	{
		if (n is not JsonValue v) return null;
		if (v.TryGetValue<long>(out var l)) return l;
		if (v.TryGetValue<double>(out var d)) return (long)d;
		return v.TryGetValue<string>(out var s) && long.TryParse(s, out l) ? l : null;
	}

	public static double? D(JsonNode n)
	{
		if (n is not JsonValue v) return null;
		if (v.TryGetValue<double>(out var d)) return d;
		return v.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
	}

	public static bool B(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

	public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	public static string RandomHex(int chars) => Convert.ToHexString(RandomNumberGenerator.GetBytes((chars + 1) / 2)).ToLowerInvariant()[..chars];

	/// <summary>An etag: a short hash of the JSON it stands for.</summary>
	public static string Etag(JsonNode n) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text(n) ?? "null")))[..16].ToLowerInvariant();

	public static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

	public static JsonArray Strings(IEnumerable<string> items) => new(items.Select(x => (JsonNode)x).ToArray());
}

/// <summary>
/// All state of the server. Every member is used under <see cref="Gate"/>; the public methods take it themselves.
/// </summary>
public sealed class ServerState
{
	internal readonly object Gate = new();
	internal readonly string Instance = J.RandomHex(6);
	internal string BaseUrl = "";
	internal readonly Dictionary<string, Account> Accounts = new();
	internal readonly List<Membership> Memberships = new();
	internal readonly Dictionary<string, Team> Teams = new();
	internal readonly Dictionary<string, Room> Rooms = new();
	internal readonly List<Enterprise> Enterprises = new();
	internal readonly Dictionary<string, RoomLog> Logs = new();
	internal readonly Dictionary<string, SessionInfo> Sessions = new();
	internal readonly Dictionary<string, string> LoginTokens = new();
	internal readonly Dictionary<string, StoredFile> Files = new();
	internal readonly Dictionary<(string Account, string Room), long> Reads = new();
	internal readonly List<Client> Clients = new();
	internal int IdLength = 16;
	internal static readonly Regex IdRx = new(@"^\w+$");
	internal static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

	// ---- loading -------------------------------------------------------------------------------

	public static ServerState Load(string dataJson)
	{
		var root = JsonNode.Parse(dataJson) as JsonObject ?? throw new FormatException("data: a JSON object expected");
		var st = new ServerState();
		IEnumerable<JsonObject> List(string name) => (root[name] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
		string Id(JsonObject o, string what)
		{
			var id = J.S(o["id"]);
			if (id == null || !IdRx.IsMatch(id)) throw new FormatException($"data: {what} id '{id}' must match \\w+ (no '-')");
			return id;
		}
		foreach (var o in List("accounts"))
		{
			var a = new Account
			{
				Id = Id(o, "account"), Email = J.S(o["email"]), Password = J.S(o["password"]),
				Name = J.S(o["name"]) ?? J.S(o["email"]), Status = J.S(o["status"]) ?? "active",
				Profile = o["profile"]?.DeepClone() as JsonObject ?? new JsonObject(),
			};
			st.Accounts[a.Id] = a;
			st.IdLength = a.Id.Length;
		}
		foreach (var o in List("teams"))
		{
			var t = new Team { Id = Id(o, "team"), Name = J.S(o["name"]), Profile = o["profile"]?.DeepClone() as JsonObject ?? new JsonObject() };
			t.ShortName = J.S(o["short_name"]) ?? t.Name;
			st.Teams[t.Id] = t;
		}
		foreach (var o in List("memberships"))
		{
			var m = new Membership
			{
				AccountId = J.S(o["account_id"]), OrgId = J.S(o["org_id"]), Role = J.S(o["role"]) ?? "member",
				AcceptPending = J.B(o["accept_pending"]), AcceptToken = J.S(o["accept_token"]),
			};
			if (!st.Accounts.ContainsKey(m.AccountId ?? "") || !st.Teams.ContainsKey(m.OrgId ?? ""))
				throw new FormatException($"data: membership {m.AccountId}/{m.OrgId} names an unknown account or team");
			st.Memberships.Add(m);
		}
		foreach (var o in List("rooms"))
		{
			var r = new Room
			{
				Id = Id(o, "room"), OrgId = J.S(o["org_id"]), Name = J.S(o["name"]), Restricted = J.B(o["restricted"]), Support = J.B(o["support"]),
				MemberIds = (o["member_ids"] as JsonArray ?? new JsonArray()).Select(J.S).Where(x => x != null).ToList(),
			};
			if (!st.Teams.ContainsKey(r.OrgId ?? "")) throw new FormatException($"data: room {r.Id} names an unknown team");
			st.Rooms[r.Id] = r;
		}
		foreach (var o in List("enterprises"))
		{
			var e = new Enterprise { Id = Id(o, "enterprise"), Name = J.S(o["name"]), Domain = J.S(o["domain"]) };
			if (o["account_ids"] is JsonArray ids) e.AccountIds = ids.Select(J.S).Where(x => x != null).ToList();
			st.Enterprises.Add(e);
		}
		long ts = J.Now() - 3600_000;
		foreach (var o in List("messages"))
		{
			var from = J.S(o["from"]);
			if (!st.Accounts.TryGetValue(from ?? "", out var acc)) throw new FormatException($"data: message from unknown account {from}");
			var room = st.Canonical(J.S(o["room_id"]));
			if (room == null) throw new FormatException($"data: message in unknown room {J.S(o["room_id"])}");
			var log = st.Log(room);
			var p = o["params"]?.DeepClone() as JsonObject ?? new JsonObject { ["text"] = J.S(o["text"]) ?? "" };
			if (p["data"] is not JsonObject) p["data"] = new JsonObject { ["id"] = Guid.NewGuid().ToString() };
			log.Messages.Add(new JsonObject
			{
				["type"] = "text", ["room_id"] = room, ["seq"] = ++log.LastSeq, ["ts"] = J.L(o["ts"]) ?? (ts += 60_000),
				["from"] = st.FromOf(acc), ["params"] = p,
			});
			log.Version++;
		}
		return st;
	}

	// ---- public API for tests ------------------------------------------------------------------

	/// <summary>Forget a session: its cookie no longer works, GET sessions/{id} answers 404, its sockets are closed.</summary>
	public bool DropSession(string sessionId)
	{
		lock (Gate)
		{
			if (!Sessions.Remove(sessionId ?? "")) return false;
			foreach (var c in Clients.Where(c => c.SessionId == sessionId).ToList()) c.Abort();
			return true;
		}
	}

	/// <summary>Drop every session of an account; returns how many were dropped.</summary>
	public int DropSessionsOf(string accountId)
	{
		lock (Gate) return Sessions.Values.Where(s => s.AccountId == accountId).Select(s => s.Id).ToList().Count(DropSession);
	}

	public IReadOnlyList<string> SessionIdsOf(string accountId)
	{
		lock (Gate) return Sessions.Values.Where(s => s.AccountId == accountId).Select(s => s.Id).ToList();
	}

	/// <summary>Number of open WebSockets of an account.</summary>
	public int SocketCount(string accountId)
	{
		lock (Gate) return Clients.Count(c => c.AccountId == accountId);
	}

	/// <summary>Issue a single-use login token ("s.…") for an account, as the enterprise page does.</summary>
	public string IssueLoginToken(string accountId)
	{
		lock (Gate)
		{
			if (!Accounts.ContainsKey(accountId ?? "")) throw new ArgumentException("unknown account " + accountId);
			var token = "s." + J.RandomHex(32);
			LoginTokens[token] = accountId;
			return token;
		}
	}

	/// <summary>The stored history of a room (forum id or dialog id) as a JSON array, ascending seq.</summary>
	public string HistoryJson(string roomId)
	{
		lock (Gate) return J.Text(new JsonArray(Logs.TryGetValue(Canonical(roomId) ?? "", out var log) ? log.Messages.Select(m => m.DeepClone()).ToArray() : []));
	}

	/// <summary>The id of the account with that e-mail, or null.</summary>
	public string AccountIdByEmail(string email)
	{
		lock (Gate) return FindByEmail(email)?.Id;
	}

	// ---- queries ------------------------------------------------------------------------------

	internal Account FindByEmail(string email) =>
		email == null ? null : Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

	internal SessionInfo SessionByCookie(string cookie) =>
		string.IsNullOrEmpty(cookie) ? null : Sessions.Values.FirstOrDefault(s => s.Cookie == cookie);

	internal Membership MembershipOf(string acc, string org) => Memberships.FirstOrDefault(m => m.AccountId == acc && m.OrgId == org);
	internal bool IsMember(string acc, string org) => MembershipOf(acc, org) != null;
	internal List<string> MembersOf(string org) => Memberships.Where(m => m.OrgId == org).Select(m => m.AccountId).Distinct().ToList();
	internal List<string> TeamsOf(string acc) => Memberships.Where(m => m.AccountId == acc).Select(m => m.OrgId).Distinct().ToList();
	internal bool ShareTeam(string a, string b) => TeamsOf(a).Intersect(TeamsOf(b)).Any();
	internal IEnumerable<Client> SocketsOf(string acc) => Clients.Where(c => c.AccountId == acc);

	internal RoomLog Log(string room)
	{
		if (!Logs.TryGetValue(room, out var log)) Logs[room] = log = new RoomLog();
		return log;
	}

	/// <summary>The canonical id of an existing forum or of a dialog between two existing accounts; null otherwise.</summary>
	internal string Canonical(string roomId)
	{
		if (string.IsNullOrEmpty(roomId)) return null;
		if (Rooms.ContainsKey(roomId)) return roomId;
		var parts = roomId.Split('-');
		if (parts.Length != 2 || parts[0] == parts[1] || !parts.All(Accounts.ContainsKey)) return null;
		Array.Sort(parts, StringComparer.Ordinal);
		return parts[0] + "-" + parts[1];
	}

	/// <summary>Resolves a room the account may use; gives the canonical id and the room's member account ids.</summary>
	internal bool ResolveRoom(string acc, string roomId, out string canon, out List<string> members)
	{
		members = null;
		canon = Canonical(roomId);
		if (canon == null) return false;
		if (Rooms.TryGetValue(canon, out var room))
		{
			if (!IsMember(acc, room.OrgId) || (room.Restricted && !room.MemberIds.Contains(acc))) return false;
			members = room.Restricted ? room.MemberIds.ToList() : MembersOf(room.OrgId);
			return true;
		}
		var ids = canon.Split('-');
		if (!ids.Contains(acc) || !ShareTeam(ids[0], ids[1])) return false;
		members = ids.ToList();
		return true;
	}

	internal bool CanSeeForum(string acc, Room r) => IsMember(acc, r.OrgId) && (!r.Restricted || r.MemberIds.Contains(acc));

	// ---- views ---------------------------------------------------------------------------------

	internal JsonObject FromOf(Account a) => new() { ["id"] = a.Id, ["name"] = a.Name, ["status"] = a.Status };

	internal JsonObject AccountValue(Account a) => new()
	{
		["id"] = a.Id, ["email"] = a.Email, ["name"] = a.Name, ["status"] = a.Status, ["profile"] = a.Profile.DeepClone(),
		["memberships"] = new JsonArray(Memberships.Where(m => m.AccountId == a.Id).Select(m => (JsonNode)new JsonObject
		{
			["org_id"] = m.OrgId, ["role"] = m.Role, ["accept_pending"] = m.AcceptPending, ["accept_token"] = m.AcceptToken,
		}).ToArray()),
	};

	internal JsonObject AccountSync(string acc)
	{
		var value = AccountValue(Accounts[acc]);
		return new JsonObject { ["type"] = "sync", ["params"] = new JsonObject { ["account"] = new JsonObject { ["value"] = value, ["etag"] = J.Etag(value) } } };
	}

	internal JsonObject TeamValue(Team t) => new() { ["id"] = t.Id, ["name"] = t.Name, ["short_name"] = t.ShortName, ["profile"] = t.Profile.DeepClone() };

	/// <summary>"online"/"away"/… as last reported by an open socket of the account; "offline" without one.</summary>
	internal string PresenceOf(string acc)
	{
		var live = SocketsOf(acc).ToList();
		if (live.Count == 0) return "offline";
		var latest = live.Where(c => c.Presence != null).OrderByDescending(c => c.PresenceStamp).FirstOrDefault();
		return J.S(latest?.Presence["status"]) ?? "online";
	}

	/// <summary>Read position and unread figures of a room from the viewer's side.</summary>
	internal void AddSummary(JsonObject o, string viewer, string room)
	{
		var read = Reads.GetValueOrDefault((viewer, room));
		var texts = Logs.TryGetValue(room, out var log) ? log.Messages.Where(m => J.S(m["type"]) == "text").ToList() : new List<JsonObject>();
		var unread = texts.Where(m => J.L(m["seq"]) > read && J.S(m["from"]?["id"]) != viewer).ToList();
		var last = texts.LastOrDefault();
		o["read_seq"] = read;
		o["last_message_ts"] = last == null ? 0 : J.L(last["ts"]) ?? 0;
		o["unread_count"] = unread.Count;
		o["unread_mentioned"] = unread.Any(m => (m["params"]?["data"]?["mention_ids"] as JsonArray)?.Any(x => J.S(x) == viewer) == true);
		o["last_message"] = last == null ? null : new JsonObject
		{
			["text"] = J.S(last["params"]?["text"]),
			["from"] = new JsonObject { ["id"] = J.S(last["from"]?["id"]), ["name"] = J.S(last["from"]?["name"]) },
		};
	}

	internal JsonArray DialogsValue(string viewer, string org) => new(MembersOf(org).Where(id => id != viewer).Select(id =>
	{
		var a = Accounts[id];
		var o = new JsonObject
		{
			["id"] = a.Id, ["name"] = a.Name, ["email"] = a.Email, ["status"] = a.Status, ["last_online_ts"] = a.LastOnlineTs,
			["time_zone_offset"] = a.TzOffset, ["has_mobile"] = Sessions.Values.Any(s => s.AccountId == id && !string.IsNullOrEmpty(s.PushToken)),
			["presence"] = PresenceOf(id),
			["memberships"] = new JsonArray(Memberships.Where(m => m.AccountId == id).Select(m => (JsonNode)new JsonObject
			{
				["org_id"] = m.OrgId, ["role"] = m.Role, ["accept_pending"] = m.AcceptPending,
			}).ToArray()),
		};
		AddSummary(o, viewer, Canonical(viewer + "-" + id));
		return (JsonNode)o;
	}).ToArray());

	internal JsonArray ForumsValue(string viewer, string org) => new(Rooms.Values.Where(r => r.OrgId == org && CanSeeForum(viewer, r)).Select(r =>
	{
		var o = new JsonObject
		{
			["id"] = r.Id, ["name"] = r.Name, ["org_id"] = r.OrgId, ["restricted"] = r.Restricted, ["support"] = r.Support,
			["member_ids"] = J.Strings(r.MemberIds),
		};
		AddSummary(o, viewer, r.Id);
		return (JsonNode)o;
	}).ToArray());

	/// <summary>The team sync for a viewer; a section whose etag in <paramref name="request"/> is current comes without value.</summary>
	internal JsonObject TeamSync(string viewer, string org, JsonObject request)
	{
		var p = new JsonObject();
		void Section(string name, JsonNode value)
		{
			var etag = J.Etag(value);
			p[name] = J.S(request?[name]?["etag"]) == etag ? new JsonObject { ["etag"] = etag } : new JsonObject { ["etag"] = etag, ["value"] = value };
		}
		Section("organization", TeamValue(Teams[org]));
		Section("accounts", DialogsValue(viewer, org));
		Section("forums", ForumsValue(viewer, org));
		return new JsonObject { ["type"] = "sync", ["org_id"] = org, ["params"] = p };
	}

	internal string HistoryEtag(RoomLog log) => $"{Instance}.{log.Version}";

	// ---- pushes -------------------------------------------------------------------------------

	internal void SendTo(IEnumerable<string> accounts, JsonNode msg, Client except = null)
	{
		var set = accounts.ToHashSet();
		var text = J.Text(msg);
		foreach (var c in Clients.Where(c => set.Contains(c.AccountId) && c != except)) c.Send(text);
	}

	/// <summary>A full team sync (all values) to every socket of the team's members.</summary>
	internal void PushTeamSync(string org)
	{
		foreach (var acc in MembersOf(org))
		{
			var sockets = SocketsOf(acc).ToList();
			if (sockets.Count == 0) continue;
			var text = J.Text(TeamSync(acc, org, null));
			foreach (var c in sockets) c.Send(text);
		}
	}

	/// <summary>A full team sync of each team of the account, to all their members (after a change others see).</summary>
	internal void PushTeamSyncs(string acc)
	{
		foreach (var org in TeamsOf(acc)) PushTeamSync(org);
	}

	internal void PushAccountSync(string acc) => SendTo([acc], AccountSync(acc));

	internal void AbortAll()
	{
		lock (Gate) foreach (var c in Clients.ToList()) c.Abort();
	}
}
