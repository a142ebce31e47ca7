// A small working replacement of the Jalvotec chat backend for local runs and tests: the host and the REST calls.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.WebUtilities;

namespace Jalvotec.Server;

/// <summary>
/// The server, started in-process: <c>using var s = JalvotecServer.Start(json);</c> then talk to <see cref="BaseUrl"/>
/// (REST) and <see cref="WebSocketUrl"/>; <see cref="State"/> lets a test drop sessions and look at the state.
/// </summary>
public sealed class JalvotecServer : IDisposable, IAsyncDisposable
{
	readonly WebApplication _app;
	readonly SocketHub _hub;
	int _stopped;

	/// <summary>"http://127.0.0.1:PORT", the address actually bound, without a trailing slash.</summary>
	public string BaseUrl { get; }
	/// <summary>"ws://127.0.0.1:PORT/ws".</summary>
	public string WebSocketUrl => "ws" + BaseUrl[4..] + "/ws";
	public ServerState State { get; }
	/// <summary>Cancelled when the server begins to stop (StopAsync, Ctrl+C or SIGTERM).</summary>
	public CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

	JalvotecServer(WebApplication app, ServerState state, SocketHub hub, string baseUrl)
	{
		_app = app; State = state; _hub = hub; BaseUrl = baseUrl;
	}

	/// <summary>Starts the server with the given data (the JSON of a data file) on a loopback URL; port 0 picks a free port.</summary>
	public static JalvotecServer Start(string dataJson, string url = "http://127.0.0.1:0") => Start(dataJson, url, console: false);

	/// <summary>With <paramref name="console"/> the host stops on Ctrl+C and SIGTERM; in-process it leaves the signals alone.</summary>
	internal static JalvotecServer Start(string dataJson, string url, bool console)
	{
		var state = ServerState.Load(dataJson);
		var uri = new Uri(url);
		if (uri.Scheme != "http") throw new ArgumentException("only http:// URLs are served: " + url);
		if (uri.Host != "localhost" && !(IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
			throw new ArgumentException("the server binds to loopback only: " + url);
		var bind = $"http://{(uri.Host == "localhost" ? "127.0.0.1" : uri.Host)}:{uri.Port}";

		var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
		builder.WebHost.UseUrls(bind);
		builder.Logging.SetMinimumLevel(LogLevel.Warning);
		builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));
		if (!console) builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
		var app = builder.Build();
		var hub = new SocketHub(state);
		var rest = new Rest(state);
		app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
		app.Map("/ws", (RequestDelegate)hub.Handle);
		app.MapPut("/sessions/{id}", (RequestDelegate)rest.PutSession);
		app.MapGet("/sessions/{id}", (RequestDelegate)rest.GetSession);
		app.MapGet("/is_email_available/{key}/reg", (RequestDelegate)rest.EmailAvailable);
		app.MapGet("/saml/v2/{enterprise}/auth", (RequestDelegate)rest.EnterprisePage);
		app.MapPut("/accounts/{id}/profile", (RequestDelegate)rest.PutProfile);
		app.MapPut("/accounts/{id}", (RequestDelegate)rest.PutAccount);
		app.MapPost("/organizations/{org}/invites", (RequestDelegate)rest.Invite);
		app.MapPut("/organizations/{org}/groups/{gid}", (RequestDelegate)rest.CreateRoom);
		app.MapPut("/organizations/{org}/accounts/{member}/groups/{room}", (RequestDelegate)rest.AddRoomMember);
		app.MapGet("/rooms/{room}/search", (RequestDelegate)rest.Search);
		app.MapPost("/rooms/{room}/files", (RequestDelegate)rest.Upload);
		app.MapGet("/files/{fid}/{name}", (RequestDelegate)rest.Download);
		app.Lifetime.ApplicationStopping.Register(state.AbortAll);
		app.StartAsync().GetAwaiter().GetResult();

		var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		var baseUrl = bound.TrimEnd('/');
		lock (state.Gate) state.BaseUrl = baseUrl;
		return new JalvotecServer(app, state, hub, baseUrl);
	}

