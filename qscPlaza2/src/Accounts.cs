/*
 * Reads the account list from the FORTS_FUTINFO_REPL replication. GetData runs the stream, OnOpen
 * finds the client_code and name field indexes in the scheme, and OnStreamData turns each row into
 * an AccountInfo added to the base class List.
 */
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

using QScalp;

namespace qsc.Plaza2
{
	sealed class Accounts: TnChannel<AccountInfo>
	{
		const string msgName = "investr";

		const string fnClientCode = "client_code";
		const string fnName = "name";

		int fClientCode;
		int fName;

		public object GetAccounts()
		{
			return GetData("Accounts", "FORTS_FUTINFO_REPL");
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Signals the first wait in GetData that the stream has opened, as in Securities.
			Done.Set();
			// Номера полей
			fClientCode = -1;
			fName = -1;
			if (schemeDesc != null)
				foreach (MessageDesc md in schemeDesc.Messages)
				{
					// Any message other than investr rejects the scheme, and a null scheme leaves
					// both indexes at -1, so the final check fails too.
					if (md.Name != msgName)
						return false;
					for (int i = 0; i < md.Fields.Length; ++i)
						switch (md.Fields[i].Name)
						{
						case fnClientCode:
							fClientCode = i;
							break;
						case fnName:
							fName = i;
							break;
						}
				}
			// Проверка
			return fClientCode != -1 && fName != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			List.Add(new AccountInfo(
				msg.Fields[fClientCode].asString(),
				msg.Fields[fName].asString()));
		}
	}
}
