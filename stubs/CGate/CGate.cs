// Stand-in of CGate (ru.micexrts.cgate), the exchange gateway library, and of the exchange behind
// it, in process. Neither can be had here; this is written from the plug-in's calls, with only the
// members it uses. A connection opens only where a router answers on its address (P2MQRouter's
// stand-in, or any TCP listener); the messages of its listeners reach their handlers in
// Connection.Process, in the order they arose.
//
// The exchange's replication streams are read from the text file that the environment variable
// CGATE_DATA names, again whenever that file changes. One line a row, values separated by '|';
// empty lines and lines starting with '#' are skipped:
//   STREAM|TABLE|field=value|field=value...   a row of the stream's table; absent fields are empty
//   STREAM|commit                             ends the stream's transaction
// Numbers are written with a '.', times as yyyy-MM-dd HH:mm:ss.fff.
//
// Orders posted through a publisher are judged against those streams: an isin must be one of
// FORTS_FUTINFO_REPL's fut_instruments; a price that reaches the best opposite level of the isin's
// book (FORTS_FUTAGGR50_REPL's orders_aggr) fills at once, in full, at that level. Each order and
// fill is an orders_log row of FORTS_FUTTRADE_REPL.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using ru.micexrts.cgate.message;

namespace ru.micexrts.cgate
{
	public enum State { Closed, Error, Opening, Active }
	public enum ErrorCode { Ok, Timeout, Failed }
	public enum MessageType { MsgOpen, MsgClose, MsgStreamData, MsgTnCommit, MsgP2ReplOnline, MsgP2ReplLifeNum, MsgP2ReplReplState, MsgData, MsgP2MqTimeout }
	public enum MessageKeyType { KeyName }
	[Flags] public enum PublishFlag { NeedReply = 1 }

	public delegate int ListenerHandler(Connection conn, Listener listener, Message msg);

	public class CGateException : Exception
	{
		public ErrorCode ErrCode { get; }
		public CGateException(ErrorCode code, string message) : base(message) { ErrCode = code; }
	}

	public static class CGate
	{
		/// <summary>Takes "ini=PATH;key=KEY"; the ini file must exist. The key is not judged.</summary>
		public static void Open(string settings)
		{
			var ini = Settings.Param(settings, "ini");
			if (ini == null || !File.Exists(ini))
				throw new CGateException(ErrorCode.Failed, "Cannot open the ini file " + ini);
		}

		/// <summary>The library holds nothing that outlives its connections.</summary>
		public static void Close() { }
	}

	static class Settings
	{
		/// <summary>The value of key=value among the ';'-separated parts, or null.</summary>
		public static string Param(string settings, string key)
		{
			return settings.Split(';').Where(p => p.StartsWith(key + "=")).Select(p => p.Substring(key.Length + 1)).FirstOrDefault();
		}

		/// <summary>A scheme given as |FILE|PATH|SECTION.</summary>
		public static SchemeDesc Scheme(string settings)
		{
			var parts = Param(settings, "scheme")?.Split('|');
			if (parts == null || parts.Length != 4 || parts[1] != "FILE")
				throw new CGateException(ErrorCode.Failed, "No scheme in " + settings);
			return SchemeDesc.Load(parts[2], parts[3]);
		}
	}

	public sealed class FieldDesc
	{
		public string Name { get; }
		public string Type { get; }
		internal FieldDesc(string name, string type) { Name = name; Type = type; }
	}

	public sealed class MessageDesc
	{
		public string Name { get; }
		public FieldDesc[] Fields { get; }
		internal MessageDesc(string name, FieldDesc[] fields) { Name = name; Fields = fields; }
	}

	/// <summary>
	/// A section of a scheme file: [dbscheme:SECTION] lists its tables (table=NAME), and each
	/// [table:SECTION:NAME] its fields (field=name,type).
	/// </summary>
	public sealed class SchemeDesc
	{
		public MessageDesc[] Messages { get; }
		SchemeDesc(MessageDesc[] messages) { Messages = messages; }

