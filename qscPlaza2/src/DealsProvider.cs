/*
 * Turns replicated trade records into Deal objects for subscribers. Subscribe restarts the stream
 * only when the security set changes and always calls Start; OnOpen maps scheme field names to
 * indexes that OnStreamData reads for each record.
 */
using System;
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using QScalp.Connector;

namespace qsc.Plaza2
{
	sealed class DealsProvider : P2Stream, IDealsProvider
	{
		#region Константы

		const string msgName = "deal";

		const string fnNosystem = "nosystem";
		const string fnIsinId = "isin_id";
		const string fnPrice = "price";
		const string fnAmount = "amount";
		const string fnMoment = "moment";
		const string fnId_ord_buy = "id_ord_buy";
		const string fnId_ord_sell = "id_ord_sell";

		#endregion

		public event DealsHandler DealsHandler { add { dealsHandler += value; } remove { dealsHandler -= value; } }
		DealsHandler dealsHandler;


		/// <summary>
		/// SetEquals ignores order, so the same securities in another order keep the stream
		/// running; when the sets differ, the caller's set is stored as given.
		/// </summary>
		public void Subscribe(HashSet<Security> ss)
		{
			if (!this.ss.SetEquals(ss))
			{
				Stop();
				this.ss = ss;
			}
			Start("Deals", "FORTS_FUTTRADE_REPL");
		}

		public void Unsubscribe()
		{
			Stop();
		}


		#region Работа с репликацией

		HashSet<Security> ss = new HashSet<Security>();

		int fNosystem;
		int fIsinId;

		int fPrice;
		int fAmount;

		int fMoment;	// время сделки ММВБ
		int fId_ord_buy; // mcs ord id buy
		int fId_ord_sell; // mcs ord id sell

		/// <summary>
		/// All indexes start at -1; a scheme with any message of another name is rejected at once,
		/// and it is accepted only when all seven fields were found, so a null scheme is rejected
		/// too.
		/// </summary>
		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			fNosystem = fIsinId = fPrice = fAmount = fMoment = fId_ord_buy = fId_ord_sell = -1;

			if (schemeDesc != null)
				foreach (var msg in schemeDesc.Messages)
				{
					if (msg.Name != msgName) return false;

					for (int i = 0; i < msg.Fields.Length; i++)
						switch (msg.Fields[i].Name)
						{
							case fnNosystem:
								fNosystem = i;
								break;

							case fnIsinId:
								fIsinId = i;
								break;

							case fnPrice:
								fPrice = i;
								break;

							case fnAmount:
								fAmount = i;
								break;

							case fnMoment:
								fMoment = i;
								break;

							case fnId_ord_buy:
								fId_ord_buy = i;
								break;

							case fnId_ord_sell:
								fId_ord_sell = i;
								break;
						}
				}

			return fNosystem != -1 &&
				fIsinId != -1 &&
				fPrice != -1 &&
				fAmount != -1 &&
				fMoment != -1 &&
				fId_ord_buy != -1 &&
				fId_ord_sell != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			// Records with a non-zero nosystem value are skipped, as are all records while no
			// handler is attached.
			if (msg.Fields[fNosystem].asInt() == 0 &&
				dealsHandler != null)
			{
				var d = new Deal();
				d.SecKey = Security.GetKey(Plaza2.CKey, msg.Fields[fIsinId].asInt());
				d.Price = msg.Fields[fPrice].asDouble();
				d.Volume = msg.Fields[fAmount].asInt();
				d.DateTime = msg.Fields[fMoment].asDateTime();
				// The side follows the larger order id: buy id 500 and sell id 700 give Sell, and
				// equal ids fall to Buy.
				if (msg.Fields[fId_ord_sell].asLong() >
					msg.Fields[fId_ord_buy].asLong())
					d.Type = ActionType.Sell;
				else
					d.Type = ActionType.Buy;

				dealsHandler(d);
			}
		}

		#endregion
	}
}
