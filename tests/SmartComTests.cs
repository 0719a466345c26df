// The SmartCOM connector's work, through SmartComConnector and the StClientLib stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QScalp;
using qsc.SmartCom;
using Xunit;
using static Host;

/// <summary>
/// Each test writes the SMARTCOM_DATA file and builds a SmartComConnector with a login that
/// Market's account row accepts.
/// </summary>
public class SmartComTests
{
	/// <summary>
	/// Expiry dates are relative to today in UTC, so which futures count as expired does not depend
	/// on the day the tests run.
	/// </summary>
	static string Day(int days) { return DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd"); }

	/// <summary>
	/// The book rows list RIH7's levels, best first. The two trade rows are the whole history
	/// GetTrades returns; on connect they make 1002 the last trade number.
	/// </summary>
	static readonly string[] Market =
	{
		"account;trader;pw",
		"portfolio;P1;RTS_FUT",
		"portfolio;P2;MICEX_SHR",
		"symbol;RIH7;RTS-3.27;Фьючерс RTS;FUT;0;1;10;10;RIH7;RTS_FUT;" + Day(90) + ";90;0",
		"symbol;SBER;Сбербанк;Сбербанк ао;EQBR;2;10;0.01;0.5;SBER;MICEX_SHR;1900-01-01;-1;0",
		"book;RIH7;125000;5;125010;3",
		"book;RIH7;124990;10;125020;7",
		"book;RIH7;124980;2;125030;4",
		"trade;RIH7;2026-12-11 10:00:01;125000;2;1001;buy",
		"trade;RIH7;2026-12-11 10:00:05;125010;1;1002;sell",
	};

	static int Key(string ticker) { return Security.GetKey(Security.GetKey("SmartCOM"), ticker); }

	/// <summary>
	/// KillService is off and history is off unless asked for. Passing a wrong password or a
	/// non-loopback server makes the connect fail.
	/// </summary>
	static Host Start(string[] data, string server = "127.0.0.1", string password = "pw", bool history = false)
	{
		Data("SMARTCOM_DATA", data);
		var connector = new SmartComConnector();
		connector.Settings = new Settings { Server = server, Login = "trader", Password = password, KillService = false, LoadHistory = history };
		return new Host(connector);
	}

	[Fact]
	public void Securities_AreFilteredRenamedAndStepped()
	{
		// RIZ6 expired one day ago and is still listed; RIU6 expired three days ago and is not.
		// The option and the bond are not listed either. Listed rows keep file order, and RIZ6
		// keeps its step of 12.5.
		using var h = Start(Market.Concat(new[]
		{
			"symbol;RIZ6;RTS-12.26;Фьючерс RTS;FUT;0;1;10;12.5;RIZ6;RTS_FUT;" + Day(-1) + ";0;0",
			"symbol;RIU6;RTS-9.26;Фьючерс RTS;FUT;0;1;10;10;RIU6;RTS_FUT;" + Day(-3) + ";0;0",
			"symbol;RI125000BO7;RTS-3.27M;Опцион RTS;OPT;0;1;10;10;RI125000BO7;RTS_FUT;" + Day(90) + ";90;125000",
			"symbol;SU26205;ОФЗ 26205;ОФЗ 26205;BOND;2;1;0.01;0.01;SU26205;MICEX_BND;1900-01-01;-1;0",
		}).ToArray());
		Assert.Equal(new[]
		{
			"Фьючерсы RTS-3.27 RIH7  0 10",
			"А1-Акции Сбербанк SBER  0 0.01",
			"Фьючерсы RTS-12.26 RIZ6  0 12.5",
		}, Texts(h.Connector.GetSecurities()));
	}

	[Fact]
	public void Accounts_AreListed()
	{
		using var h = Start(Market);
		Assert.Equal(new[] { "P1 RTS_FUT", "P2 MICEX_SHR" }, Texts(h.Connector.GetAccounts()));
	}

	[Fact]
	public void ConnectErrors_ReachListsAndProviders()
	{
		// The server's reason reaches the listing and, as an error, a stock subscription built on
		// a bare SecurityInfo, since the listing fails.
		using var h = Start(Market, password: "wrong");
		Assert.Equal("Ошибка подключения SmartCOM к серверу: Wrong login or password", h.Connector.GetSecurities());
		h.Connector.StockProvider.Subscribe(new Security(new SecurityInfo("", "", "RIH7", null, 0, 10)));
		Expect(h.Status, "stock error: Ошибка подключения SmartCOM к серверу: Wrong login or password");
		// This unsubscribe comes before the second Start rewrites SMARTCOM_DATA.
		h.Connector.StockProvider.Unsubscribe();

		using var far = Start(Market, server: "192.0.2.10");
		Assert.Equal("Ошибка подключения SmartCOM к серверу: No server at 192.0.2.10", far.Connector.GetAccounts());
	}

	[Fact]
	public void OrderBook_IsLaidOutAroundTheSpread()
	{
		using var h = Start(Market);
		h.Connector.StockProvider.Subscribe(h.Security("RIH7"));
		Assert.Equal("stock connected: Соединение установлено", Next(h.Status));
		// All three levels a side are laid out with asks from high to low above the bids, in steps
		// of 10: 125030 shows as 12503.
		Assert.Equal("12503x4Ask 12502x7Ask 12501x3BestAsk 12500x5BestBid 12499x10Bid 12498x2Bid | 12501/12500", Next(h.Books));
		h.Connector.StockProvider.Unsubscribe();
		Assert.Equal("stock disconnected: Соединение разорвано", Next(h.Status));
	}

	/// <summary>Fills a sell on RIH7 at its best bid, once the deals provider listens to its ticks.</summary>
	static void Fill(Host h)
	{
		Assert.True(h.Connector.Trader.Activate(h.Security("RIH7"), "P1"));
		Expect(h.Status, "trader connected: Соединение установлено");
		// The pause gives the trader time to start listening to its portfolio.
		Thread.Sleep(200);
		Assert.Null(h.Connector.Trader.SendSellOrder(12500, 3, out _));
	}

	/// <summary>The next deal, its time checked to be now and left out.</summary>
	static string NextLive(Host h)
	{
		var d = Next(h.Deals).Split(' ');
		// The time field is parsed as today and must lie within a minute of now in UTC, as the
		// fill is stamped when it is made.
		Assert.True((DateTime.UtcNow - DateTime.Parse(d[1])).Duration() < TimeSpan.FromMinutes(1), d[1]);
		return d[0] + " " + d[2] + " " + d[3];
	}

	[Fact]
	public void Deals_ComeLive()
	{
		using var h = Start(Market);
		// Without LoadHistory the stored trades 1001 and 1002 never come; only the fill does.
		h.Connector.DealsProvider.Subscribe(new HashSet<Security> { h.Security("RIH7") });
		Fill(h);
		Assert.Equal(Key("RIH7") + " 125000x3 Sell", NextLive(h));
	}

	[Fact]
	public void Deals_HistoryIsReplayedOldestFirstBeforeLiveTicks()
	{
		using var h = Start(Market, history: true);
		// SBER has no trades: its empty history must not hold the wait up.
		h.Connector.DealsProvider.Subscribe(new HashSet<Security> { h.Security("RIH7"), h.Security("SBER") });
		var start = DateTime.UtcNow;
		Assert.Equal(Key("RIH7") + " 10:00:01 125000x2 Buy", Next(h.Deals));
		Assert.Equal(Key("RIH7") + " 10:00:05 125010x1 Sell", Next(h.Deals));
		Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
		Fill(h);
		Assert.Equal(Key("RIH7") + " 125000x3 Sell", NextLive(h));
	}

	[Fact]
	public void Trading_AcceptsFillsKillsAndRejects()
	{
		using var h = Start(Market);
		var t = h.Connector.Trader;
		var s = h.Security("RIH7");
		// Before Activate the trader has no connection; the order is refused with that text and
		// tid 0.
		Assert.Equal("Нет соединения с сервером", t.SendBuyOrder(12400, 1, out var tid));
		Assert.Equal(0, tid);

		Assert.True(t.Activate(s, "P1"));
		Expect(h.Status, "trader connected: Соединение установлено");
		// The trader listens to its portfolio just after it reports the connection.
		Thread.Sleep(200);
		// The resting order shows only as its acceptance; no update reply follows it.
		Assert.Null(t.SendBuyOrder(12400, 2, out var rest));
		var restOid = h.Accepted(rest);
		Assert.Null(t.SendBuyOrder(12502, 1, out var buy));
		var buyOid = h.Accepted(buy);
		// Here FilledIsChange is False, and a filled order gives one update with 0 active.
		Assert.Equal("update " + buyOid + " 0 1 False", Next(h.Replies));
		Assert.Equal("trade " + buyOid + " 12501 1", Next(h.Replies));
		Assert.Null(t.SendSellOrder(12500, 3, out var sell));
		var sellOid = h.Accepted(sell);
		Assert.Equal("update " + sellOid + " 0 -3 False", Next(h.Replies));
		Assert.Equal("trade " + sellOid + " 12500 -3", Next(h.Replies));

		Assert.Null(t.KillOrder(restOid));
		// A cancel is reported as an update with nothing active or filled, with no acceptance of
		// its own.
		Assert.Equal("update " + restOid + " 0 0 False", Next(h.Replies));
		Assert.Null(t.KillOrder(buyOid));
		// A failed cancel carries only the order id, so the rejection has tid -1 and the
		// connector's text with that id.
		Assert.Equal("rejected -1 Ошибка снятия заявки " + buyOid, Next(h.Replies));

		Assert.True(t.Activate(s, "P9"));
		Expect(h.Status, "trader connected: Соединение установлено");
		Assert.Null(t.SendBuyOrder(12400, 1, out var unknown));
		// Activation with an unknown portfolio still connects; each order is then rejected with
		// the server's reason under its own tid.
		Assert.Equal("rejected " + unknown + " Unknown portfolio or symbol", Next(h.Replies));
	}

	[Fact]
	public void Settings_ChangeReconnectsWithTheNewValues_AndDisposeDisconnects()
	{
		using var h = Start(Market);
		h.Connector.StockProvider.Subscribe(h.Security("RIH7"));
		Next(h.Books);
		// The file is rewritten before the new Settings, since the server reads it at each
		// connect; the new book has a single level.
		Data("SMARTCOM_DATA", Market.Where(l => !l.StartsWith("book")).Concat(new[] { "account;other;pw2", "book;RIH7;125100;1;125110;2" }).ToArray());
		((SmartComConnector)h.Connector).Settings = new Settings { Server = "127.0.0.1", Login = "other", Password = "pw2", KillService = false };
		Expect(h.Status, "stock disconnected: SmartCOM отключен от сервера: Disconnected by the client");
		Assert.Equal("stock connected: Соединение установлено", Next(h.Status));
		// After the reconnect the stock subscription is renewed and sends the new book: 125110/10
		// is 12511.
		Assert.Equal("12511x2BestAsk 12510x1BestBid | 12511/12510", Next(h.Books));

		((IDisposable)h.Connector).Dispose();
		Assert.Equal("stock disconnected: SmartCOM отключен от сервера: Disconnected by the client", Next(h.Status));
	}
}