		internal static SchemeDesc Load(string path, string section)
		{
			var tables = new List<string>();
			var fields = new Dictionary<string, List<FieldDesc>>();
			string header = null;
			foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
			{
				int eq = line.IndexOf('=');
				if (line.StartsWith("["))
					header = line.Trim('[', ']');
				else if (eq > 0 && header == "dbscheme:" + section && line.StartsWith("table="))
					tables.Add(line.Substring(eq + 1).Trim());
				else if (eq > 0 && header != null && header.StartsWith("table:" + section + ":") && line.StartsWith("field="))
				{
					var f = line.Substring(eq + 1).Split(',');
					var table = header.Substring(header.LastIndexOf(':') + 1);
					if (!fields.ContainsKey(table))
						fields[table] = new List<FieldDesc>();
					fields[table].Add(new FieldDesc(f[0].Trim(), f.Length > 1 ? f[1].Trim() : ""));
				}
			}
			if (tables.Count == 0)
				throw new CGateException(ErrorCode.Failed, "No scheme " + section + " in " + path);
			return new SchemeDesc(tables.Select(t => new MessageDesc(t,
				fields.TryGetValue(t, out var fs) ? fs.ToArray() : new FieldDesc[0])).ToArray());
		}
	}

	/// <summary>A connection to the router, "p2lrpcq://HOST:PORT;app_name=NAME".</summary>
	public sealed class Connection : IDisposable
	{
		readonly Uri address;
		TcpClient router;
		readonly BlockingCollection<(Listener listener, int generation, Message msg)> queue = new();
		internal readonly List<Listener> Listeners = new();

		public State State { get; private set; }

		public Connection(string settings)
		{
			address = new Uri(settings.Split(';')[0]);
		}

		/// <summary>Active when the router answers, Error when it does not.</summary>
		public void Open()
		{
			try
			{
				router = new TcpClient();
				router.Connect(address.Host, address.Port);
				State = State.Active;
			}
			catch (SocketException)
			{
				Close();
				State = State.Error;
			}
		}

		public void Close()
		{
			router?.Close();
			router = null;
			State = State.Closed;
		}

		public void Dispose() { Close(); }

		/// <summary>Hands the next message of this connection's listeners to its listener's handler.</summary>
		public ErrorCode Process(uint timeout)
		{
			if (State != State.Active)
				return ErrorCode.Failed;
			if (!queue.TryTake(out var item, (int)timeout))
				return ErrorCode.Timeout;
			// Messages queued before the listener was closed are dropped.
			if (item.generation == item.listener.Generation)
				item.listener.Handler?.Invoke(this, item.listener, item.msg);
			return ErrorCode.Ok;
		}

		internal void Post(Listener listener, Message msg) { queue.Add((listener, listener.Generation, msg)); }
	}

	/// <summary>
	/// A replication stream, "p2repl://STREAM;scheme=|FILE|PATH|SECTION", or the replies to a
	/// publisher's messages, "p2mqreply://;ref=NAME".
	/// </summary>
	public sealed class Listener : IDisposable
	{
		readonly Connection conn;
		readonly string settings;
		internal readonly string Stream, Ref;
		/// <summary>How many of the stream's transactions this listener has passed.</summary>
		internal int Position;
		internal int Generation;

		public ListenerHandler Handler { get; set; }
		public State State { get; private set; }
		public SchemeDesc Scheme { get; private set; }

		public Listener(Connection connection, string settings)
		{
			conn = connection;
			this.settings = settings;
			if (settings.StartsWith("p2repl://"))
				Stream = settings.Substring(9).Split(';')[0];
			else
				Ref = Settings.Param(settings, "ref");
		}

		public void Open() { Open(null); }

		/// <summary>A stream opened with the state its last Close gave resumes after it.</summary>
		public void Open(string replState)
		{
			if (conn.State != State.Active)
				throw new CGateException(ErrorCode.Failed, "The connection is not active");
			if (Stream != null)
				Scheme = Settings.Scheme(settings);
			lock (Exchange.Sync)
			{
				Generation++;
				State = State.Active;
				conn.Listeners.Add(this);
				conn.Post(this, new Message(MessageType.MsgOpen));
				if (Stream != null)
					Exchange.Open(this, replState == null ? 0 : int.Parse(replState.Substring(replState.IndexOf('=') + 1)));
			}
		}

