/*
 * Streams index values from RTS_INDEXLOG_REPL as deals. Subscribe starts the stream, OnOpen
 * locates the four required fields of rts_index_log in the scheme, and OnStreamData turns each row
 * into a Deal passed to DealsHandler. Unsubscribe stops the stream.
 */
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;
using QScalp.Connector;

namespace qsc.Plaza2.Indices
{
	sealed class IdxProvider: P2Stream, IDealsProvider
	{
		const string msgName = "rts_index_log";

		const string fnName = "name";
		const string fnMoment = "moment";
		const string fnValue = "value";
		const string fnVolume = "volume";

		HashSet<Security> ss = new HashSet<Security>();

		int fName;
		int fMoment;
		int fValue;
		int fVolume;

		public event DealsHandler DealsHandler;

		/// <summary>
		/// Stop runs only when the new set differs in content from the stored one, but Start is
		/// called on every Subscribe whether or not the set changed.
		/// </summary>
		public void Subscribe(HashSet<Security> ss)
		{
			if (!this.ss.SetEquals(ss))
			{
				Stop();
				this.ss = ss;
			}
			Start("IdxLog", "RTS_INDEXLOG_REPL");
		}

		public void Unsubscribe()
		{
			Stop();
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Различные номера полей
			fName = -1;
			fMoment = -1;
			fValue = -1;
			fVolume = -1;
			if (schemeDesc != null)
				foreach (MessageDesc md in schemeDesc.Messages)
				{
					if (md.Name != msgName)
						return false;
					for (int i = 0; i < md.Fields.Length; ++i)
						switch (md.Fields[i].Name)
						{
						case fnName:
							fName = i;
							break;
						case fnMoment:
							fMoment = i;
							break;
						case fnValue:
							fValue = i;
							break;
						case fnVolume:
							fVolume = i;
							break;
						}
				}
			// Проверка
			return fName != -1 && fMoment != -1 && fValue != -1 && fVolume != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			if (DealsHandler != null)
			{
				// Each deal carries only key, time and price, with no volume or side. The key
				// joins Plaza2.CKey with the trimmed index name.
				Deal deal = new Deal();
				deal.SecKey = Security.GetKey(Plaza2.CKey,
					msg.Fields[fName].asString().Trim());
				deal.DateTime = msg.Fields[fMoment].asDateTime();
				deal.Price = msg.Fields[fValue].asDouble();
				DealsHandler(deal);
			}
		}
	}
}
