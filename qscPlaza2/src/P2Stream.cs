/*
 * Base for replication streams: Start builds listener settings from the stream name, scheme path
 * and application name, and ConnectionProcessLoop drives connection and listener through their
 * states, handing messages to ProcessMessages once both are active and closing the listener when
 * the loop ends.
 */
using System;
using ru.micexrts.cgate;

namespace qsc.Plaza2
{
	abstract class P2Stream : P2Channel
	{
		string lsnSettings;

		protected void Start(string appName, string p2repl)
		{
			lsnSettings = "p2repl://"
				+ p2repl + ";scheme=|FILE|"
				+ Plaza2.SchemeFilePath + "|" + appName;
			Start(appName);
		}

		protected sealed override void ConnectionProcessLoop(Connection conn)
		{
			using (var replLsn = new Listener(conn, lsnSettings))
			{
				replLsn.Handler = MessageHandler;
				while (IsWorking)
				{
					try
					{
						State cs = conn.State;
						// Each pass takes one step: closed objects are opened, errored ones closed
						// so the next pass reopens them; only a true from ProcessMessages skips
						// the wait below.
						switch (cs)
						{
							case State.Closed:
								conn.Open();
								continue;

							case State.Error:
								conn.Close();
								continue;

							case State.Opening:
								continue;

							case State.Active:
								switch (replLsn.State)
								{
									case State.Closed:
										replLsn.Open(ReplState);
										continue;

									case State.Error:
										replLsn.Close();
										continue;

									case State.Active:
										if (ProcessMessages(conn)) continue;
										break;
								}
								break;

							default:
								OnError("Неизвестный статус соединения: " + cs);
								break;
						}
					}
					catch (Exception e)
					{
						OnException("Ошибка соединения", e);
					}
					LoopEvent.WaitOne(ConnLoopSleep);
				}
				try
				{
					// ручное закрытие провоцирует CompletionException прямо при вызове Close()
					if (replLsn.State != State.Closed)
						replLsn.Close();
				}
				catch (Exception e)
				{
					OnException("Ошибка закрытия слушателя", e);
				}
			}
		}
	}
}
