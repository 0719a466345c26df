// The example host: it does the terminal's part and no more. It creates the connector named on its
// command line, prints what the connector's providers report, and runs one command a line from
// standard input (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using QScalp;
using QScalp.Connector;

static class Example
{
	/// <summary>
	/// Set once in Main from the first argument; a name the switch does not know leaves it null,
	/// and Main then exits with code 2.
	/// </summary>
	static IConnector connector;
	/// <summary>
	/// Find searches this list, so "stock", "deals" and "trade" need an earlier "securities"
	/// command. Only a successful securities command replaces it.
	/// </summary>
	static List<SecurityInfo> securities = new();
	/// <summary>
	/// Prices convert ticks with these securities' Step. Empty has Step 1, so before "stock" or
	/// "trade" a tick count prints unchanged, for example 250 ticks prints as 250.
	/// </summary>
	static Security stockSecurity = Security.Empty, tradeSecurity = Security.Empty;
	/// <summary>
	/// Handlers and the input loop both print through Print, and locking on this object keeps their
	/// lines from interleaving.
	/// </summary>
	static readonly object output = new();

	static void Print(string text)
	{
		lock (output)
			Console.WriteLine(text);
	}

	/// <summary>
	/// The invariant culture always writes a '.', whatever the machine's locale, so 0.5 prints as
	/// "0.5".
	/// </summary>
	static string Num(double value) { return value.ToString(CultureInfo.InvariantCulture); }

