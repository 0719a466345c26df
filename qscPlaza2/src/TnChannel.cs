using System.Collections.Generic;
using System.Threading;
using ru.micexrts.cgate;
using QScalp.Connector;

namespace qsc.Plaza2
{
	/// <summary>
	/// Reads one replication stream once into a list and returns either the list or an error text.
	/// </summary>
	abstract class TnChannel<T> : P2Stream
	{

		protected List<T> List { get; private set; }

		const int WaitForOpen = 5000;
		const int WaitForDone = 25000;
		string error;
		bool online;
		protected readonly EventWaitHandle Done = new EventWaitHandle(false, EventResetMode.AutoReset);

		protected override void OnOnline()
		{
			online = true;
			Done.Set();
		}

		protected object GetData(string appName, string p2repl)
		{
			List = new List<T>();
			error = null;
			online = false;
			// A signal left from an earlier call, whose online came after its open had been
			// waited for, is dropped.
			Done.Reset();

			// Added on every call, so handlers pile up if one instance is reused.
			Error += delegate(string text)
			{
				error = text;
				Done.Set();
			};

			Start(appName, p2repl);

			// Two waits: the first signal comes from OnOpen or an error, the second from going
			// online or an error. A small stream may be online before the first wait returns,
			// its two signals then being one, so the second wait is made only while not online.
			if (!Done.WaitOne(WaitForOpen))
				error = "Истекло время ожидания подключения";
			else if (error == null && !online && !Done.WaitOne(WaitForDone))
				error = "Истекло время ожидания данных";

			Stop();

			object res;
			if (error == null)
				res = List;
			else res = error;

			// Cleared so stray messages after Stop are not kept in the returned list.
			List = null;
			error = null;
			return res;
		}
	}
}