	public async Task StopAsync()
	{
		if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
		State.AbortAll();
		await _app.StopAsync();
		await _app.DisposeAsync();
	}

	public void Dispose() => StopAsync().GetAwaiter().GetResult();
	public ValueTask DisposeAsync() => new(StopAsync());
}

/// <summary>A host lifetime that leaves the process's signals alone (for servers started inside tests).</summary>
internal sealed class QuietLifetime : IHostLifetime
{
	public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>The REST calls. Each reads its parameters, then computes its answer under the state lock, then writes it.</summary>
internal sealed class Rest
{
	readonly ServerState _st;
	public Rest(ServerState state) { _st = state; }

	static Task Json(HttpContext c, int status, JsonNode body)
	{
		c.Response.StatusCode = status;
		c.Response.ContentType = "application/json; charset=utf-8";
		return c.Response.WriteAsync(J.Text(body ?? new JsonObject()));
	}

	static (int, JsonNode) Fail(int status, string why) => (status, new JsonObject { ["error"] = why });
	static (int, JsonNode) Ok(JsonNode body = null) => (200, body ?? new JsonObject());

	static Task Reply(HttpContext c, (int Status, JsonNode Body) r)
	{
		if (r.Status != 204) return Json(c, r.Status, r.Body);
		c.Response.StatusCode = 204;
		return Task.CompletedTask;
	}

	static string Route(HttpContext c, string name) => c.Request.RouteValues[name]?.ToString();

	/// <summary>GetOrPost parameters: the query string, then a JSON object body or a form body (whatever the Content-Type says).</summary>
	static async Task<Dictionary<string, List<string>>> Params(HttpContext c)
	{
		var d = new Dictionary<string, List<string>>();
		void Add(string k, string v)
		{
			if (k == null || v == null) return;
			if (k.EndsWith("[]")) k = k[..^2];
			if (!d.TryGetValue(k, out var l)) d[k] = l = new List<string>();
			l.Add(v);
		}
		foreach (var q in c.Request.Query) foreach (var v in q.Value) Add(q.Key, v);
		if (c.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true)
		{
			foreach (var f in await c.Request.ReadFormAsync()) foreach (var v in f.Value) Add(f.Key, v);
			return d;
		}
		var body = (await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync()).Trim();
		if (body.StartsWith('{'))
		{
			try
			{
				foreach (var (k, v) in (JsonObject)JsonNode.Parse(body))
					if (v is JsonArray a) foreach (var x in a) Add(k, J.S(x));
					else Add(k, J.S(v));
			}
			catch (Exception) { }
		}
		else if (body.Length > 0)
			foreach (var (k, v) in QueryHelpers.ParseQuery(body)) foreach (var x in v) Add(k, x);
		return d;
	}

	static string One(Dictionary<string, List<string>> p, string name) => p.TryGetValue(name, out var l) ? l.FirstOrDefault() : null;

	/// <summary>The account id of the request's session cookie, or null. Call under the lock.</summary>
	string Caller(HttpContext c) => _st.SessionByCookie(c.Request.Cookies["sid"])?.AccountId;

	static JsonObject SessionJson(SessionInfo s) => new() { ["id"] = s.Id, ["account_id"] = s.AccountId };

	async Task Run(HttpContext c, Func<Dictionary<string, List<string>>, string, (int, JsonNode)> work, bool readParams = true)
	{
		var p = readParams ? await Params(c) : new Dictionary<string, List<string>>();
		(int, JsonNode) r;
		lock (_st.Gate) r = work(p, Caller(c));
		await Reply(c, r);
	}

