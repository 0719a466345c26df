// Stand-in of the terminal's plug-in API, namespace QScalp.Connector: the interfaces a connector
// implements, the order book, deal and reply types, and the handlers that carry them.
//
// IConfigurable declares Settings only. The terminal's dialog members (GetConfigElement,
// ApplyConfig) name WPF types, and under Mono a class whose interface method names a WPF type does
// not load at all, and the connectors with it. The connectors keep both
// methods as they are; the dialogs are followed in the code.
using System;

namespace QScalp.Connector
{
	public delegate void StatusUpdateHandler(string text);
	public delegate void StockHandler(Quote[] quotes, Spread spread);
	public delegate void DealsHandler(Deal deal);
	public delegate void TraderReplyHandler(TraderReply reply);

	public interface IConnector
	{
		string Name { get; }
		IStockProvider StockProvider { get; }
		IDealsProvider DealsProvider { get; }
		ITrader Trader { get; }
		/// <summary>A list of AccountInfo, or the error text.</summary>
		object GetAccounts();
		/// <summary>A list of SecurityInfo, or the error text.</summary>
		object GetSecurities();
	}

	public interface IConfigurable
	{
		object Settings { get; set; }
	}

	/// <summary>The connection status that every provider reports.</summary>
	public interface IChannel
	{
		event StatusUpdateHandler Connected;
		event StatusUpdateHandler Disconnected;
		event StatusUpdateHandler Error;
	}

	public interface IStockProvider : IChannel
	{
		event StockHandler StockHandler;
		void Subscribe(Security s);
		void Unsubscribe();
	}

	public interface IDealsProvider : IChannel
	{
		event DealsHandler DealsHandler;
		void Subscribe(System.Collections.Generic.HashSet<Security> ss);
		void Unsubscribe();
	}

	public interface ITrader : IChannel
	{
		event TraderReplyHandler TraderReplyHandler;
		bool Activate(Security s, string account);
		void Deactivate();
		/// <summary>Price in ticks; null when sent, else the error text.</summary>
		string SendBuyOrder(int price, int quantity, out int tid);
		string SendSellOrder(int price, int quantity, out int tid);
		string KillOrder(long oid);
	}

	public enum QuoteType { Unknown, Ask, Bid, BestAsk, BestBid }

	/// <summary>One level of an order book; price in ticks.</summary>
	public struct Quote
	{
		public int Price;
		public int Volume;
		public QuoteType Type;

		public Quote(int price, int volume, QuoteType type)
		{
			Price = price;
			Volume = volume;
			Type = type;
		}
	}

	/// <summary>The best ask and bid, in ticks.</summary>
	public struct Spread
	{
		public int Ask;
		public int Bid;

		public Spread(int ask, int bid)
		{
			Ask = ask;
			Bid = bid;
		}
	}

	public enum ActionType { Buy, Sell }

	public sealed class Deal
	{
		public int SecKey { get; set; }
		public DateTime DateTime { get; set; }
		public double Price { get; set; }
		public int Volume { get; set; }
		public ActionType Type { get; set; }
	}

	/// <summary>What a trader answers; one of the replies below.</summary>
	public abstract class TraderReply { }

	public sealed class AcceptanceReply : TraderReply
	{
		public int Tid { get; }
		public long Oid { get; }
		public AcceptanceReply(int tid, long oid) { Tid = tid; Oid = oid; }
	}

	public sealed class RejectionReply : TraderReply
	{
		public int Tid { get; }
		public string Text { get; }
		public RejectionReply(int tid, string text) { Tid = tid; Text = text; }
	}

	public sealed class OwnTradeReply : TraderReply
	{
		public long Oid { get; }
		public DateTime DateTime { get; }
		/// <summary>In ticks.</summary>
		public int Price { get; }
		public int Quantity { get; }
		public OwnTradeReply(long oid, DateTime dateTime, int price, int quantity)
		{
			Oid = oid;
			DateTime = dateTime;
			Price = price;
			Quantity = quantity;
		}
	}

	public sealed class OrderUpdateReply : TraderReply
	{
		public long Oid { get; }
		public int Active { get; }
		public int Filled { get; }
		/// <summary>True when Filled is this event's fill alone, false when it is the whole fill so far.</summary>
		public bool FilledIsChange { get; }
		public OrderUpdateReply(long oid, int active, int filled, bool filledIsChange)
		{
			Oid = oid;
			Active = active;
			Filled = filled;
			FilledIsChange = filledIsChange;
		}
	}
}
