/*
 * Fetches a one-off security list: GetSecurities starts the channel through GetData, OnOpen maps
 * field names to indexes, and OnStreamData keeps only the accepted types on listed boards, adding
 * a SecurityInfo for each to List, which GetData returns or replaces with error text.
 */
using System.Collections.Generic;
using QScalp.Connector;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Micex
{
	sealed class MxSecurities : TnChannel<SecurityInfo>
	{
		/// <summary>
		/// Boards with their display labels; records from any other board are dropped.
		/// </summary>
		readonly Dictionary<string, string> boardsFilter = new Dictionary<string, string>()
		{
			{"EQBR", "А1-Акции"},
			{"EQBS", "А2-Акции"},
			{"EQLV", "В-Акции"},
			{"EQNE", "Внесписочные акции"},
			{"EQNL", "Б-Акции"},
		};

		const string msgName = "SECURITIES";

		const string fnSecBoard = "SECBOARD";
		const string fnSecCode = "SECCODE";
		const string fnSecName = "SECNAME";
		const string fnMinStep = "MINSTEP";
		const string fnSecType = "SECTYPE";

		int fSecBoard;
		int fSecCode;
		int fSecName;
		int fMinStep;
		int fSecType;

		public object GetSecurities()
		{
			return GetData("MxSecurities", "MCXSPOT_INFO_REPL");
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Signals Done before checking the scheme, so the first wait in GetData ends whether
			// or not the fields are found.
			Done.Set();
			fSecBoard = fSecCode = fSecName = fMinStep = fSecType = -1;

			if (schemeDesc != null)
				foreach (var msg in schemeDesc.Messages)
				{
					if (msg.Name != msgName) return false;

					for (int i = 0; i < msg.Fields.Length; i++)
						switch (msg.Fields[i].Name)
						{
							case fnSecBoard:
								fSecBoard = i;
								break;

							case fnSecCode:
								fSecCode = i;
								break;

							case fnSecName:
								fSecName = i;
								break;

							case fnMinStep:
								fMinStep = i;
								break;

							case fnSecType:
								fSecType = i;
								break;
						}
				}

			return fSecBoard != -1 &&
				fSecCode != -1 &&
				fSecName != -1 &&
				fMinStep != -1 &&
				fSecType != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			var secBoard = msg.Fields[fSecBoard].asString();
			var secType = msg.Fields[fSecType].asString();
			if (secType != "1"  // Акция
				&& secType != "2")  // Облигация
				return;
			string brdAlias;
			if (!boardsFilter.TryGetValue(secBoard, out brdAlias)) return;

			// The display name joins label and board code, so board EQBR gives "А1-Акции (EQBR)";
			// trailing spaces are cut from the code.
			List.Add(
				new SecurityInfo(
					brdAlias + " (" + secBoard + ")",
					msg.Fields[fSecName].asString(),
					msg.Fields[fSecCode].asString().TrimEnd(),
					secBoard,
					0,
					msg.Fields[fMinStep].asDouble()
					));
		}
	}
}
