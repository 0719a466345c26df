/*
 * Keeps an order book for one subscribed security from ORDERBOOK rows of MCXSPOT_AGGR_REPL.
 * OnStreamData applies each row to two maps kept in step: replIds, from row id to tick price, and
 * rawQuotes, from tick price to quote, sorted ascending. OnTnCommit turns rawQuotes into a
 * price-descending array with best bid and ask marked, and passes it to StockHandler. OnOpen and
 * OnReplLifeNum clear both maps, so a reopened stream rebuilds the book from its rows.
 */
using System;
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;
using QScalp.Connector;

namespace qsc.Plaza2.Micex
{
	sealed class MxStock: P2Stream, IStockProvider
	{
		const string msgName = "ORDERBOOK";

		const string fnReplId = "replID";
		const string fnReplAct = "replAct";
		const string fnSecBoard = "SECBOARD";
		const string fnSecCode = "SECCODE";
		const string fnPrice = "PRICE";
		const string fnQuantity = "QUANTITY";
		const string fnBuySell = "BUYSELL";

		/// <summary>
		/// Holds only rows for the subscribed security with positive price and volume. Each value
		/// is the key under which that row sits in rawQuotes.
		/// </summary>
		Dictionary<long, int> replIds;
		SortedDictionary<int, Quote> rawQuotes;

		Security s = Security.Empty;

		int fReplId;
		int fReplAct;
		int fSecBoard;
		int fSecCode;
		int fPrice;
		int fQuantity;
		int fBuySell;

		public event StockHandler StockHandler;

		public void Subscribe(Security s)
		{
			// Only a change of Entry stops the stream and swaps the security.
			if (this.s.Entry != s.Entry)
			{
				Stop();
				this.s = s;
			}
			Start("MxStock", "MCXSPOT_AGGR_REPL");
		}

		public void Unsubscribe()
		{
			Stop();
		}

		protected override void OnReplLifeNum()
		{
			replIds = new Dictionary<long, int>();
			rawQuotes = new SortedDictionary<int, Quote>();
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			OnReplLifeNum();
			// Различные номера полей
			fReplId = -1;
			fReplAct = -1;
			fSecBoard = -1;
			fSecCode = -1;
			fPrice = -1;
			fQuantity = -1;
			fBuySell = -1;
			if (schemeDesc != null)
				foreach (MessageDesc md in schemeDesc.Messages) 
				{
					if (md.Name != msgName)
						return false;
					for (int i = 0; i < md.Fields.Length; ++i)
						switch (md.Fields[i].Name)
						{
							case fnReplId:
								fReplId = i;
								break;
							case fnReplAct:
								fReplAct = i;
								break;
							case fnSecBoard:
								fSecBoard = i;
								break;
							case fnSecCode:
								fSecCode = i;
								break;
							case fnPrice:
								fPrice = i;
								break;
							case fnQuantity:
								fQuantity = i;
								break;
							case fnBuySell:
								fBuySell = i;
								break;
						}
				}
			// Проверка
			return fReplId != -1 && fReplAct != -1 &&
				fSecBoard != -1 && fSecCode != -1 && fPrice != -1 && fQuantity != -1 && fBuySell != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			long replId = msg.Fields[fReplId].asLong();
			string secBoard = msg.Fields[fSecBoard].asString();
			string secCode = msg.Fields[fSecCode].asString().TrimEnd();
			int rawPrice;
			// A known row stays only while it is for this security, has replAct 0 and has positive
			// price and volume; otherwise both of its entries are removed.
			if (replIds.TryGetValue(replId, out rawPrice))
			{
				if (secCode == s.Ticker && secBoard == s.AuxCode && msg.Fields[fReplAct].asLong() == 0)
				{
					Quote quote = new Quote(
						s.GetTicks(msg.Fields[fPrice].asDouble()), msg.Fields[fQuantity].asInt(), QuoteType.Unknown);
					if (quote.Price > 0 && quote.Volume > 0)
					{
						switch (msg.Fields[fBuySell].asString())
						{
						case "B":
							quote.Type = QuoteType.Bid;
							break;
						case "S":
							quote.Type = QuoteType.Ask;
							break;
						}
						// When a row moves to a new price, its old price entry is removed and its
						// id remapped, so no stale level is left behind.
						if (quote.Price != rawPrice)
						{
							replIds[replId] = quote.Price;
							rawQuotes.Remove(rawPrice);
						}
						rawQuotes[quote.Price] = quote;
					}
					else
					{
						replIds.Remove(replId);
						rawQuotes.Remove(rawPrice);
					}
				}
				else
				{
					replIds.Remove(replId);
					rawQuotes.Remove(rawPrice);
				}
			}
			else
			{
				// An unknown row is added only if it passes the same test. Failing rows are
				// ignored, since they have nothing to remove.
				if (secCode == s.Ticker && secBoard == s.AuxCode && msg.Fields[fReplAct].asLong() == 0)
				{
					Quote quote = new Quote(
						s.GetTicks(msg.Fields[fPrice].asDouble()), msg.Fields[fQuantity].asInt(), QuoteType.Unknown);
					if (quote.Price > 0 && quote.Volume > 0)
					{
						switch (msg.Fields[fBuySell].asString())
						{
						case "B":
							quote.Type = QuoteType.Bid;
							break;
						case "S":
							quote.Type = QuoteType.Ask;
							break;
						}
						replIds.Add(replId, quote.Price);
						rawQuotes[quote.Price] = quote;
					}
				}
			}
		}

		protected override void OnTnCommit()
		{
			if (StockHandler != null)
			{
				Quote[] quotes = new Quote[rawQuotes.Count];
				Spread spread = new Spread();
				// Entries are visited from the lowest price up and written from the end, so quotes
				// ends in descending price, and anything not Ask is written as Bid. Example with
				// 100 Bid, 101 Bid, 103 Ask, 104 Ask: j runs 3 to 0. 103 is the first ask and
				// becomes BestAsk, and 101 at j+1 becomes BestBid. The result is [104 Ask, 103
				// BestAsk, 101 BestBid, 100 Bid].
				int j = rawQuotes.Count - 1;
				foreach (var i in rawQuotes)
				{
					quotes[j].Price = i.Key;
					if (i.Value.Type == QuoteType.Ask)
					{
						quotes[j].Volume = i.Value.Volume;
						if (spread.Ask > 0)
						{
							// Заявка на продажу
							quotes[j].Type = QuoteType.Ask;
						}
						else
						{
							// Спред
							quotes[j].Type = QuoteType.BestAsk;
							int k = j + 1;
							// The BestBid is the next lower price, already written. With nothing
							// below the ask, no spread is built, and the handler is called only
							// once a spread exists.
							if (k < quotes.Length)
							{
								quotes[k].Type = QuoteType.BestBid;
								spread = new Spread(quotes[j].Price, quotes[k].Price);
							}
						}
					}
					else
					{
						// Заявка на покупку
						quotes[j].Volume = i.Value.Volume;
						quotes[j].Type = QuoteType.Bid;
					}
					--j;
				}
				// Выдача результата
				if (spread.Ask > 0 && spread.Bid > 0)
					StockHandler(quotes, spread);
			}
		}
	}
}