	public Task PutSession(HttpContext c) => Run(c, (p, _) =>
	{
		var id = Route(c, "id");
		string email = One(p, "email"), password = One(p, "password"), token = One(p, "token");
		string pushType = One(p, "push_type"), pushToken = One(p, "push_token");
		string acc = null;
		if (email != null || password != null)
		{
			var a = _st.FindByEmail(email);
			if (a != null && a.Password != null && a.Password == password && a.Status != "suspended") acc = a.Id;
		}
		else if (token != null)
		{
			if (_st.LoginTokens.Remove(token, out var t)) acc = t;
		}
		else if (pushType != null || pushToken != null)
		{
			if (!_st.Sessions.TryGetValue(id, out var s)) return Fail(404, "unknown session");
			if (s.Cookie != c.Request.Cookies["sid"]) return Fail(403, "cookie does not belong to the session");
			s.PushType = pushType;
			s.PushToken = pushToken;
			_st.PushTeamSyncs(s.AccountId);
			return Ok(SessionJson(s));
		}
		else return Fail(400, "no credentials, token or push token");
		if (acc == null) return Fail(403, "bad credentials");

		var session = new SessionInfo
		{
			Id = id, Cookie = J.RandomHex(40), AccountId = acc, DeviceType = One(p, "device_type"), PushType = pushType, PushToken = pushToken,
		};
		_st.Sessions[id] = session;
		c.Response.Headers.Append("Set-Cookie", $"sid={session.Cookie}; Path=/; Expires={DateTime.UtcNow.AddYears(10):R}");
		if (!string.IsNullOrEmpty(pushToken)) _st.PushTeamSyncs(acc);
		return Ok(SessionJson(session));
	});

	public Task GetSession(HttpContext c) => Run(c, (_, _) =>
	{
		if (!_st.Sessions.TryGetValue(Route(c, "id"), out var s)) return Fail(404, "unknown session");
		if (s.Cookie != c.Request.Cookies["sid"]) return Fail(403, "cookie does not belong to the session");
		return Ok(SessionJson(s));
	}, readParams: false);

	public Task EmailAvailable(HttpContext c) => Run(c, (_, _) =>
	{
		var key = Route(c, "key") ?? "";
		int at = key.IndexOf('@');
		if (at < 0) return Fail(400, "expected {md5}@{domain}");
		string md5 = key[..at].ToLowerInvariant(), domain = key[(at + 1)..];
		bool taken = _st.Accounts.Values.Any(a => a.Email != null && (J.Md5(a.Email) == md5 || J.Md5(a.Email.ToLowerInvariant()) == md5));
		var ents = new JsonArray { null };
		foreach (var e in _st.Enterprises.Where(e => string.Equals(e.Domain, domain, StringComparison.OrdinalIgnoreCase))) ents.Add(e.Id);
		return Ok(new JsonObject { ["available"] = !taken, ["canClaimEmailDomain"] = false, ["enterprises"] = ents });
	}, readParams: false);

	/// <summary>The enterprise sign-in stand-in: one link per account of the enterprise, each with a fresh single-use token.</summary>
	public Task EnterprisePage(HttpContext c)
	{
		var sb = new StringBuilder();
		lock (_st.Gate)
		{
			var e = _st.Enterprises.FirstOrDefault(x => x.Id == Route(c, "enterprise"));
			if (e == null) { c.Response.StatusCode = 404; c.Response.ContentType = "text/plain"; return c.Response.WriteAsync("unknown enterprise"); }
			var accounts = e.AccountIds?.Where(_st.Accounts.ContainsKey).Select(id => _st.Accounts[id])
				?? _st.Accounts.Values.Where(a => a.Email?.EndsWith("@" + e.Domain, StringComparison.OrdinalIgnoreCase) == true);
			var title = WebUtility.HtmlEncode(e.Name ?? e.Id);
			sb.Append($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title} sign-in</title></head><body>\n<h1>{title}</h1>\n<p>Choose the account to sign in with.</p>\n<ul>\n");
			foreach (var a in accounts)
			{
				var token = "s." + J.RandomHex(32);
				_st.LoginTokens[token] = a.Id;
				sb.Append($"<li><a href=\"jalvotec://app?token={token}\">Sign in as {WebUtility.HtmlEncode(a.Name)}</a> ({WebUtility.HtmlEncode(a.Email)})</li>\n");
			}
			sb.Append("</ul>\n</body></html>\n");
		}
		c.Response.ContentType = "text/html; charset=utf-8";
		return c.Response.WriteAsync(sb.ToString());
	}

