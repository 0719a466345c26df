/*
 * Trades one security for one client account over Plaza2. A publisher posts add and cancel order
 * messages. A reply listener turns their replies into acceptance or rejection replies. An
 * order-log replication listener turns this program's own order changes into order updates and
 * trade reports. Activate checks the account, builds the three connection strings and starts the
 * worker. ConnectionProcessLoop then opens the connection, publisher, reply listener and order
 * listener in that order, each only once the one before is Active. pLock keeps the worker thread
 * and callers of SendOrder and KillOrder from using the cgate objects at the same time.
 */
using System;
using System.Globalization;
using QScalp;
using QScalp.Connector;
using cgate = ru.micexrts.cgate;

namespace qsc.Plaza2
{
	/// <summary>Класс взаимодействия с конвертером для трейдинга Plaza2</summary>
	internal sealed class Trader : P2Channel, ITrader
	{
		/// <summary>
		/// OnOpen accepts a scheme only if every message in it has this name.
		/// </summary>
		const string msgName = "orders_log";
		const string fnIdOrd = "id_ord";
		const string fnClientCode = "client_code";
		const string fnMoment = "moment";
		const string fnAction = "action";
		const string fnIsinId = "isin_id";
		const string fnDir = "dir";
		const string fnAmount = "amount";
		const string fnAmountRest = "amount_rest";
		const string fnComment = "comment";
		const string fnIdDeal = "id_deal";
		const string fnDealPrice = "deal_price";

		/// <summary>
		/// Current security and account; the account must be seven characters, split 4+3 into
		/// broker and client code when the reply stream opens.
		/// </summary>
		Security s = Security.Empty;
		string clientCode;

		string pubSettings;
		string ordSettings;
		string rplSettings;

		cgate.Publisher pub;
		/// <summary>
		/// Last user id given out; adds and cancels share it, so each reply's UserId names one
		/// posted message.
		/// </summary>
		int tid = 0;
		readonly object pLock = new();
		/// <summary>
		/// Highest deal id already reported. A fill is reported as a trade only when its deal id is
		/// above this; for example, rows with deal ids 10, 10, 11 give two trade reports.
		/// </summary>
		long lastDealId;

		/// <summary>
		/// Field positions in orders_log, found by OnOpen; -1 means not found.
		/// </summary>
		int fIdOrd;
		int fClientCode;
		int fMoment;
		int fAction;
		int fIsinId;
		int fDir;
		int fAmount;
		int fAmountRest;
		int fComment;
		int fIdDeal;
		int fDealPrice;

		public event TraderReplyHandler TraderReplyHandler;

		#region ITrader
		public bool Activate(Security s, string account)
		{
			bool changed;
			// The worker restarts only when the security entry or account changes. With unchanged
			// values, Start leaves a running thread alone and false is returned.
			if (this.s.Entry != s.Entry || clientCode != account)
			{
				Stop();
				this.s = s;
				clientCode = account;
				// Exactly seven characters, because the reply-stream open splits the code into
				// parts of four and three.
				if (clientCode == null || clientCode.Length != 7)
				{
					OnError("Неверная длина кода клиента");
					// Nothing of a refused call is kept, so the same values are checked again.
					this.s = Security.Empty;
					clientCode = null;
					return false;
				}
				changed = true;
			}
			else changed = false;

			// Rebuilt on every call from the current Settings; rplSettings refers to the publisher
			// by the same prefixed name, which ties the reply listener to this publisher.
			pubSettings = "p2mq://FORTS_SRV;category=FORTS_MSG;name=" + Plaza2.Settings.AppNamePrefix + "Pub;timeout=600000;scheme=|FILE|" + Plaza2.SchemeFilePath + "|message";
			rplSettings = "p2mqreply://;ref=" + Plaza2.Settings.AppNamePrefix + "Pub";
			ordSettings = "p2repl://FORTS_FUTTRADE_REPL;scheme=|FILE|" + Plaza2.SchemeFilePath + "|OwnOrders";
			Start("Trader");
			return changed;
		}

