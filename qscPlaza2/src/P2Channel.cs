/*
 * Runs one Plaza2 channel on its own background thread. Start gets a connection string from
 * Plaza2.InitRouter, builds a cgate connection and hands it to the subclass's
 * ConnectionProcessLoop until Stop clears IsWorking. The connection is then closed and disposed,
 * and the channel is released. MessageHandler routes listener messages to virtual hooks, and
 * status text leaves through the Connected, Disconnected and Error events. Start and Stop share
 * IsWorking and LoopEvent with the worker thread; Stop blocks until that thread has finished its
 * cleanup.
 */
using System;
using System.Threading;
using cgate = ru.micexrts.cgate;

namespace qsc.Plaza2
{
	/// <summary>Базовый класс взаимодействия с Plaza2 шлюзом</summary>
	internal abstract partial class P2Channel
	{
		/// <summary>
		/// Wait passed to each conn.Process call; ProcessMessages hands control back to the caller
		/// after a call that ends in Timeout.
		/// </summary>
		const uint ProcessTimeout = 50;
		/// <summary>
		/// Subclasses use this as the LoopEvent wait between connection-state checks; Stop can end
		/// the wait early.
		/// </summary>
		protected const int ConnLoopSleep = 500;

		Thread pThread = null;

		protected bool IsWorking { private set; get; }
		protected string ReplState { private set; get; }
		/// <summary>
		/// Auto-reset, so one Set from Stop ends one pending wait; Start resets it so a signal left
		/// from an earlier Stop can't cut short the new thread's first wait.
		/// </summary>
		protected readonly EventWaitHandle LoopEvent = new(false, EventResetMode.AutoReset);

		/// <summary>
		/// Set again on every MsgOpen; MsgStreamData rows are dropped while it is false.
		/// </summary>
		bool isSchemeOk;

		public event QScalp.Connector.StatusUpdateHandler Connected;
		public event QScalp.Connector.StatusUpdateHandler Disconnected;
		public event QScalp.Connector.StatusUpdateHandler Error;

		protected void Start(string appName)
		{
			// A call while the thread is still running does nothing, so settings read before it
			// take effect only after Stop.
			if (!IsWorking)
			{
				// Plaza2.Error is set when CGate failed to open in Plaza2's static constructor;
				// then no thread is started and the text is raised through Error.
				if (Plaza2.Error == null)
				{
					LoopEvent.Reset();

					// Set before the thread starts, so the loop's first check of IsWorking already
					// sees true.
					IsWorking = true;
					pThread = new Thread(ProcessLoop)
					{
						IsBackground = true,
						Name = appName
					};
					pThread.Start();
				}
				else OnError(Plaza2.Error);
			}
		}

		public void Stop()
		{
			if (IsWorking)
			{
				// Order matters: the flag ends the loops, Set wakes a LoopEvent wait at once, and
				// Join returns only after ProcessLoop has closed the connection and released the
				// router.
				IsWorking = false;
				LoopEvent.Set();
				pThread.Join();
			}
		}

		void ProcessLoop()
		{
			string setup = null;
			cgate.Connection conn = null;
			try
			{
				// A non-null setup means this channel was added to Plaza2's list; InitRouter
				// throws before adding it, so a failed call leaves nothing to release.
				setup = Plaza2.InitRouter(this, Thread.CurrentThread.Name);
				conn = new cgate.Connection(setup);

				try
				{
					ConnectionProcessLoop(conn);
				}
				catch (Exception e)
				{
					OnException("Ошибка в цикле обработки", e);
				}
			}
			catch (Exception e)
			{
				OnException("Ошибка инициализации соединения", e);
			}

			// Cleanup runs whether the loop ended normally or by an exception; Close and Dispose
			// each have their own try, so a failing Close still lets Dispose run.
			if (conn != null)
			{
				try
				{
					if (conn.State != cgate.State.Closed)
						conn.Close();
				}
				catch (Exception e)
				{
					OnException("Ошибка закрытия соедиения", e);
				}

				try
				{
					conn.Dispose();
				}
				catch (Exception e)
				{
					OnException("Ошибка ликвидации соедиения", e);
				}
			}

			if (setup != null) Plaza2.Release(this);
			// Cleared so the next start opens the listener with no saved replica state.
			ReplState = null;

			// Cleared last, so Start can create a new thread only once cleanup is done.
			IsWorking = false;
		}

