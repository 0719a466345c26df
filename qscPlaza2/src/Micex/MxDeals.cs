/*
 * Streams trades from MCXSPOT_MDTRADE_REPL as Deal objects. Subscribe restarts the stream when the
 * requested security set changes and calls Start every time. OnOpen resolves six field indexes
 * from the ALL_TRADES scheme and fails if any is missing or another message is present.
 * OnStreamData converts each row and hands it to DealsHandler, and builds nothing while no handler
 * is attached.
 */
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;
using QScalp.Connector;

namespace qsc.Plaza2.Micex
{
	sealed class MxDeals: P2Stream, IDealsProvider
	{
		const string msgName = "ALL_TRADES";

		const string fnSecBoard = "SECBOARD";
		const string fnSecCode = "SECCODE";
		const string fnPrice = "PRICE";
		const string fnQuantity = "QUANTITY";
		const string fnTradeTime = "TRADETIME";
		const string fnBuySell = "BUYSELL";

		HashSet<Security> ss = new HashSet<Security>();

		int fSecBoard;
		int fSecCode;
		int fPrice;
		int fQuantity;
		int fTradeTime;
		int fBuySell;

		public event DealsHandler DealsHandler;

		public void Subscribe(HashSet<Security> ss)
		{
			// SetEquals compares by content, so passing an equal but different set keeps the
			// stream running and keeps the old set object.
			if (!this.ss.SetEquals(ss))
			{
				Stop();
				this.ss = ss;
			}
			Start("MxDeals", "MCXSPOT_MDTRADE_REPL");
		}

		public void Unsubscribe()
		{
			Stop();
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Различные номера полей
			fSecBoard = -1;
			fSecCode = -1;
			fPrice = -1;
			fQuantity = -1;
			fTradeTime = -1;
			fBuySell = -1;
			if (schemeDesc != null)
				foreach (MessageDesc md in schemeDesc.Messages)
				{
					if (md.Name != msgName)
						return false;
					for (int i = 0; i < md.Fields.Length; ++i)
						switch (md.Fields[i].Name)
						{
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
						case fnTradeTime:
							fTradeTime = i;
							break;
						case fnBuySell:
							fBuySell = i;
							break;
						}
				}
			// Проверка
			return fSecBoard != -1 && fSecCode != -1 && fPrice != -1 && fQuantity != -1 && fTradeTime != -1 && fBuySell != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			if (DealsHandler != null)
			{
				Deal deal = new Deal();
				// Only the code is trimmed; the board is used as received. Both are combined with
				// Plaza2.CKey into the key.
				deal.SecKey = Security.GetKey(Plaza2.CKey,
					msg.Fields[fSecCode].asString().Trim(), msg.Fields[fSecBoard].asString());
				deal.Price = msg.Fields[fPrice].asDouble();
				deal.Volume = msg.Fields[fQuantity].asInt();
				deal.DateTime = msg.Fields[fTradeTime].asDateTime();
				// Sides other than "B" and "S" leave Type at whatever new Deal() sets.
				switch (msg.Fields[fBuySell].asString())
				{
				case "B":
					deal.Type = ActionType.Buy;
					break;
				case "S":
					deal.Type = ActionType.Sell;
					break;
				}
				DealsHandler(deal);
			}
		}
	}
}
