// The Plaza2, Plaza2-Micex and Plaza2-Indices connectors' work, through their connectors and the
// CGate and P2MQRouter stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QScalp;
using qsc.Plaza2;
using qsc.Plaza2.Indices;
using qsc.Plaza2.Micex;
using Xunit;
using static Host;

/// <summary>
/// The tests run one at a time because of the assembly attribute in Host.cs. That matters here:
/// they share the CGATE_DATA variable, the ini files beside the plug-in and port 4001, which
/// RouterUp probes.
/// </summary>
public class Plaza2Tests
{
	/// <summary>
	/// A single RIH7 instrument with isin_id 1 and a step of 10. Most tests begin with it so that
	/// h.Security("RIH7") finds a listing.
	/// </summary>
	const string Info = "FORTS_FUTINFO_REPL|fut_instruments|isin_id=1|isin=RIH7|name=RTS-3.27|min_step=10|signs=0";
	/// <summary>
	/// Prefix of an orders_aggr row with replAct=0 for isin_id 1; each test appends replID, price,
	/// volume and dir.
	/// </summary>
	const string Book = "FORTS_FUTAGGR50_REPL|orders_aggr|replAct=0|isin_id=1|";
	/// <summary>
	/// Without edits ini files in this folder, the one the plug-in assembly was loaded from.
	/// </summary>
	static readonly string Folder = Path.GetDirectoryName(typeof(Plaza2Connector).Assembly.Location);

	/// <summary>
	/// The rows go into the file named by CGATE_DATA before the connector is built. Each Host gets
	/// a fresh connector with default Settings.
	/// </summary>
	static Host Start(params string[] data)
	{
		Data("CGATE_DATA", data);
		var connector = new Plaza2Connector();
		connector.Settings = new Settings();
		return new Host(connector);
	}

	/// <summary>
	/// The key Plaza2 deals carry for an isin_id, built on the connector key "Plaza2". The deal
	/// tests compare the first field of each deal text with it.
	/// </summary>
	static int Key(int id) { return Security.GetKey(Security.GetKey("Plaza2"), id); }

	/// <summary>Whether the private router answers, once it has had a moment to start or end.</summary>
	static bool RouterUp(bool expected)
	{
		// Tries up to 21 times, 100 ms apart. With expected true, the first answer returns true
		// and refusals are retried. With expected false, the first refusal returns false and
		// answers are retried. At i == 20 the last outcome is returned either way, so a check
		// waits about 2 s at most.
		for (int i = 0; ; i++)
			try
			{
				// A refused connection throws SocketException, which the catch below turns into
				// "not up".
				new TcpClient("127.0.0.1", 4001).Close();
				if (expected || i == 20)
					return true;
				Thread.Sleep(100);
			}
			catch (SocketException)
			{
				if (!expected || i == 20)
					return false;
				Thread.Sleep(100);
			}
	}

	/// <summary>Runs the action with these lines taken out of an ini file beside the plug-in.</summary>
	static void Without(string file, string[] lines, Action action)
	{
		// The original text is kept whole so that the finally block can put the file back exactly,
		// line endings included, even when the action throws.
		var path = Path.Combine(Folder, file);
		var saved = File.ReadAllText(path);
		try
		{
			// Each line loses its trailing whitespace, including a '\r' from CRLF, before the
			// comparison. So the given lines must match without trailing spaces, and the rewritten
			// file has the platform's line endings.
			File.WriteAllLines(path, saved.Split('\n').Select(l => l.TrimEnd()).Where(l => !lines.Contains(l)));
			action();
		}
		finally
		{
			File.WriteAllText(path, saved);
		}
	}

