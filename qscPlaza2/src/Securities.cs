/*
 * Loads the instrument list from FORTS_FUTINFO_REPL through GetData. OnOpen finds five field
 * indexes in the fut_instruments scheme and fails when any is missing, the scheme is null or
 * another message is present. OnStreamData derives a class name from the signs bits and adds one
 * SecurityInfo per row to List.
 */
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;

namespace qsc.Plaza2
{
	sealed class Securities: TnChannel<SecurityInfo>
	{
		const string msgName = "fut_instruments";

		const string fnName = "name";
		const string fnIsin = "isin";
		const string fnIsinId = "isin_id";
		const string fnMinStep = "min_step";
		const string fnSigns = "signs";

		int fName;
		int fIsin;
		int fIsinId;
		int fMinStep;
		int fSigns;

		public object GetSecurities()
		{
			return GetData("Securities", "FORTS_FUTINFO_REPL");
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Signals the first wait in GetData that the stream has opened; the rows are then read
			// until it is online.
			Done.Set();
			// Номера полей
			fName = -1;
			fIsin = -1;
			fIsinId = -1;
			fMinStep = -1;
			fSigns = -1;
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
						case fnIsin:
							fIsin = i;
							break;
						case fnIsinId:
							fIsinId = i;
							break;
						case fnMinStep:
							fMinStep = i;
							break;
						case fnSigns:
							fSigns = i;
							break;
						}
				}
			// Проверка
			return fName != -1 && fIsin != -1 && fIsinId != -1 && fMinStep != -1 && fSigns != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			// "Расширенный класс контракта"
			int s = msg.Fields[fSigns].asInt();
			string secClass;
			if ((s & 0x100) != 0)
				secClass = "РЕПО";
			else if ((s & 0x800) != 0)
				secClass = "RTS Money";
			else if ((s & 0x8) != 0)
				secClass = "Спот 2";
			else if ((s & 0x4) != 0)
				secClass = "Спот 1";
			else
				secClass = "FORTS";
			// The fourth argument is always null. isin_id is read as int and min_step as double.
			List.Add(new SecurityInfo(
				secClass,
				msg.Fields[fName].asString(),
				msg.Fields[fIsin].asString(),
				null,
				msg.Fields[fIsinId].asInt(),
				msg.Fields[fMinStep].asDouble()));
		}
	}
}