		/// <summary>Цикл обработки сообщений</summary>
		/// <returns>Можно ли продолжать</returns>
		protected bool ProcessMessages(cgate.Connection conn)
		{
			// Keeps calling Process while it returns Ok. Timeout returns true so the caller
			// rechecks object states. Any other code, or IsWorking going false, returns false.
			// Example: Ok, Ok, Timeout gives true after three calls.
			while (IsWorking)
			{
				var e = conn.Process(ProcessTimeout);
				if (e != cgate.ErrorCode.Ok)
				{
					if (e != cgate.ErrorCode.Timeout)
					{
						OnError("Ошибка обработки очереди: " + e);
						break;
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Handler of the replication listeners: hands each message to the virtual that serves it.
		/// Rows are passed on only while the scheme is the one OnOpen accepted.
		/// </summary>
		protected int MessageHandler(cgate.Connection conn, cgate.Listener listener, cgate.message.Message msg)
		{
			try
			{
				switch (msg.Type)
				{
					case cgate.MessageType.MsgOpen:
						// OnOpen also records field indexes for the new scheme, so the flag and
						// the indexes change together on each open.
						isSchemeOk = OnOpen(listener.Scheme);
						if (isSchemeOk)
							OnConnected("Поток открыт");
						else
							OnError("Схема потока не подходит");
						break;
					case cgate.MessageType.MsgClose:
						OnDisconnected("Поток закрыт");
						break;
					case cgate.MessageType.MsgStreamData:
						if (isSchemeOk)
							OnStreamData((cgate.message.StreamDataMessage)msg);
						break;
					case cgate.MessageType.MsgTnCommit:
						OnTnCommit();
						break;
					case cgate.MessageType.MsgP2ReplOnline:
						OnOnline();
						break;
					case cgate.MessageType.MsgP2ReplLifeNum:
						OnReplLifeNum();
						break;
					case cgate.MessageType.MsgP2ReplReplState:
						// The saved state is passed to listener.Open on the next open, so a
						// reopened stream can continue from where it stopped.
						ReplState = ((cgate.message.P2ReplStateMessage)msg).ReplState;
						break;
					case cgate.MessageType.MsgData:
						OnMsgReply((cgate.message.DataMessage)msg);
						break;
					case cgate.MessageType.MsgP2MqTimeout:
						OnReplyTimeout((cgate.message.P2MQTimeOutMessage)msg);
						break;
				}
			}
			catch (Exception e)
			{
				OnException("Ошибка обработки сообщения", e);
			}
			// Always returns 0; an exception inside a hook is reported through Error and does not
			// leave the handler.
			return 0;
		}

		protected void OnException(string text, Exception e)
		{
			var c = e as cgate.CGateException;
			// A CGateException adds its error code before the message text.
			OnError(text + ": " + (c == null ? e.Message : c.ErrCode + ", " + c.Message));
		}

		protected virtual void OnConnected(string text)
		{
			Connected?.Invoke(text);
		}

		protected virtual void OnDisconnected(string text)
		{
			Disconnected?.Invoke(text);
		}

		protected virtual void OnError(string text)
		{
			Error?.Invoke(text);
		}

		/// <summary>
		/// The default rejects every scheme, so a subclass that does not override it never receives
		/// stream data.
		/// </summary>
		protected virtual bool OnOpen(cgate.SchemeDesc schemeDesc) { return false; }
		protected virtual void OnTnCommit() { }
		protected virtual void OnStreamData(cgate.message.StreamDataMessage msg) { }
		protected virtual void OnOnline() { }
		protected virtual void OnReplLifeNum() { }
		protected virtual void OnMsgReply(cgate.message.DataMessage msg) { }
		protected virtual void OnReplyTimeout(cgate.message.P2MQTimeOutMessage msg) { }

		protected abstract void ConnectionProcessLoop(cgate.Connection conn);
	}
}
