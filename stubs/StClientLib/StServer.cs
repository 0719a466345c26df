// Stand-in of the SmartCOM client library (StClientLib) and of the broker's server behind it,
// both in process. Neither can be had here; this is written from the plug-in's calls, with only
// the members it uses. Events come on a thread of the stand-in's own, in the order their causes
// happened; a call made while not connected throws.
//
// The server's state is read at each connect from the text file that the environment variable
// SMARTCOM_DATA names. One record a line, values separated by ';', numbers with a '.', times as
// yyyy-MM-dd HH:mm:ss; empty lines and lines starting with '#' are skipped:
//   account;LOGIN;PASSWORD
//   portfolio;NAME;EXCHANGE
//   symbol;SYMBOL;SHORT NAME;LONG NAME;TYPE;DECIMALS;LOT SIZE;PUNKT;STEP;BOARD;EXCHANGE;EXPIRY DATE;DAYS BEFORE EXPIRY;STRIKE
//   book;SYMBOL;BID;BID SIZE;ASK;ASK SIZE          (one line a level, the best first)
//   trade;SYMBOL;TIME;PRICE;VOLUME;TRADE NO;buy|sell
// The trade rows are the history that GetTrades returns. ListenTicks sends no stored trades: a
// symbol's ticks are the fills that PlaceOrder makes from then on, which join the history too.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace StClientLib
{
	public enum StOrder_Action { SOA_BUY = 1, SOA_SELL, SOA_SELL_SHORT, SOA_COMPENSATION_BUY }
	public enum StOrder_State { SOR_PUT, SOR_PARTMATCHED, SOR_MATCHED, SOR_CANCELING, SOR_CANCELED, SOR_EXECUTING, SOR_EXPIRED, SOR_FAILED, SOR_MISSED }
	public enum StOrder_Type { SOT_LIMIT }
	public enum StOrder_Validity { SOV_DAY }
	public enum StPortfolioStatus { Active }

	public delegate void ConnectedHandler();
	public delegate void DisconnectedHandler(string reason);
	public delegate void AddSymbolHandler(int row, int nrows, string symbol, string short_name, string long_name,
		string type, int decimals, int lot_size, double punkt, double step, string sec_ext_id, string sec_exch_name,
		DateTime expiry_date, double days_before_expiry, double strike);
	public delegate void AddPortfolioHandler(int row, int nrows, string portfolioName, string portfolioExch, StPortfolioStatus portfolioStatus);
	public delegate void UpdateBidAskHandler(string symbol, int row, int nrows, double bid, double bidsize, double ask, double asksize);
	public delegate void AddTickHandler(string symbol, DateTime datetime, double price, double volume, string tradeno, StOrder_Action action);
	public delegate void AddTickHistoryHandler(int row, int nrows, string symbol, DateTime datetime, double price, double volume, string tradeno, StOrder_Action action);
	public delegate void UpdateOrderHandler(string portfolio, string symbol, StOrder_State state, StOrder_Action action,
		StOrder_Type type, StOrder_Validity validity, double price, double amount, double stop, double balance,
		DateTime datetime, string orderid, string orderno, int status_mask, int cookie);
	public delegate void AddTradeHandler(string portfolio, string symbol, string orderno, double price, double amount, DateTime datetime, string tradeno);
	public delegate void OrderFailedHandler(int cookie, string orderid, string reason);
	public delegate void OrderCancelFailedHandler(string orderid);

	public class StServerClass
	{
		public event ConnectedHandler Connected;
		public event DisconnectedHandler Disconnected;
		public event AddSymbolHandler AddSymbol;
		public event AddPortfolioHandler AddPortfolio;
		public event UpdateBidAskHandler UpdateBidAsk;
		public event AddTickHandler AddTick;
		public event AddTickHistoryHandler AddTickHistory;
		public event UpdateOrderHandler UpdateOrder;
		public event AddTradeHandler AddTrade;
		public event OrderFailedHandler OrderFailed;
		public event OrderCancelFailedHandler OrderCancelFailed;

		// Order ids, order and trade numbers are the server's, so they grow across clients.
		static long lastId, lastTradeNo;

		readonly BlockingCollection<Action> queue = new();
		volatile bool connected;
		// Touched on the event thread only.
		List<string[]> data = new();
		readonly HashSet<string> portfolios = new(), ticks = new();
		readonly Dictionary<string, Action> resting = new();

		public StServerClass()
		{
			new Thread(() =>
			{
				foreach (var e in queue.GetConsumingEnumerable())
					try { e(); }
					catch { /* a client's handler failed; the server goes on */ }
			}) { IsBackground = true, Name = "StClientLib events" }.Start();
		}

		void Raise(Action e) { queue.Add(e); }

		void Check()
		{
			if (!connected)
				throw new InvalidOperationException("Not connected to the server");
		}

		IEnumerable<string[]> Rows(string kind, string symbol = null)
		{
			return data.Where(r => r[0] == kind && (symbol == null || r[1] == symbol));
		}

		static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
		static DateTime Time(string s) { return DateTime.Parse(s, CultureInfo.InvariantCulture); }

		public void connect(string ip, short port, string login, string password)
		{
			Raise(() =>
			{
				string reason = null;
				var path = Environment.GetEnvironmentVariable("SMARTCOM_DATA");
				if (!(IPAddress.TryParse(ip, out var address) ? IPAddress.IsLoopback(address) : ip == "localhost"))
					reason = "No server at " + ip;
				else if (string.IsNullOrEmpty(path) || !File.Exists(path))
					reason = "No server data: set SMARTCOM_DATA";
				else
				{
					data = File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
						.Select(l => l.Split(';').Select(v => v.Trim()).ToArray()).ToList();
					foreach (var t in Rows("trade"))
						lastTradeNo = Math.Max(lastTradeNo, long.Parse(t[5]));
					if (!Rows("account").Any(a => a[1] == login && a[2] == password))
						reason = "Wrong login or password";
				}
				if (reason != null)
					Disconnected?.Invoke(reason);
				else
				{
					connected = true;
					Connected?.Invoke();
				}
			});
		}

		public void disconnect()
		{
			Raise(() =>
			{
				if (connected)
				{
					connected = false;
					Disconnected?.Invoke("Disconnected by the client");
				}
			});
		}

		public bool IsConnected() { return connected; }

		public void GetSymbols()
		{
			Check();
			Raise(() =>
			{
				var rows = Rows("symbol").ToList();
				for (int i = 0; i < rows.Count; i++)
				{
					var r = rows[i];
					AddSymbol?.Invoke(i, rows.Count, r[1], r[2], r[3], r[4], int.Parse(r[5]), int.Parse(r[6]),
						Num(r[7]), Num(r[8]), r[9], r[10], Time(r[11]), Num(r[12]), Num(r[13]));
				}
			});
		}

		public void GetPrortfolioList()
		{
			Check();
			Raise(() =>
			{
				var rows = Rows("portfolio").ToList();
				for (int i = 0; i < rows.Count; i++)
					AddPortfolio?.Invoke(i, rows.Count, rows[i][1], rows[i][2], StPortfolioStatus.Active);
			});
		}

		public void ListenBidAsks(string symbol)
		{
			Check();
			Raise(() =>
			{
				var rows = Rows("book", symbol).ToList();
				for (int i = 0; i < rows.Count; i++)
					UpdateBidAsk?.Invoke(symbol, i, rows.Count, Num(rows[i][2]), Num(rows[i][3]), Num(rows[i][4]), Num(rows[i][5]));
			});
		}

		public void CancelBidAsks(string symbol) { Check(); }

		static StOrder_Action Side(string side) { return side == "sell" ? StOrder_Action.SOA_SELL : StOrder_Action.SOA_BUY; }

		public void ListenTicks(string symbol)
		{
			Check();
			Raise(() => ticks.Add(symbol));
		}

		public void CancelTicks(string symbol)
		{
			Check();
			Raise(() => ticks.Remove(symbol));
		}

		/// <summary>The symbol's trades up to from, newest first, at most count of them.</summary>
		public void GetTrades(string symbol, DateTime from, int count)
		{
			Check();
			Raise(() =>
			{
				var rows = Rows("trade", symbol).Where(t => Time(t[2]) <= from).Reverse()
					.OrderByDescending(t => Time(t[2])).Take(count).ToList();
				if (rows.Count == 0)
					AddTickHistory?.Invoke(0, 0, symbol, default, 0, 0, null, StOrder_Action.SOA_BUY);
				for (int i = 0; i < rows.Count; i++)
					AddTickHistory?.Invoke(i, rows.Count, symbol, Time(rows[i][2]), Num(rows[i][3]), Num(rows[i][4]), rows[i][5], Side(rows[i][6]));
			});
		}

		public void ListenPortfolio(string portfolio)
		{
			Check();
			Raise(() => portfolios.Add(portfolio));
		}

		public void CancelPortfolio(string portfolio)
		{
			Check();
			Raise(() => portfolios.Remove(portfolio));
		}

		/// <summary>
		/// A buy whose price reaches the best ask (a sell: the best bid) fills at once, in full, at
		/// that level, and the fill is a trade of the market; any other order rests until it is
		/// cancelled. An own trade's amount is negative for a sell.
		/// </summary>
		public void PlaceOrder(string portfolio, string symbol, StOrder_Action action, StOrder_Type type,
			StOrder_Validity validity, double price, double amount, double stop, int cookie)
		{
			Check();
			Raise(() =>
			{
				if (!Rows("portfolio").Any(p => p[1] == portfolio) || !Rows("symbol", symbol).Any())
				{
					OrderFailed?.Invoke(cookie, "", "Unknown portfolio or symbol");
					return;
				}
				string orderid = (++lastId).ToString(), orderno = (++lastId).ToString();
				Action<StOrder_State, double> update = (state, balance) =>
				{
					if (portfolios.Contains(portfolio))
						UpdateOrder?.Invoke(portfolio, symbol, state, action, type, validity, price, amount, stop,
							balance, DateTime.UtcNow, orderid, orderno, 0, cookie);
				};
				var best = Rows("book", symbol).FirstOrDefault();
				bool buy = action == StOrder_Action.SOA_BUY || action == StOrder_Action.SOA_COMPENSATION_BUY;
				double level = best == null ? 0 : Num(buy ? best[4] : best[2]);
				if (level > 0 && (buy ? price >= level : price <= level))
				{
					var now = DateTime.UtcNow;
					string tradeno = (++lastTradeNo).ToString();
					data.Add(new[] { "trade", symbol, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
						level.ToString(CultureInfo.InvariantCulture), amount.ToString(CultureInfo.InvariantCulture), tradeno, buy ? "buy" : "sell" });
					update(StOrder_State.SOR_MATCHED, 0);
					if (portfolios.Contains(portfolio))
						AddTrade?.Invoke(portfolio, symbol, orderno, level, buy ? amount : -amount, now, tradeno);
					if (ticks.Contains(symbol))
						AddTick?.Invoke(symbol, now, level, amount, tradeno, action);
				}
				else
				{
					update(StOrder_State.SOR_PUT, amount);
					resting[orderid] = () => update(StOrder_State.SOR_CANCELED, amount);
				}
			});
		}

		public void CancelOrder(string portfolio, string symbol, string orderid)
		{
			Check();
			Raise(() =>
			{
				if (resting.TryGetValue(orderid, out var cancel))
				{
					resting.Remove(orderid);
					cancel();
				}
				else
					OrderCancelFailed?.Invoke(orderid);
			});
		}
	}
}