		/// <summary>Queues the rows of this listener's tables in a transaction, and its commit.</summary>
		internal void Deliver(List<Exchange.Row> tn)
		{
			Position++;
			var rows = tn.Select(r => (r, md: Scheme.Messages.FirstOrDefault(m => m.Name == r.Table))).Where(x => x.md != null).ToList();
			foreach (var (row, md) in rows)
				conn.Post(this, new StreamDataMessage(md.Fields.Select(f => new Value(row.Get(f.Name))).ToArray()));
			if (rows.Count > 0)
				conn.Post(this, new Message(MessageType.MsgTnCommit));
		}

		internal void Post(Message msg) { conn.Post(this, msg); }

		/// <summary>The handler gets the stream's state, then MsgClose, before Close returns.</summary>
		public void Close()
		{
			lock (Exchange.Sync)
			{
				Generation++;
				State = State.Closed;
				conn.Listeners.Remove(this);
				Exchange.Listeners.Remove(this);
			}
			if (Stream != null)
				Handler?.Invoke(conn, this, new P2ReplStateMessage("rev=" + Position));
			Handler?.Invoke(conn, this, new Message(MessageType.MsgClose));
		}

		public void Dispose()
		{
			if (State != State.Closed)
				Close();
		}
	}

	/// <summary>Posts messages to the exchange, "p2mq://...;name=NAME;...;scheme=|FILE|PATH|SECTION".</summary>
	public sealed class Publisher : IDisposable
	{
		readonly Connection conn;
		readonly string settings, name;
		SchemeDesc scheme;

		public State State { get; private set; }

		public Publisher(Connection connection, string settings)
		{
			conn = connection;
			this.settings = settings;
			name = Settings.Param(settings, "name");
		}

		public void Open()
		{
			if (conn.State != State.Active)
				throw new CGateException(ErrorCode.Failed, "The connection is not active");
			scheme = Settings.Scheme(settings);
			State = State.Active;
		}

		public void Close() { State = State.Closed; }

		public void Dispose() { Close(); }

		DataMessage New(string msgName)
		{
			var md = scheme?.Messages.FirstOrDefault(m => m.Name == msgName)
				?? throw new CGateException(ErrorCode.Failed, "No message " + msgName + " in the scheme");
			return new DataMessage(msgName, md.Fields);
		}

		public Message NewMessage(MessageKeyType keyType, string msgName) { return New(msgName); }

		/// <summary>
		/// The exchange judges the message at once; with NeedReply its answer (the scheme's
		/// NAMEReply message) reaches the reply listener that refers to this publisher.
		/// </summary>
		public void Post(DataMessage msg, PublishFlag flags)
		{
			if (State != State.Active)
				throw new CGateException(ErrorCode.Failed, "The publisher is not active");
			Exchange.Execute(msg, answer =>
			{
				var reply = conn.Listeners.FirstOrDefault(l => l.Ref == name);
				if ((flags & PublishFlag.NeedReply) == 0 || reply == null)
					return;
				var m = New(msg.Name + "Reply");
				m.UserId = msg.UserId;
				foreach (var kv in answer)
					m[kv.Key]?.set(kv.Value);
				reply.Post(m);
			});
		}
	}

	/// <summary>The exchange: its streams, read from CGATE_DATA, and the orders posted to it.</summary>
	static class Exchange
	{
		public sealed class Row
		{
			public string Table;
			public Dictionary<string, string> Values = new();
			public string Get(string field) { return Values.TryGetValue(field, out var v) ? v : ""; }
		}

		public static readonly object Sync = new();
		public static readonly List<Listener> Listeners = new();
		static Dictionary<string, List<List<Row>>> streams = new();
		static readonly Dictionary<long, Row> resting = new();
		static string loaded;
		static long lastId;