	/// <summary>
	/// Five instruments that differ in signs. The expected rows read Group, Name, Ticker, AuxCode,
	/// Id and Step, so each row's group is the one the test expects for that signs value. The
	/// AuxCode is empty, hence the double space.
	/// </summary>
	[Fact]
	public void Futures_TakeTheirClassFromSigns()
	{
		using var h = Start(Info,
			"FORTS_FUTINFO_REPL|fut_instruments|isin_id=2|isin=S1|name=Spot 1|min_step=0.01|signs=4",
			"FORTS_FUTINFO_REPL|fut_instruments|isin_id=3|isin=S2|name=Spot 2|min_step=0.01|signs=12",
			"FORTS_FUTINFO_REPL|fut_instruments|isin_id=4|isin=M|name=Money|min_step=0.01|signs=2056",
			"FORTS_FUTINFO_REPL|fut_instruments|isin_id=5|isin=R|name=Repo|min_step=0.01|signs=2304",
			"FORTS_FUTINFO_REPL|commit");
		Assert.Equal(new[]
		{
			"FORTS RTS-3.27 RIH7  1 10",
			"Спот 1 Spot 1 S1  2 0.01",
			"Спот 2 Spot 2 S2  3 0.01",
			"RTS Money Money M  4 0.01",
			"РЕПО Repo R  5 0.01",
		}, Texts(h.Connector.GetSecurities()));
	}

	[Fact]
	public void Accounts_AreListed()
	{
		// An investr row is listed as "client_code name".
		using var h = Start(Info, "FORTS_FUTINFO_REPL|investr|client_code=7890001|name=Demo", "FORTS_FUTINFO_REPL|commit");
		Assert.Equal(new[] { "7890001 Demo" }, Texts(h.Connector.GetAccounts()));
	}

	[Fact]
	public void OrderBook_IsKeptFromReplRows()
	{
		// Book prices are in steps of the security: with a step of 10, 125010 shows as 12501. The
		// commits produce three books. In the first, the isin_id 2 row is left out. In the second,
		// replID 2 is replaced by 124990x6. The third removes replID 1 (the ask); the fourth adds
		// 125020 and 124980.
		using var h = Start(Info, "FORTS_FUTINFO_REPL|commit",
			Book + "replID=1|price=125010|volume=3|dir=2",
			Book + "replID=2|price=125000|volume=5|dir=1",
			"FORTS_FUTAGGR50_REPL|orders_aggr|replID=9|replAct=0|isin_id=2|price=90|volume=5|dir=1",
			"FORTS_FUTAGGR50_REPL|commit",
			Book + "replID=2|price=124990|volume=6|dir=1",
			"FORTS_FUTAGGR50_REPL|commit",
			"FORTS_FUTAGGR50_REPL|orders_aggr|replID=1|replAct=1|isin_id=1",
			"FORTS_FUTAGGR50_REPL|commit",
			Book + "replID=3|price=125020|volume=7|dir=2",
			Book + "replID=4|price=124980|volume=1|dir=1",
			"FORTS_FUTAGGR50_REPL|commit");
		h.Connector.StockProvider.Subscribe(h.Security("RIH7"));
		// Ask and bid after "|" are in steps as well: 125010/10 and 125000/10.
		Assert.Equal("12501x3BestAsk 12500x5BestBid | 12501/12500", Next(h.Books));
		Assert.Equal("12501x3BestAsk 12499x6BestBid | 12501/12499", Next(h.Books));
		// Without its ask the book is one-sided and is not sent.
		Assert.Equal("12502x7BestAsk 12499x6BestBid 12498x1Bid | 12502/12499", Next(h.Books));
	}

	[Fact]
	public void Deals_TakeTheirDirectionFromOrderIds()
	{
		// Direction follows the larger order id. In the first deal buy 11 beats sell 10, so it is
		// Buy; in the third sell 15 beats buy 14, so it is Sell. The deal with nosystem=1 is not
		// reported. Deal prices stay as sent, not in steps.
		using var h = Start(Info, "FORTS_FUTINFO_REPL|commit",
			"FORTS_FUTTRADE_REPL|deal|isin_id=1|price=125000|amount=2|moment=2026-12-11 10:00:01.000|id_ord_buy=11|id_ord_sell=10|nosystem=0",
			"FORTS_FUTTRADE_REPL|deal|isin_id=1|price=125010|amount=1|moment=2026-12-11 10:00:02.000|id_ord_buy=12|id_ord_sell=13|nosystem=1",
			"FORTS_FUTTRADE_REPL|deal|isin_id=1|price=125020|amount=4|moment=2026-12-11 10:00:03.000|id_ord_buy=14|id_ord_sell=15|nosystem=0",
			"FORTS_FUTTRADE_REPL|commit");
		h.Connector.DealsProvider.Subscribe(new HashSet<Security> { h.Security("RIH7") });
		Assert.Equal(Key(1) + " 10:00:01 125000x2 Buy", Next(h.Deals));
		Assert.Equal(Key(1) + " 10:00:03 125020x4 Sell", Next(h.Deals));
	}

