/*
 * Keeps an aggregated order book for one security. replIds maps each record id to its price level
 * in ticks, rawQuotes holds one quote per level sorted by price, and OnStreamData inserts, moves
 * or removes levels as records arrive. At each commit OnTnCommit copies the book into an array,
 * highest price first, marks best ask and bid, and sends it with the spread. Both maps are rebuilt
 * at every open and new replication life number.
 */
using System;
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using QScalp.Connector;

namespace qsc.Plaza2
{
	sealed class StockProvider : P2Stream, IStockProvider
	{
		#region Константы

		const string msgName = "orders_aggr";

		const string fnReplId = "replID";
		const string fnReplAct = "replAct";

		const string fnIsinId = "isin_id";
		const string fnPrice = "price";
		const string fnVolume = "volume";
		const string fnDir = "dir";

		#endregion

		public event StockHandler StockHandler { add { stockHandler += value; } remove { stockHandler -= value; } }

		StockHandler stockHandler;

		/// <summary>
		/// Stops only when the security entry differs, then always calls Start.
		/// </summary>
		public void Subscribe(Security s)
		{
			if (this.s.Entry != s.Entry)
			{
				Stop();
				this.s = s;
			}
			Start("Stock", "FORTS_FUTAGGR50_REPL");
		}

		public void Unsubscribe()
		{
			Stop();
		}

		#region Работа с репликацией

		Security s = Security.Empty;
		Dictionary<long, int> replIds;
		SortedDictionary<int, Quote> rawQuotes;

		int fReplId;
		int fReplAct;

		int fIsinId;
		int fPrice;
		int fVolume;
		int fDir;

		protected override void OnReplLifeNum()
		{
			replIds = new Dictionary<long, int>();
			rawQuotes = new SortedDictionary<int, Quote>();
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			OnReplLifeNum();
			fReplId = fReplAct = fIsinId = fPrice = fVolume = fDir = -1;

			if (schemeDesc != null)
				foreach (var msg in schemeDesc.Messages)
				{
					if (msg.Name != msgName) return false;

					for (int i = 0; i < msg.Fields.Length; i++)
						switch (msg.Fields[i].Name)
						{
							case fnReplId:
								fReplId = i;
								break;

							case fnReplAct:
								fReplAct = i;
								break;

							case fnIsinId:
								fIsinId = i;
								break;

							case fnPrice:
								fPrice = i;
								break;

							case fnVolume:
								fVolume = i;
								break;

							case fnDir:
								fDir = i;
								break;
						}
				}

			return fReplId != -1 && fReplAct != -1 &&
				fIsinId != -1 && fPrice != -1 &&
				fVolume != -1 && fDir != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			var replId = msg.Fields[fReplId].asLong();
			var isinId = msg.Fields[fIsinId].asInt();
			int rawPrice;

			// A known record stays only if it is still for this security, not deleted and has
			// positive price and volume; otherwise it and its level are removed. If its price
			// moved, the old level goes: record 7 moving from 12000 to 12010 ticks leaves only
			// level 12010, mapped to 7.
			if (replIds.TryGetValue(replId, out rawPrice))
			{
				if (isinId == s.Id && msg.Fields[fReplAct].asLong() == 0)
				{
					var q = new Quote(s.GetTicks(msg.Fields[fPrice].asDouble()),
						msg.Fields[fVolume].asInt(), QuoteType.Unknown);
					if (q.Price > 0 && q.Volume > 0)
					{
						// A direction other than 1 or 2 keeps the type Unknown, which OnTnCommit
						// treats as a bid.
						switch (msg.Fields[fDir].asSByte())
						{
							case 1: // BID
								q.Type = QuoteType.Bid;
								break;

							case 2: // OFFER
								q.Type = QuoteType.Ask;
								break;
						}

						if (q.Price != rawPrice)
						{
							replIds[replId] = q.Price;
							rawQuotes.Remove(rawPrice);
						}

						// Levels are keyed by price, so a record landing on a level already held
						// replaces that quote.
						rawQuotes[q.Price] = q;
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
			else if (isinId == s.Id && msg.Fields[fReplAct].asLong() == 0)
			{
				var q = new Quote(s.GetTicks(msg.Fields[fPrice].asDouble()),
					msg.Fields[fVolume].asInt(), QuoteType.Unknown);
				if (q.Price > 0 && q.Volume > 0)
				{
					switch (msg.Fields[fDir].asSByte())
					{
						case 1: // BID
							q.Type = QuoteType.Bid;
							break;

						case 2: // OFFER
							q.Type = QuoteType.Ask;
							break;
					}

					replIds.Add(replId, q.Price);
					rawQuotes[q.Price] = q;
				}
			}
		}

		protected override void OnTnCommit()
		{
			if (stockHandler != null)
			{
				var qs = new Quote[rawQuotes.Count];
				Spread sp = new Spread();

				// Перенос
				int k = rawQuotes.Count - 1;
				// rawQuotes runs from lowest to highest price while k counts down, so qs holds the
				// highest price at index 0.
				foreach (var q in rawQuotes)
				{
					qs[k].Price = q.Key;

					// With asks above bids, the first ask met in ascending order is the best ask,
					// and the level just below it, already stored at k + 1, is the best bid.
					if (q.Value.Type == QuoteType.Ask)
					{
						qs[k].Volume = q.Value.Volume;
						if (sp.Ask > 0)	// внутри спрэда
							qs[k].Type = QuoteType.Ask;
						else // вершина спрэда
						{
							qs[k].Type = QuoteType.BestAsk;
							int next = k + 1;
							if (next < qs.Length)
							{
								// The best ask is BestAsk and the level above it in qs, the
								// best bid, is BestBid; e.g. bid 100, ask 101 gives
								// Spread(101, 100).
								qs[next].Type = QuoteType.BestBid;
								sp = new Spread(qs[k].Price, qs[next].Price);
							}
						}
					}
					else // BID
					{
						qs[k].Volume = q.Value.Volume;
						qs[k].Type = QuoteType.Bid;
					}
					k--;
				}

				// With no bids or no asks the spread stays empty and nothing is sent for this
				// commit.
				if (sp.Ask > 0 && sp.Bid > 0)
					stockHandler(qs, sp);
			}
		}

		#endregion
	}
}
