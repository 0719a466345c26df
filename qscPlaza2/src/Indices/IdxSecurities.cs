/*
 * Fetches the index list from RTS_INDEX_REPL through GetData. OnOpen maps the name, moment and
 * value fields, and OnStreamData adds one SecurityInfo per rts_index row to List.
 */
using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;

namespace qsc.Plaza2.Indices
{
	sealed class IdxSecurities: TnChannel<SecurityInfo>
	{
		const string msgName = "rts_index";

		const string fnName = "name";
		const string fnMoment = "moment";
		const string fnValue = "value";

		int fName;
		int fMoment;
		int fValue;

		public object GetSecurities()
		{
			return GetData("IdxList", "RTS_INDEX_REPL");
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Signals the first wait in GetData that the stream has opened, as in the other list
			// channels.
			Done.Set();
			// Номера полей
			fName = -1;
			fMoment = -1;
			fValue = -1;
			if (schemeDesc != null)
				foreach (MessageDesc md in schemeDesc.Messages)
				{
					// A scheme with any other message is rejected. A null scheme fails the final
					// check because every index stays -1.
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
						}
				}
			// Проверка
			return fName != -1 && fMoment != -1 && fValue != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			// Arguments line up with Securities. The time-and-value text fills the slot Securities
			// gives the contract name, and the trimmed index name fills the isin slot. Id and step
			// are fixed at 0 and 0.01. The month in the text uses the current culture's
			// abbreviation, because ToString gets no culture.
			List.Add(new SecurityInfo(
				"Индексы РТС",
				msg.Fields[fMoment].asDateTime().ToString("dd MMM HH:mm:ss") + "   =   " +
				msg.Fields[fValue].asDouble(),
				msg.Fields[fName].asString().Trim(),
				null,
				0,
				0.01));
		}
	}
}