	[Fact]
	public void Trading_PlacesFillsKillsAndRejects()
	{
		// Books are in steps of 10: a buy at 12502 (125020) crosses the ask of 125010 and fills at
		// 12501. A sell at 12400 reaches the bid of 125000 and fills all 3 at 12500. A buy at
		// 12400 rests. The RIH7 security is built before any order, while the listing is loaded.
		using var h = Start(Info, "FORTS_FUTINFO_REPL|fut_instruments|isin_id=2|isin=SiH7|name=Si-3.27|min_step=0.5|signs=0",
			"FORTS_FUTINFO_REPL|commit",
			Book + "replID=1|price=125010|volume=3|dir=2",
			Book + "replID=2|price=125000|volume=5|dir=1",
			"FORTS_FUTAGGR50_REPL|commit");
		var t = h.Connector.Trader;
		var s = h.Security("RIH7");
		// A client code of the wrong length fails Activate and reports an error instead of a
		// connection.
		Assert.False(t.Activate(s, "789"));
		Expect(h.Status, "trader error: Неверная длина кода клиента");
		Assert.True(t.Activate(s, "7890001"));
		Expect(h.Status, "trader connected: Поток открыт");

		Assert.Null(t.SendBuyOrder(12400, 2, out var rest));
		var restOid = h.Accepted(rest);
		// Update replies read oid, active, filled and FilledIsChange. Sells show negative
		// quantities, for example -3.
		Assert.Equal("update " + restOid + " 2 0 True", Next(h.Replies));
		Assert.Null(t.SendBuyOrder(12502, 1, out var buy));
		var buyOid = h.Accepted(buy);
		Assert.Equal("update " + buyOid + " 1 0 True", Next(h.Replies));
		Assert.Equal("update " + buyOid + " 0 1 True", Next(h.Replies));
		Assert.Equal("trade " + buyOid + " 12501 1", Next(h.Replies));
		Assert.Null(t.SendSellOrder(12400, 3, out var sell));
		var sellOid = h.Accepted(sell);
		Assert.Equal("update " + sellOid + " -3 0 True", Next(h.Replies));
		Assert.Equal("update " + sellOid + " 0 -3 True", Next(h.Replies));
		Assert.Equal("trade " + sellOid + " 12500 -3", Next(h.Replies));

		Assert.Null(t.KillOrder(restOid));
		// Transaction ids count up one a request: the first kill takes sell + 1 and is accepted
		// with oid 0, and the second takes sell + 2.
		Assert.Equal("accepted " + (sell + 1) + " 0", Next(h.Replies));
		Assert.Equal("update " + restOid + " 0 0 True", Next(h.Replies));
		Assert.Null(t.KillOrder(buyOid));
		// The buy is already filled, so its kill is rejected with the order's oid in the text.
		Assert.Equal("rejected " + (sell + 2) + " No active order " + buyOid, Next(h.Replies));
		Assert.Null(t.SendBuyOrder(12400, 0, out var none));
		// A zero amount is rejected at once with the tid handed out for it.
		Assert.Equal("rejected " + none + " The amount must be above 0", Next(h.Replies));

		// A fractional price goes with a point under a culture whose separator is a comma.
		var culture = CultureInfo.CurrentCulture;
		// SiH7's step is 0.5, so 201 steps is 100.5, a price with a fraction under a culture that
		// writes it as "100,5".
		CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
		// The finally block restores the culture so that later tests format with the original one.
		try
		{
			Assert.True(t.Activate(h.Security("SiH7"), "7890001"));
			Expect(h.Status, "trader connected: Поток открыт");
			Assert.Null(t.SendBuyOrder(201, 1, out var half));
			Assert.Equal("update " + h.Accepted(half) + " 1 0 True", Next(h.Replies));
		}
		finally { CultureInfo.CurrentCulture = culture; }
	}