	static int Main(string[] args)
	{
		// With no arguments, FirstOrDefault yields null, which falls to the default arm.
		connector = args.FirstOrDefault() switch
		{
			"SmartCOM" => new qsc.SmartCom.SmartComConnector(),
			"Plaza2" => new qsc.Plaza2.Plaza2Connector(),
			"Plaza2-Micex" => new qsc.Plaza2.Micex.MicexConnector(),
			"Plaza2-Indices" => new qsc.Plaza2.Indices.IndicesConnector(),
			_ => null,
		};
		if (connector == null)
		{
			Console.Error.WriteLine("usage: Example.exe SmartCOM|Plaza2|Plaza2-Micex|Plaza2-Indices < commands");
			return 2;
		}
		// Watch skips any provider the connector lacks. The handlers below are attached only when
		// their provider exists.
		Watch("stock", connector.StockProvider);
		Watch("deals", connector.DealsProvider);
		Watch("trader", connector.Trader);
		if (connector.StockProvider != null)
			connector.StockProvider.StockHandler += (quotes, spread) =>
				Print("book: ask " + Num(stockSecurity.GetPrice(spread.Ask)) + ", bid " + Num(stockSecurity.GetPrice(spread.Bid))
					+ string.Concat(quotes.Select(q => "\n  " + Num(stockSecurity.GetPrice(q.Price)) + " x " + q.Volume + " " + q.Type)));
		if (connector.DealsProvider != null)
			connector.DealsProvider.DealsHandler += d =>
				Print("deal: key " + d.SecKey + " " + d.DateTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + Num(d.Price) + " x " + d.Volume + " " + d.Type);
		if (connector.Trader != null)
			connector.Trader.TraderReplyHandler += Reply;

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			// A null separator splits on whitespace, and RemoveEmptyEntries drops the gaps, so "
			// buy  100 1" gives ["buy", "100", "1"].
			var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			// Blank lines and lines whose first word starts with '#' are skipped without being
			// echoed.
			if (w.Length == 0 || w[0].StartsWith("#"))
				continue;
			Print("> " + line);
			// A failing command, such as one with a missing argument, only prints its message, and
			// reading goes on.
			try
			{
				Run(w);
			}
			catch (Exception e)
			{
				Print("error: " + e.Message);
			}
		}
		// At the end of input, subscriptions and the trader are stopped before the connector is
		// disposed. Disposal happens only if the connector implements IDisposable.
		Run(new[] { "stop" });
		(connector as IDisposable)?.Dispose();
		return 0;
	}

	static void Watch(string name, IChannel channel)
	{
		if (channel == null)
			return;
		channel.Connected += text => Print(name + " connected: " + text);
		channel.Disconnected += text => Print(name + " disconnected: " + text);
		channel.Error += text => Print(name + " error: " + text);
	}

	static void Reply(TraderReply reply)
	{
		Print(reply switch
		{
			AcceptanceReply a => "accepted: tid " + a.Tid + ", oid " + a.Oid,
			RejectionReply r => "rejected: tid " + r.Tid + ", " + r.Text,
			OrderUpdateReply u => "order " + u.Oid + ": active " + u.Active + ", filled " + u.Filled + (u.FilledIsChange ? " now" : " in all"),
			OwnTradeReply t => "own trade: oid " + t.Oid + ", " + Num(tradeSecurity.GetPrice(t.Price)) + " x " + t.Quantity,
			_ => reply.ToString(),
		});
	}

	static Security Find(string ticker)
	{
		var info = securities.FirstOrDefault(s => s.Ticker == ticker) ?? throw new Exception(ticker + " is not in the last securities list");
		return new Security(info);
	}

	/// <summary>
	/// Turns a part the connector lacks into an exception, which Main's loop prints.
	/// </summary>
	static T Need<T>(T part, string what) where T : class
	{
		return part ?? throw new Exception("this connector has no " + what);
	}

	/// <summary>
	/// The connector returns either a list or an error string. A list of another item type falls to
	/// the last branch.
	/// </summary>
	static void List<T>(object list, Func<T, string> format)
	{
		if (list is string error)
			Print("error: " + error);
		else if (list is IEnumerable<T> items)
			foreach (var item in items)
				Print("  " + format(item));
		else
			Print("this connector offers no such list");
	}

	static void Run(string[] w)
	{
		switch (w[0])
		{
			// The properties are set on a clone, and the clone is assigned back only after every
			// pair succeeds. Each pair splits at its first '=', so "Port=8080" sets Port through
			// ChangeType, and a bare name sets an empty string.
			case "settings":
				var configurable = Need(connector as IConfigurable, "settings");
				var settings = ((ICloneable)configurable.Settings).Clone();
				foreach (var pair in w.Skip(1).Select(p => p.Split(new[] { '=' }, 2)))
				{
					var property = settings.GetType().GetProperty(pair[0]) ?? throw new Exception("no setting " + pair[0]);
					property.SetValue(settings, Convert.ChangeType(pair.Length > 1 ? pair[1] : "", property.PropertyType, CultureInfo.InvariantCulture));
				}
				configurable.Settings = settings;
				Print("settings:" + string.Concat(settings.GetType().GetProperties().Select(p => " " + p.Name + "=" + p.GetValue(configurable.Settings))));
				break;
			case "securities":
				var list = connector.GetSecurities();
				// An error string leaves the previous list in place.
				if (list is List<SecurityInfo> infos)
					securities = infos;
				List<SecurityInfo>(list, s => s.Group + " | " + s.Name + " | " + s.Ticker + " | " + s.AuxCode + " | " + s.Id + " | " + Num(s.Step));
				break;
			case "accounts":
				List<AccountInfo>(connector.GetAccounts(), a => a.Code + " | " + a.Name);
				break;
			case "stock":
				var stock = Need(connector.StockProvider, "stock provider");
				stockSecurity = Find(w[1]);
				stock.Subscribe(stockSecurity);
				break;
			case "deals":
				// Takes any number of tickers; the HashSet drops repeats.
				Need(connector.DealsProvider, "deals provider").Subscribe(new HashSet<Security>(w.Skip(1).Select(Find)));
				break;
			case "trade":
				tradeSecurity = Find(w[1]);
				// The second argument is the account code.
				Print("activated: " + Need(connector.Trader, "trader").Activate(tradeSecurity, w[2]));
				break;
			case "buy":
			case "sell":
				var trader = Need(connector.Trader, "trader");
				// Converts the price with the trade security's Step. With step 0.5, "100.3" gives
				// 200.6, which rounds to 201 ticks.
				int ticks = tradeSecurity.GetTicks(double.Parse(w[1], CultureInfo.InvariantCulture)), tid;
				var result = w[0] == "buy" ? trader.SendBuyOrder(ticks, int.Parse(w[2]), out tid) : trader.SendSellOrder(ticks, int.Parse(w[2]), out tid);
				// A null result means the order went out.
				Print(result == null ? "sent: tid " + tid : "error: " + result);
				break;
			case "kill":
				Print(Need(connector.Trader, "trader").KillOrder(long.Parse(w[1])) is string text ? "error: " + text : "kill sent");
				break;
			case "stop":
				connector.StockProvider?.Unsubscribe();
				connector.DealsProvider?.Unsubscribe();
				connector.Trader?.Deactivate();
				break;
			case "wait":
				// Takes seconds with fractions, so "0.5" sleeps 500 ms and lets replies print
				// before the next command.
				Thread.Sleep((int)(double.Parse(w[1], CultureInfo.InvariantCulture) * 1000));
				break;
			default:
				throw new Exception("unknown command " + w[0]);
		}
	}
}