		public void Deactivate() { Stop(); }
		#endregion

		#region P2Channel
		protected override void ConnectionProcessLoop(cgate.Connection conn)
		{
			// The using blocks dispose all three objects when the loop ends, even on an exception.
			using (pub = new cgate.Publisher(conn, pubSettings))
			using (var replyListener = new cgate.Listener(conn, rplSettings))
			using (var listener = new cgate.Listener(conn, ordSettings))
			{
				replyListener.Handler = RplMessageHandler;
				listener.Handler = MessageHandler;
				// Each pass moves at most one object one step toward Active. A continue starts the
				// next pass at once without waiting; only a break or an exception reaches the wait
				// at the end.
				while (IsWorking)
				{
					try
					{
						cgate.State sConn, sPublisher, sReply, sListener;
						// The states are read together under pLock, so the reads don't overlap a
						// send or a template change.
						lock (pLock)
						{
							sConn = conn.State;
							sPublisher = pub.State;
							sReply = replyListener.State;
							sListener = listener.State;
						}
						switch (sConn)
						{
							case cgate.State.Closed:
								lock (pLock) { conn.Open(); }
								continue;
							case cgate.State.Error:
								lock (pLock) { conn.Close(); }
								continue;
							case cgate.State.Opening:
								continue;
							case cgate.State.Active:
								switch (sPublisher)
								{
									case cgate.State.Closed:
										lock (pLock) { pub.Open(); }
										continue;
									case cgate.State.Error:
										lock (pLock) { pub.Close(); }
										continue;
									case cgate.State.Active:
										switch (sReply)
										{
											case cgate.State.Closed:
												lock (pLock) { replyListener.Open(); }
												continue;
											case cgate.State.Error:
												lock (pLock) { replyListener.Close(); }
												continue;
											case cgate.State.Active:
												switch (sListener)
												{
													case cgate.State.Closed:
														// ReplState is the last state the stream reported,
														// or null on the first start.
														lock (pLock) { listener.Open(ReplState); }
														continue;
													case cgate.State.Error:
														lock (pLock) { listener.Close(); }
														continue;
													case cgate.State.Active:
														// True after a Process timeout, so the states are
														// checked again at once; false falls through the
														// breaks to the wait.
														if (ProcessMessages(conn)) continue;
														break;
												}
												break;
										}
										break;
								}
								break;
							default:
								OnError("Неизвестный статус соединения: " + sConn);
								break;
						}
					}
					catch (Exception e1)
					{
						OnException("Ошибка соединения", e1);
					}

					// Sleeps up to ConnLoopSleep, or less when Stop sets LoopEvent.
					LoopEvent.WaitOne(ConnLoopSleep);
				}
				// Closed in the reverse of the opening order.
				if (listener.State != cgate.State.Closed) listener.Close();
				if (replyListener.State != cgate.State.Closed) replyListener.Close();
				if (pub.State != cgate.State.Closed) pub.Close();
			}
		}

		protected override bool OnOpen(cgate.SchemeDesc schemeDesc)
		{
			// Очищаем индексы
			fIdOrd = -1;
			fClientCode = -1;
			fMoment = -1;
			fAction = -1;
			fIsinId = -1;
			fDir = -1;
			fAmount = -1;
			fAmountRest = -1;
			fComment = -1;
			fIdDeal = -1;
			fDealPrice = -1;

			// Ищем сообщения
			if (schemeDesc != null)
			{
				foreach (var md in schemeDesc.Messages)
				{
					if (md.Name != msgName)
						return false;

					for (int i = 0; i < md.Fields.Length; i++)
					{
						switch (md.Fields[i].Name)
						{
							case fnIdOrd: fIdOrd = i; continue;
							case fnClientCode: fClientCode = i; continue;
							case fnMoment: fMoment = i; continue;
							case fnAction: fAction = i; continue;
							case fnIsinId: fIsinId = i; continue;
							case fnDir: fDir = i; continue;
							case fnAmount: fAmount = i; continue;
							case fnAmountRest: fAmountRest = i; continue;
							case fnComment: fComment = i; continue;
							case fnIdDeal: fIdDeal = i; continue;
							case fnDealPrice: fDealPrice = i; continue;
						}
					}
				}
			}

			// All eleven fields must be present; without this, OnStreamData would index with -1.
			return fIdOrd != -1 && fClientCode != -1 && fMoment != -1 && fAction != -1 && fIsinId != -1 &&
				fDir != -1 && fAmount != -1 && fAmountRest != -1 && fComment != -1 && fIdDeal != -1 && fDealPrice != -1;
		}