	[Fact]
	public void Scheme_LackingAField_IsRefused()
	{
		using var h = Start(Info, "FORTS_FUTINFO_REPL|commit");
		// The security is taken before Without edits the scheme, while the listing still loads.
		var s = h.Security("RIH7");
		// With either field gone, the listing comes back as the error text and trader activation
		// reports the same text as an error.
		Without("CGate.scheme.ini", new[] { "field=signs,i4", "field=id_deal,i8" }, () =>
		{
			Assert.Equal("Схема потока не подходит", h.Connector.GetSecurities());
			h.Connector.Trader.Activate(s, "7890001");
			Expect(h.Status, "trader error: Схема потока не подходит");
		});
	}

	[Fact]
	public void Router_PrivateOrExternal_AndDispose()
	{
		using var h = Start(Info, "FORTS_FUTINFO_REPL|commit");
		var connector = (Plaza2Connector)h.Connector;
		// Dropping the USERNAME line makes the listing fail with the router-not-set error.
		Without("CGate.router.ini", new[] { "USERNAME=YOUR_LOGIN" }, () =>
			Assert.Equal("Ошибка инициализации соединения: Роутер не настроен", connector.GetSecurities()));

		// The private router runs while a channel needs it, and Dispose ends it.
		var s = h.Security("RIH7");
		// Before any channel runs, nothing answers on the router's port.
		Assert.False(RouterUp(false));
		connector.StockProvider.Subscribe(s);
		Expect(h.Status, "stock connected: Поток открыт");
		Assert.True(RouterUp(true));
		connector.Dispose();
		Assert.False(RouterUp(false));
		// This unsubscribe runs after Dispose; Host.Dispose unsubscribes again at the end.
		connector.StockProvider.Unsubscribe();

		// Port 0 lets the system pick a free port, which goes into ExtRouterUrl. The listener
		// never accepts, so only the connection attempt can reach it.
		var router = new TcpListener(IPAddress.Loopback, 0);
		router.Start();
		connector.Settings = new Settings { UsePrivateRouter = false, ExtRouterUrl = "p2lrpcq://127.0.0.1:" + ((IPEndPoint)router.LocalEndpoint).Port };
		Assert.Equal(new[] { "FORTS RTS-3.27 RIH7  1 10" }, Texts(connector.GetSecurities()));
		router.Stop();
		// An empty external URL with the private router off is refused as not configured.
		connector.Settings = new Settings { UsePrivateRouter = false, ExtRouterUrl = "" };
		Assert.Equal("Ошибка инициализации соединения: Подключение не настроено", connector.GetSecurities());
	}

	/// <summary>
	/// The TQBR row and the SECTYPE=3 row are not listed. The others keep file order, with padded
	/// codes trimmed, the board as AuxCode and in the group name, and Id 0.
	/// </summary>
	[Fact]
	public void Micex_Stocks_AreFilteredByBoardAndType()
	{
		Data("CGATE_DATA",
			"MCXSPOT_INFO_REPL|SECURITIES|SECBOARD=EQBR|SECCODE=SBER        |SECNAME=Сбербанк|MINSTEP=0.01|SECTYPE=1",
			"MCXSPOT_INFO_REPL|SECURITIES|SECBOARD=EQNL|SECCODE=RU000A0    |SECNAME=Облигация|MINSTEP=0.01|SECTYPE=2",
			"MCXSPOT_INFO_REPL|SECURITIES|SECBOARD=EQBR|SECCODE=SBERW|SECNAME=Варрант|MINSTEP=0.01|SECTYPE=3",
			"MCXSPOT_INFO_REPL|SECURITIES|SECBOARD=TQBR|SECCODE=LKOH|SECNAME=Лукойл|MINSTEP=0.5|SECTYPE=1",
			"MCXSPOT_INFO_REPL|commit");
		Assert.Equal(new[] { "А1-Акции (EQBR) Сбербанк SBER EQBR 0 0.01", "Б-Акции (EQNL) Облигация RU000A0 EQNL 0 0.01" },
			Texts(new MicexConnector().GetSecurities()));
	}