	public async Task PutProfile(HttpContext c)
	{
		JsonObject profile = null;
		try { profile = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject; } catch (Exception) { }
		await Run(c, (_, caller) =>
		{
			if (caller == null || caller != Route(c, "id")) return Fail(403, "not this account");
			if (profile == null) return Fail(400, "a JSON object expected");
			_st.Accounts[caller].Profile = profile;
			_st.SendTo([caller], new JsonObject { ["type"] = "announce", ["params"] = new JsonObject { ["profile"] = profile.DeepClone() } });
			return Ok();
		}, readParams: false);
	}

	public Task PutAccount(HttpContext c) => Run(c, (p, caller) =>
	{
		string name = One(p, "name"), email = One(p, "email")?.Trim(), password = One(p, "password"), confirm = One(p, "confirm_password");
		if (caller == null || caller != Route(c, "id")) return Fail(403, "not this account");
		var a = _st.Accounts[caller];
		if (name == null && email == null && password == null) return Fail(400, "nothing to change");
		if ((email != null || password != null) && (confirm == null || confirm != a.Password)) return Fail(403, "wrong password");
		if (name != null && name.Trim().Length == 0) return Fail(400, "empty name");
		if (email != null && !ServerState.EmailRx.IsMatch(email)) return Fail(400, "not an e-mail address");
		if (email != null && _st.FindByEmail(email) is { } other && other != a) return Fail(409, "e-mail taken");
		if (password != null && password.Length == 0) return Fail(400, "empty password");
		if (name != null) a.Name = name.Trim();
		if (email != null) a.Email = email;
		if (password != null) a.Password = password;
		_st.PushAccountSync(caller);
		if (name != null || email != null) _st.PushTeamSyncs(caller);
		return Ok();
	});

	public Task Invite(HttpContext c) => Run(c, (p, caller) =>
	{
		var org = Route(c, "org");
		var email = One(p, "email")?.Trim();
		if (caller == null || !_st.IsMember(caller, org)) return Fail(403, "not a member of the team");
		if (email == null || !ServerState.EmailRx.IsMatch(email)) return Fail(400, "not an e-mail address");
		var a = _st.FindByEmail(email);
		if (a == null)
		{
			string id;
			do id = J.RandomHex(_st.IdLength); while (_st.Accounts.ContainsKey(id) || _st.Teams.ContainsKey(id) || _st.Rooms.ContainsKey(id));
			a = new Account { Id = id, Email = email, Name = email[..email.IndexOf('@')], Status = "email_reservation" };
			_st.Accounts[id] = a;
		}
		if (!_st.IsMember(a.Id, org))
			_st.Memberships.Add(new Membership { AccountId = a.Id, OrgId = org, Role = "member", AcceptPending = true, AcceptToken = "i." + J.RandomHex(32) });
		foreach (var gid in p.GetValueOrDefault("group_ids") ?? [])
			if (_st.Rooms.TryGetValue(gid, out var r) && r.OrgId == org && r.Restricted && !r.MemberIds.Contains(a.Id))
				r.MemberIds.Add(a.Id);
		_st.PushTeamSync(org);
		_st.PushAccountSync(a.Id);
		return Ok();
	});

	public Task CreateRoom(HttpContext c) => Run(c, (p, caller) =>
	{
		string org = Route(c, "org"), gid = Route(c, "gid"), name = One(p, "name")?.Trim();
		if (caller == null || !_st.IsMember(caller, org)) return Fail(403, "not a member of the team");
		if (string.IsNullOrEmpty(name)) return Fail(400, "name missing");
		if (!ServerState.IdRx.IsMatch(gid) || _st.Accounts.ContainsKey(gid) || _st.Teams.ContainsKey(gid)) return Fail(400, "bad group id");
		if (_st.Rooms.TryGetValue(gid, out var r))
		{
			if (r.OrgId != org) return Fail(409, "group id taken");
			r.Name = name;
		}
		else _st.Rooms[gid] = new Room { Id = gid, OrgId = org, Name = name, MemberIds = [caller] };
		_st.PushTeamSync(org);
		return Ok();
	});