		static void Load()
		{
			var path = Environment.GetEnvironmentVariable("CGATE_DATA");
			var file = string.IsNullOrEmpty(path) ? null : new FileInfo(path);
			var stamp = file != null && file.Exists ? path + file.LastWriteTimeUtc.Ticks + "/" + file.Length : null;
			if (stamp == loaded)
				return;
			loaded = stamp;
			streams = new Dictionary<string, List<List<Row>>>();
			resting.Clear();
			if (stamp == null)
				return;
			var open = new Dictionary<string, List<Row>>();
			foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
			{
				var v = line.Split('|');
				var stream = v[0].Trim();
				if (!open.ContainsKey(stream))
					open[stream] = new List<Row>();
				if (v.Length == 2 && v[1].Trim() == "commit")
				{
					Stream(stream).Add(open[stream]);
					open.Remove(stream);
					continue;
				}
				var row = new Row { Table = v[1].Trim() };
				foreach (var f in v.Skip(2).Select(f => f.Split(new[] { '=' }, 2)))
					row.Values[f[0].Trim()] = f.Length > 1 ? f[1].Trim() : "";
				open[stream].Add(row);
			}
		}

		static List<List<Row>> Stream(string name)
		{
			if (!streams.TryGetValue(name, out var tns))
				streams[name] = tns = new List<List<Row>>();
			return tns;
		}

		/// <summary>The stream from the given transaction on, then online; later ones as they come.</summary>
		public static void Open(Listener listener, int position)
		{
			Load();
			listener.Post(new Message(MessageType.MsgP2ReplLifeNum));
			listener.Position = position;
			foreach (var tn in Stream(listener.Stream).Skip(position).ToList())
				listener.Deliver(tn);
			listener.Post(new Message(MessageType.MsgP2ReplOnline));
			Listeners.Add(listener);
		}

		static void Append(string stream, List<Row> tn)
		{
			Stream(stream).Add(tn);
			foreach (var l in Listeners.Where(l => l.Stream == stream))
				l.Deliver(tn);
		}

		static IEnumerable<Row> Rows(string stream, string table)
		{
			return Stream(stream).SelectMany(tn => tn).Where(r => r.Table == table);
		}

		static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

		/// <summary>The best ask (dir 2, lowest) or bid (dir 1, highest) of an isin's book, or null.</summary>
		static double? Best(string isinId, string dir)
		{
			var book = new Dictionary<string, Row>();
			foreach (var r in Rows("FORTS_FUTAGGR50_REPL", "orders_aggr"))
				if (r.Get("replAct") is "" or "0" && Num(r.Get("volume")) > 0)
					book[r.Get("replID")] = r;
				else
					book.Remove(r.Get("replID"));
			var prices = book.Values.Where(r => r.Get("isin_id") == isinId && r.Get("dir") == dir).Select(r => Num(r.Get("price"))).ToList();
			return prices.Count == 0 ? null : dir == "2" ? prices.Min() : prices.Max();
		}

		/// <summary>Judges a FutAddOrder or FutDelOrder; the answer goes out before the stream rows it makes.</summary>
		public static void Execute(DataMessage msg, Action<Dictionary<string, string>> answer)
		{
			lock (Sync)
			{
				Load();
				var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
				string Field(string name) { return msg[name]?.asString() ?? ""; }
				void Answer(int code, string text, long id)
				{
					var a = new Dictionary<string, string> { ["code"] = code.ToString(), ["message"] = text };
					if (id > 0)
						a["order_id"] = id.ToString();
					answer(a);
				}
				if (msg.Name == "FutDelOrder")
				{
					long.TryParse(Field("order_id"), out var oid);
					if (!resting.TryGetValue(oid, out var order))
					{
						Answer(1, "No active order " + oid, 0);
						return;
					}
					resting.Remove(oid);
					Answer(0, "Order " + oid + " deleted", 0);
					var del = new Row { Table = order.Table, Values = new Dictionary<string, string>(order.Values) };
					del.Values["action"] = "0";
					del.Values["amount_rest"] = "0";
					del.Values["moment"] = now;
					Append("FORTS_FUTTRADE_REPL", new List<Row> { del });
					return;
				}
				var instrument = Rows("FORTS_FUTINFO_REPL", "fut_instruments").FirstOrDefault(r => r.Get("isin") == Field("isin"));
				if (instrument == null)
					Answer(1, "Unknown isin " + Field("isin"), 0);
				else if (!int.TryParse(Field("amount"), out var amount) || amount <= 0)
					Answer(1, "The amount must be above 0", 0);
				else if (!double.TryParse(Field("price"), NumberStyles.Float, CultureInfo.InvariantCulture, out var price))
					Answer(1, "The price is not a number", 0);
				else
				{
					var id = ++lastId;
					var dir = Field("dir");
					var order = new Row { Table = "orders_log" };
					order.Values["action"] = "1";
					order.Values["id_ord"] = id.ToString();
					order.Values["client_code"] = Field("broker_code") + Field("client_code");
					order.Values["isin_id"] = instrument.Get("isin_id");
					order.Values["dir"] = dir;
					order.Values["amount"] = amount.ToString();
					order.Values["amount_rest"] = amount.ToString();
					order.Values["comment"] = Field("comment");
					order.Values["moment"] = now;
					var tn = new List<Row> { order };
					var level = Best(instrument.Get("isin_id"), dir == "1" ? "2" : "1");
					if (level != null && (dir == "1" ? price >= level : price <= level))
					{
						var fill = new Row { Table = order.Table, Values = new Dictionary<string, string>(order.Values) };
						fill.Values["action"] = "2";
						fill.Values["amount_rest"] = "0";
						fill.Values["id_deal"] = (++lastId).ToString();
						fill.Values["deal_price"] = level.Value.ToString(CultureInfo.InvariantCulture);
						tn.Add(fill);
					}
					else
						resting[id] = order;
					Answer(0, "Order " + id + " accepted", id);
					Append("FORTS_FUTTRADE_REPL", tn);
				}
			}
		}
	}
}