	[Fact]
	public void Micex_OrderBookAndTrades()
	{
		// The terminal loads every connector of the plug-in; the Plaza2 one sets their key.
		new Plaza2Connector();
		// The TQBR row for SBER is left out of the book. Book prices are in steps of 0.01, so
		// 310.30 shows as 31030. Trades keep their raw prices and take their direction from
		// BUYSELL; the padded SECCODE is trimmed.
		Data("CGATE_DATA",
			"MCXSPOT_INFO_REPL|SECURITIES|SECBOARD=EQBR|SECCODE=SBER|SECNAME=Сбербанк|MINSTEP=0.01|SECTYPE=1",
			"MCXSPOT_INFO_REPL|commit",
			"MCXSPOT_AGGR_REPL|ORDERBOOK|replID=1|replAct=0|SECBOARD=EQBR|SECCODE=SBER|PRICE=310.30|QUANTITY=40|BUYSELL=S",
			"MCXSPOT_AGGR_REPL|ORDERBOOK|replID=2|replAct=0|SECBOARD=EQBR|SECCODE=SBER|PRICE=310.25|QUANTITY=100|BUYSELL=B",
			"MCXSPOT_AGGR_REPL|ORDERBOOK|replID=3|replAct=0|SECBOARD=TQBR|SECCODE=SBER|PRICE=310.28|QUANTITY=7|BUYSELL=B",
			"MCXSPOT_AGGR_REPL|commit",
			"MCXSPOT_MDTRADE_REPL|ALL_TRADES|SECBOARD=EQBR|SECCODE=SBER  |PRICE=310.27|QUANTITY=10|TRADETIME=2026-12-11 10:30:00.000|BUYSELL=B",
			"MCXSPOT_MDTRADE_REPL|ALL_TRADES|SECBOARD=EQBR|SECCODE=SBER|PRICE=310.26|QUANTITY=5|TRADETIME=2026-12-11 10:30:01.000|BUYSELL=S",
			"MCXSPOT_MDTRADE_REPL|commit");
		using var h = new Host(new MicexConnector());
		var s = h.Security("SBER");
		h.Connector.StockProvider.Subscribe(s);
		h.Connector.DealsProvider.Subscribe(new HashSet<Security> { s });
		Assert.Equal("31030x40BestAsk 31025x100BestBid | 31030/31025", Next(h.Books));
		// Micex keys are built from the "Plaza2" key, the code and the board.
		var key = Security.GetKey(Security.GetKey("Plaza2"), "SBER", "EQBR");
		Assert.Equal(key + " 10:30:00 310.27x10 Buy", Next(h.Deals));
		Assert.Equal(key + " 10:30:01 310.26x5 Sell", Next(h.Deals));
	}

	[Fact]
	public void Indices_ListAndValuesAsDeals()
	{
		new Plaza2Connector();
		// The padded index name is trimmed to the ticker RTSI. The listed text carries the moment
		// and value formatted in the current culture, and the test formats both the same way.
		Data("CGATE_DATA",
			"RTS_INDEX_REPL|rts_index|name=RTSI  |moment=2026-12-11 18:45:00.000|value=1012.34",
			"RTS_INDEX_REPL|commit",
			"RTS_INDEXLOG_REPL|rts_index_log|name=RTSI|moment=2026-12-11 18:44:00.000|value=1010.5|volume=3",
			"RTS_INDEXLOG_REPL|commit");
		using var h = new Host(new IndicesConnector());
		var at = new DateTime(2026, 12, 11, 18, 45, 0).ToString("dd MMM HH:mm:ss");
		Assert.Equal(new[] { "Индексы РТС " + at + "   =   " + 1012.34 + " RTSI  0 0.01" }, Texts(h.Connector.GetSecurities()));
		h.Connector.DealsProvider.Subscribe(new HashSet<Security> { h.Security("RTSI") });
		// A log row becomes a Buy deal with volume 0, whatever its volume field holds.
		Assert.Equal(Security.GetKey(Security.GetKey("Plaza2"), "RTSI") + " 18:44:00 1010.5x0 Buy", Next(h.Deals));
	}
}
