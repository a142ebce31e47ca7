// A small working replacement of the Jalvotec chat backend for local runs and tests: the WebSocket at /ws.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Jalvotec.Server;

/// <summary>One open WebSocket. Frames go out in order through a queue that one loop drains.</summary>
internal sealed class Client
{
	public readonly WebSocket Ws;
	public readonly string AccountId, SessionId;
	public JsonObject Presence;
	public long PresenceStamp;
	readonly Channel<string> _outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
	readonly CancellationTokenSource _abort = new();

	public Client(WebSocket ws, string accountId, string sessionId) { Ws = ws; AccountId = accountId; SessionId = sessionId; }

	public CancellationToken Aborted => _abort.Token;
	public void Send(string text) => _outbox.Writer.TryWrite(text);
	public void Send(JsonNode msg) => Send(J.Text(msg));
	public void Abort() { _outbox.Writer.TryComplete(); try { _abort.Cancel(); } catch (ObjectDisposedException) { } }
	public void Complete() => _outbox.Writer.TryComplete();

	public async Task SendLoop()
	{
		try
		{
			await foreach (var text in _outbox.Reader.ReadAllAsync())
				await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, _abort.Token);
		}
		catch (Exception) { Ws.Abort(); }
	}
}

internal sealed class SocketHub
{
	readonly ServerState _st;
	long _presenceCounter;

	public SocketHub(ServerState state) { _st = state; }