	public Task AddRoomMember(HttpContext c) => Run(c, (_, caller) =>
	{
		string org = Route(c, "org"), member = Route(c, "member"), room = Route(c, "room");
		if (caller == null || !_st.IsMember(caller, org)) return Fail(403, "not a member of the team");
		if (!_st.Rooms.TryGetValue(room, out var r) || r.OrgId != org) return Fail(404, "unknown group");
		if (!_st.IsMember(member, org)) return Fail(404, "unknown member");
		if (r.Restricted && !r.MemberIds.Contains(caller)) return Fail(403, "not a member of the group");
		if (!r.MemberIds.Contains(member)) r.MemberIds.Add(member);
		_st.PushTeamSync(org);
		return (204, null);
	});

	/// <summary>Text messages containing q (case-insensitive), newest first, each match wrapped in hs…he.</summary>
	public Task Search(HttpContext c) => Run(c, (p, caller) =>
	{
		string q = One(p, "q") ?? "", hs = One(p, "hs") ?? "", he = One(p, "he") ?? "";
		if (caller == null || !_st.ResolveRoom(caller, Route(c, "room"), out var canon, out _)) return Fail(403, "not a member of the room");
		var results = new JsonArray();
		if (q.Length > 0 && _st.Logs.TryGetValue(canon, out var log))
			foreach (var m in Enumerable.Reverse(log.Messages))
			{
				var text = J.S(m["params"]?["text"]);
				if (J.S(m["type"]) != "text" || text == null || !text.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
				var copy = (JsonObject)m.DeepClone();
				copy["params"]["text"] = Mark(text, q, hs, he);
				results.Add(copy);
			}
		return Ok(new JsonObject { ["results"] = results });
	});

	static string Mark(string text, string q, string hs, string he)
	{
		var sb = new StringBuilder();
		int i = 0, j;
		while ((j = text.IndexOf(q, i, StringComparison.OrdinalIgnoreCase)) >= 0)
		{
			sb.Append(text, i, j - i).Append(hs).Append(text, j, q.Length).Append(he);
			i = j + q.Length;
		}
		return sb.Append(text, i, text.Length - i).ToString();
	}

	public async Task Upload(HttpContext c)
	{
		bool allowed;
		lock (_st.Gate) allowed = Caller(c) is { } caller && _st.ResolveRoom(caller, Route(c, "room"), out _, out _);
		if (!allowed) { await Reply(c, Fail(403, "not a member of the room")); return; }
		if (!c.Request.HasFormContentType) { await Reply(c, Fail(400, "multipart/form-data expected")); return; }
		var file = (await c.Request.ReadFormAsync()).Files.FirstOrDefault();
		if (file == null) { await Reply(c, Fail(400, "no file part")); return; }
		var ms = new MemoryStream();
		await file.CopyToAsync(ms);
		var name = Path.GetFileName(string.IsNullOrEmpty(file.FileName) ? file.Name : file.FileName);
		if (string.IsNullOrEmpty(name)) name = "file";
		var f = new StoredFile
		{
			Id = J.RandomHex(32), Name = name, Bytes = ms.ToArray(),
			ContentType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
		};
		string url;
		lock (_st.Gate)
		{
			_st.Files[f.Id] = f;
			url = $"{_st.BaseUrl}/files/{f.Id}/{Uri.EscapeDataString(name)}";
		}
		await Reply(c, Ok(new JsonObject { ["url"] = url }));
	}

	public async Task Download(HttpContext c)
	{
		StoredFile f;
		lock (_st.Gate) _st.Files.TryGetValue(Route(c, "fid") ?? "", out f);
		if (f == null) { c.Response.StatusCode = 404; return; }
		c.Response.ContentType = f.ContentType;
		c.Response.ContentLength = f.Bytes.Length;
		await c.Response.Body.WriteAsync(f.Bytes);
	}
}