namespace ru.micexrts.cgate.message
{
	public class Message
	{
		public MessageType Type { get; }
		internal Message(MessageType type) { Type = type; }
	}

	/// <summary>A row of a replication stream, its values in the scheme's field order.</summary>
	public sealed class StreamDataMessage : Message
	{
		public Value[] Fields { get; }
		internal StreamDataMessage(Value[] fields) : base(MessageType.MsgStreamData) { Fields = fields; }
	}

	/// <summary>A message of a publisher's scheme, or a reply to one.</summary>
	public sealed class DataMessage : Message, IDisposable
	{
		readonly Dictionary<string, Value> fields = new();
		internal string Name { get; }
		public uint UserId { get; set; }

		internal DataMessage(string name, FieldDesc[] desc) : base(MessageType.MsgData)
		{
			Name = name;
			foreach (var f in desc)
				fields[f.Name] = new Value("");
		}

		/// <summary>The field's value, null for a field the message lacks.</summary>
		public Value this[string name] { get { return fields.TryGetValue(name, out var v) ? v : null; } }

		public void Dispose() { }
	}

	public sealed class P2MQTimeOutMessage : Message
	{
		public uint UserId { get; }
		internal P2MQTimeOutMessage(uint userId) : base(MessageType.MsgP2MqTimeout) { UserId = userId; }
	}

	/// <summary>The state of a closed stream; a listener opened with it resumes after it.</summary>
	public sealed class P2ReplStateMessage : Message
	{
		public string ReplState { get; }
		internal P2ReplStateMessage(string replState) : base(MessageType.MsgP2ReplReplState) { ReplState = replState; }
	}

	/// <summary>A field's value, kept as the text the data gives.</summary>
	public sealed class Value
	{
		string text;
		internal Value(string text) { this.text = text; }

		public string asString() { return text; }
		public int asInt() { return text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture); }
		public long asLong() { return text.Length == 0 ? 0 : long.Parse(text, CultureInfo.InvariantCulture); }
		public sbyte asSByte() { return text.Length == 0 ? (sbyte)0 : sbyte.Parse(text, CultureInfo.InvariantCulture); }
		public double asDouble() { return text.Length == 0 ? 0 : double.Parse(text, CultureInfo.InvariantCulture); }
		public DateTime asDateTime() { return text.Length == 0 ? default : DateTime.Parse(text, CultureInfo.InvariantCulture); }

		public void set(string value) { text = value; }
		public void set(int value) { text = value.ToString(CultureInfo.InvariantCulture); }
		public void set(long value) { text = value.ToString(CultureInfo.InvariantCulture); }
	}
}