	public async Task Handle(HttpContext ctx)
	{
		if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
		SessionInfo session;
		lock (_st.Gate) session = _st.SessionByCookie(ctx.Request.Cookies["sid"]);
		if (session == null) { ctx.Response.StatusCode = 403; return; }

		using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
		var cl = new Client(ws, session.AccountId, session.Id);
		var sender = cl.SendLoop();
		lock (_st.Gate)
		{
			if (!_st.Sessions.ContainsKey(session.Id)) cl.Abort();
			_st.Clients.Add(cl);
			cl.Send(_st.AccountSync(cl.AccountId));
		}
		try
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, cl.Aborted);
			var buffer = new byte[16 * 1024];
			var frame = new MemoryStream();
			while (ws.State == WebSocketState.Open)
			{
				var r = await ws.ReceiveAsync(buffer, linked.Token);
				if (r.MessageType == WebSocketMessageType.Close) break;
				frame.Write(buffer, 0, r.Count);
				if (!r.EndOfMessage) continue;
				var text = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
				frame.SetLength(0);
				if (r.MessageType == WebSocketMessageType.Text) Dispatch(cl, text);
			}
		}
		catch (Exception) { }
		finally
		{
			lock (_st.Gate)
			{
				_st.Clients.Remove(cl);
				if (!_st.SocketsOf(cl.AccountId).Any() && _st.Accounts.TryGetValue(cl.AccountId, out var acc))
				{
					acc.LastOnlineTs = J.Now();
					foreach (var org in _st.TeamsOf(cl.AccountId))
						_st.SendTo(_st.MembersOf(org), new JsonObject
						{
							["type"] = "presence", ["org_id"] = org, ["from"] = new JsonObject { ["id"] = cl.AccountId },
							["params"] = new JsonObject { ["status"] = "offline", ["ts"] = acc.LastOnlineTs, ["tz_offset"] = 0 },
						});
				}
			}
			cl.Complete();
			await sender;
			if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
			{
				try
				{
					using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2));
					await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", t.Token);
				}
				catch (Exception) { }
			}
		}
	}

	/// <summary>One frame from a client: a JSON object, or an array of them. Anything else is ignored.</summary>
	internal void Dispatch(Client cl, string text)
	{
		JsonNode node;
		try { node = JsonNode.Parse(text); } catch (Exception) { return; }
		var items = node is JsonArray arr ? arr.OfType<JsonObject>().ToList() : node is JsonObject o ? [o] : [];
		foreach (var m in items)
		{
			try { lock (_st.Gate) Handle(cl, m); }
			catch (Exception e) { Console.Error.WriteLine($"jalvotec server: message ignored ({e.GetType().Name}: {e.Message})"); }
		}
	}

	void Handle(Client cl, JsonObject m)
	{
		if (!_st.Sessions.ContainsKey(cl.SessionId)) { cl.Abort(); return; }
		var type = J.S(m["type"]);
		var p = m["params"] as JsonObject;
		var org = J.S(m["org_id"]);
		var room = J.S(m["room_id"]);
		switch (type)
		{
			case "sync" when p != null:
				if (!string.IsNullOrEmpty(room))
				{
					if (p["history"] is JsonObject h) History(cl, room, h);
					else if (p["read"] is JsonObject rd) Read(cl, room, J.L(rd["seq"]));
				}
				else if (!string.IsNullOrEmpty(org))
				{
					if (!_st.IsMember(cl.AccountId, org) || !_st.Teams.ContainsKey(org)) return;
					cl.Send(_st.TeamSync(cl.AccountId, org, p));
					cl.Send(new JsonObject { ["type"] = "check", ["org_id"] = org });
				}
				else
				{
					if (p.ContainsKey("account")) cl.Send(_st.AccountSync(cl.AccountId));
					if (p["preview"] is JsonObject pv) Preview(cl, pv);
				}
				break;
			case "text": Text(cl, room, m, p); break;
			case "on_record" or "off_record": Record(cl, room, type); break;
			case "typing" or "reset_typing":
				if (_st.ResolveRoom(cl.AccountId, room, out var canon, out var members))
					_st.SendTo(members.Where(x => x != cl.AccountId), new JsonObject
					{
						["type"] = type, ["room_id"] = canon, ["from"] = new JsonObject { ["id"] = cl.AccountId },
					});
				break;
			case "read": Read(cl, room, J.L(m["seq"]) ?? J.L(p?["seq"])); break;
			case "presence": Presence(cl, org, p); break;
			case "check":
				var orgs = (m["org_ids"] as JsonArray ?? new JsonArray()).Select(J.S).Append(org).Where(x => !string.IsNullOrEmpty(x)).Distinct();
				foreach (var t in orgs.Where(t => _st.IsMember(cl.AccountId, t)))
					foreach (var other in _st.MembersOf(t).Where(x => x != cl.AccountId))
					{
						var latest = _st.SocketsOf(other).Where(c => c.Presence != null).OrderByDescending(c => c.PresenceStamp).FirstOrDefault();
						if (latest != null)
							cl.Send(new JsonObject
							{
								["type"] = "presence", ["org_id"] = t, ["from"] = new JsonObject { ["id"] = other }, ["params"] = latest.Presence.DeepClone(),
							});
					}
				break;
		}
	}

	void History(Client cl, string room, JsonObject h)
	{
		if (!_st.ResolveRoom(cl.AccountId, room, out var canon, out _)) return;
		var log = _st.Log(canon);
		var etag = _st.HistoryEtag(log);
		int limit = (int)Math.Clamp(J.L(h["limit"]) ?? 25, 1, 10_000);
		var before = J.L(h["seq"]);
		var reply = new JsonObject { ["etag"] = etag, ["off_record"] = log.OffRecord };
		if (before == null && J.S(h["etag"]) == etag) { }
		else
		{
			var msgs = before == null ? log.Messages : log.Messages.Where(x => J.L(x["seq"]) < before).ToList();
			reply["value"] = new JsonArray(msgs.Skip(Math.Max(0, msgs.Count - limit)).Select(x => x.DeepClone()).ToArray());
		}
		cl.Send(new JsonObject { ["type"] = "sync", ["room_id"] = canon, ["params"] = new JsonObject { ["history"] = reply } });
	}

	void Text(Client cl, string room, JsonObject m, JsonObject p)
	{
		if (p == null || !_st.ResolveRoom(cl.AccountId, room, out var canon, out var members)) return;
		var log = _st.Log(canon);
		var clientId = J.S(p["data"]?["id"]);
		if (clientId != null)
		{
			var dup = log.Messages.FirstOrDefault(x => J.S(x["params"]?["data"]?["id"]) == clientId);
			if (dup != null) { cl.Send(dup); return; }
		}
		var editSeq = J.L(m["seq"]);
		if (editSeq != null)
		{
			var old = log.Messages.FirstOrDefault(x => J.L(x["seq"]) == editSeq);
			if (old == null || J.S(old["type"]) != "text" || J.S(old["from"]?["id"]) != cl.AccountId) return;
			var np = (JsonObject)p.DeepClone();
			np["edited"] = true;
			old["params"] = np;
			log.Version++;
			_st.SendTo(members, old);
			return;
		}
		Append(cl, canon, log, members, "text", (JsonObject)p.DeepClone());
	}

	void Record(Client cl, string room, string type)
	{
		if (!_st.ResolveRoom(cl.AccountId, room, out var canon, out var members)) return;
		var log = _st.Log(canon);
		log.OffRecord = type == "off_record";
		Append(cl, canon, log, members, type, new JsonObject());
	}

	void Append(Client cl, string canon, RoomLog log, List<string> members, string type, JsonObject p)
	{
		var msg = new JsonObject
		{
			["type"] = type, ["room_id"] = canon, ["seq"] = ++log.LastSeq, ["ts"] = J.Now(),
			["from"] = _st.FromOf(_st.Accounts[cl.AccountId]), ["params"] = p,
		};
		log.Messages.Add(msg);
		log.Version++;
		_st.SendTo(members, msg);
	}

	void Read(Client cl, string room, long? seq)
	{
		if (seq == null || !_st.ResolveRoom(cl.AccountId, room, out var canon, out _)) return;
		var key = (cl.AccountId, canon);
		_st.Reads[key] = Math.Max(_st.Reads.GetValueOrDefault(key), seq.Value);
		_st.SendTo([cl.AccountId], new JsonObject
		{
			["type"] = "read", ["room_id"] = canon, ["seq"] = seq.Value, ["from"] = new JsonObject { ["id"] = cl.AccountId },
		});
	}

	void Presence(Client cl, string org, JsonObject p)
	{
		if (p == null || string.IsNullOrEmpty(org) || !_st.IsMember(cl.AccountId, org)) return;
		cl.Presence = (JsonObject)p.DeepClone();
		cl.PresenceStamp = ++_presenceCounter;
		var acc = _st.Accounts[cl.AccountId];
		acc.LastOnlineTs = J.L(p["ts"]) ?? J.Now();
		if (J.D(p["tz_offset"]) is double tz) acc.TzOffset = (int)Math.Round(tz);
		_st.SendTo(_st.MembersOf(org), new JsonObject
		{
			["type"] = "presence", ["org_id"] = org, ["from"] = new JsonObject { ["id"] = cl.AccountId }, ["params"] = p.DeepClone(),
		}, except: cl);
	}

	void Preview(Client cl, JsonObject pv)
	{
		var url = J.S(pv["url"]);
		if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(_st.BaseUrl, UriKind.Absolute, out var b)) return;
		if (u.Port != b.Port || !u.IsLoopback) return;
		var seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (seg.Length < 2 || seg[0] != "files" || !_st.Files.TryGetValue(seg[1], out var f)) return;
		if (!f.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return;
		cl.Send(new JsonObject
		{
			["type"] = "sync",
			["params"] = new JsonObject
			{
				["preview"] = new JsonObject
				{
					["value"] = new JsonObject { ["type"] = "photo", ["url"] = url, ["thumbnail_url"] = url },
					["message_seq"] = pv["message_seq"]?.DeepClone(), ["href"] = pv["href"]?.DeepClone(), ["href_index"] = pv["href_index"]?.DeepClone(),
				},
			},
		});
	}
}