		protected override void OnStreamData(cgate.message.StreamDataMessage msg)
		{
			// Проверяем, что сообщение нужное, уникальное и не служебное
			if (msg.Fields[fClientCode].asString() == clientCode &&
				msg.Fields[fIsinId].asInt() == s.Id &&
				msg.Fields[fComment].asString() == cfg.FullProgName &&
				tid > 0)
			{
				long oid = msg.Fields[fIdOrd].asLong();
				int action = msg.Fields[fAction].asSByte();
				int rest = msg.Fields[fAmountRest].asInt();
				int change;
				// Only action 2 counts as a fill; there the row's amount is the filled quantity,
				// otherwise the change is 0.
				if (action == 2) change = msg.Fields[fAmount].asInt();
				else change = 0;
				// Direction 2 is a sell, as SendSellOrder posts; sells are signed negative.
				// Example: a sell of 5 with 3 filled and 2 left gives rest -2 and change -3.
				if (msg.Fields[fDir].asSByte() == 2)
				{
					change = -change;
					rest = -rest;
				}
				TraderReplyHandler?.Invoke(new OrderUpdateReply(oid, rest, change, true));
				if (action == 2)
				{
					long id = msg.Fields[fIdDeal].asLong();
					if (lastDealId < id)
					{
						// The deal price is converted to ticks of the security before it is
						// reported.
						TraderReplyHandler?.Invoke(new OwnTradeReply(oid, msg.Fields[fMoment].asDateTime(), s.GetTicks(msg.Fields[fDealPrice].asDouble()), change));
						lastDealId = id;
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Filled in when the reply stream opens and set back to null when it closes; SendOrder
		/// refuses to send while it is null.
		/// </summary>
		cgate.message.DataMessage msgAddOrder = null;
		cgate.message.Value mvDir, mvPrice, mvAmount;

		int RplMessageHandler(cgate.Connection conn, cgate.Listener listener, cgate.message.Message msg)
		{
			try
			{
				switch (msg.Type)
				{
					case cgate.MessageType.MsgOpen:
						OnConnected("Reply-поток открыт");
						lock (pLock)
						{
							try
							{
								// Fixed fields are set once when the reply stream opens, under pLock;
								// SendOrder changes only direction, price and amount, through the Value
								// handles kept here.
								msgAddOrder = (cgate.message.DataMessage)pub.NewMessage(cgate.MessageKeyType.KeyName, "FutAddOrder");
								// Chars 0-3 of the account go to broker_code and chars 4-6 to
								// client_code.
								msgAddOrder["broker_code"].set(clientCode.Substring(0, 4));
								msgAddOrder[fnClientCode].set(clientCode.Substring(4, 3));
								msgAddOrder["isin"].set(s.Ticker);
								msgAddOrder[fnComment].set(cfg.FullProgName);
								msgAddOrder["type"].set(1);
								mvDir = msgAddOrder[fnDir];
								mvPrice = msgAddOrder["price"];
								mvAmount = msgAddOrder[fnAmount];
							}
							catch (Exception e1)
							{
								OnError("Ошибка инициализации сообщения постановки: " + e1.Message);
							}
							// A separate try, so failing to build one template leaves the other
							// usable.
							try
							{
								msgDelOrder = (cgate.message.DataMessage)pub.NewMessage(cgate.MessageKeyType.KeyName, "FutDelOrder");
								mvOrderId = msgDelOrder["order_id"];
							}
							catch (Exception e1)
							{
								OnError("Ошибка инициализации сообщения снятия: " + e1.Message);
							}
						}
						break;
					case cgate.MessageType.MsgClose:
						// The templates are freed when the reply stream closes, so sends fail with
						// an error message until it opens again; under pLock, as a send uses them.
						OnDisconnected("Reply-поток закрыт");
						lock (pLock)
						{
							if (msgAddOrder != null)
							{
								msgAddOrder.Dispose();
								msgAddOrder = null;
							}
							if (msgDelOrder != null)
							{
								msgDelOrder.Dispose();
								msgDelOrder = null;
							}
						}
						break;
					case cgate.MessageType.MsgData:
						// Replies are matched by UserId, the tid given when the message was
						// posted. Code 0 is an acceptance carrying the order id, or 0 if the reply
						// has no order_id field; any other code is a rejection with the reply's
						// text.
						if (TraderReplyHandler != null)
						{
							var m = (cgate.message.DataMessage)msg;
							var oid = m["order_id"];
							if (m["code"].asInt() == 0)
							{
								TraderReplyHandler.Invoke(new AcceptanceReply((int)m.UserId, oid == null ? 0 : oid.asLong()));
							}
							else
							{
								TraderReplyHandler.Invoke(new RejectionReply((int)m.UserId, m["message"].asString()));
							}
						}
						break;
					case cgate.MessageType.MsgP2MqTimeout:
						// A message with no reply in time becomes a rejection under its own
						// UserId.
						TraderReplyHandler?.Invoke(new RejectionReply((int)((cgate.message.P2MQTimeOutMessage)msg).UserId, "Вышло время ожидания ответа на транзакцию"));
						break;
				}
			}
			catch (Exception e)
			{
				OnException("Ошибка обработки сообщения (rpl)", e);
			}
			return 0;
		}

		string SendOrder(int dir, int price, int quantity, out int tid)
		{
			try
			{
				// The template is filled and posted under pLock, so another send or the reply
				// stream's close can't change or free it in between.
				lock (pLock)
				{
					if (msgAddOrder == null) throw new Exception("Сообщение поставноки неподготовлено");

					// The counter goes up before Post. If Post throws, the caller gets tid 0 but
					// the number stays used; with the counter at 4, the message gets UserId 5 and
					// tid is 5.
					msgAddOrder.UserId = (uint)(tid = this.tid = this.tid + 1);
					mvDir.set(dir);
					// The price is given in ticks and sent as a string after conversion to a price,
					// with a point whatever the culture.
					mvPrice.set(s.GetPrice(price).ToString(CultureInfo.InvariantCulture));
					mvAmount.set(quantity);
					pub.Post(msgAddOrder, cgate.PublishFlag.NeedReply);
				}

				return null;
			}
			catch (Exception e)
			{
				// A null return means the message was posted; otherwise the caller gets the error
				// text and tid 0.
				tid = 0;
				return e.Message;
			}
		}

		/// <summary>
		/// Direction 1 is a buy and 2 a sell, the same codes OnStreamData checks in the order log.
		/// </summary>
		public string SendBuyOrder(int price, int quantity, out int tid) { return SendOrder(1, price, quantity, out tid); }
		public string SendSellOrder(int price, int quantity, out int tid) { return SendOrder(2, price, quantity, out tid); }

		cgate.message.DataMessage msgDelOrder = null;
		cgate.message.Value mvOrderId;
		public string KillOrder(long oid)
		{
			try
			{
				lock (pLock)
				{
					if (msgDelOrder == null) throw new Exception("Сообщение снятия неподготовлено");

					// Draws from the same counter as adds, so a reply's UserId can't match both an
					// add and a cancel.
					msgDelOrder.UserId = (uint)(tid = tid + 1);
					mvOrderId.set(oid);
					pub.Post(msgDelOrder, cgate.PublishFlag.NeedReply);
				}

				return null;
			}
			catch (Exception e) { return e.Message; }
		}
	}
}
