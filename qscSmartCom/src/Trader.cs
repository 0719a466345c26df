/*
 * Places and cancels limit orders for one security and account, and turns the server's order and
 * trade events into trader replies. Activate stores the security and portfolio and attaches the
 * channel, and each connect cancels and then requests portfolio updates again. SendOrder numbers
 * every order with a rising cookie, which comes back in acceptance and rejection replies.
 * UpdateOrder maps order states to replies and records order numbers in oNumbers, so AddTrade can
 * link each trade to its order id.
 */
using System;
using System.Collections.Generic;
using StClientLib;
using QScalp;
using QScalp.Connector;

namespace qsc.SmartCom
{
    sealed partial class Trader : SCChannel, ITrader
    {
        // ********************************************************************
        // * Интерфейсная часть
        // ********************************************************************

        const string NoConnectionText = "Нет соединения с сервером";

        public event TraderReplyHandler TraderReplyHandler;

        public bool Activate(Security s, string account)
        {
            bool changed;
            // A change of security or account cancels the old portfolio subscription first, while
            // the old values are still stored; the return value tells the caller whether anything
            // changed.
            if (this.s.Entry != s.Entry || porfolio != account)
            {
                Deactivate();
                this.s = s;
                porfolio = account;
                changed = true;
            }
            else
                changed = false;
            if (!isActive)
            {
                isActive = true;
                SmartCom.Attach(this);
            }
            return changed;
        }

        public void Deactivate()
        {
            Release(CancelListen);
        }

        /// <summary>
        /// Static, so cookies keep rising across Trader instances; while it is 0 no order has been
        /// sent, and order and trade events are not reported.
        /// </summary>
        static int lastCookie = 0; // Макс. Cookie, отправленный TB
        public string SendBuyOrder(int price, int quantity, out int tid)
        {
            return SendOrder(StOrder_Action.SOA_BUY, price, quantity, out tid);
        }

        public string SendSellOrder(int price, int quantity, out int tid)
        {
            return SendOrder(StOrder_Action.SOA_SELL, price, quantity, out tid);
        }

        /// <summary>
        /// Returns null on success or the error text; the order id is passed to the server as a
        /// decimal string.
        /// </summary>
        public string KillOrder(long oid)
        {
            try
            {
                // server is null before the worker hands it over and after the worker drops it.
                if (server == null)
                    throw new Exception(NoConnectionText);
                server.CancelOrder(porfolio, s.Ticker, oid.ToString());
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // ********************************************************************
        // * Вспомогательные функции
        // ********************************************************************

        private Security s = Security.Empty;  // Current security key

        public override void OnNewServer(StServerClass server)
        {
            // A channel attached again gets the same server again; its handlers are wired once.
            if (this.server != server)
            {
                base.OnNewServer(server);
                server.UpdateOrder += UpdateOrder;
                server.AddTrade += AddTrade;
                server.OrderFailed += OrderFailed;
                server.OrderCancelFailed += OrderCancelFailed;
            }
        }

        public override void OnConnected()
        {
            CancelListen();

            base.OnConnected();
            try
            {
                server.ListenPortfolio(porfolio);
            }
            catch (Exception ex)
            {
                OnError(ListenErrorPrefix + s.Ticker + ": " + ex.Message);
            }
        }

        void CancelListen()
        {
            try
            {
                server.CancelPortfolio(porfolio);
            }
            catch (Exception ex)
            {
                OnError(CancelErrorPrefix + s.Ticker + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ids that do not parse become 0 instead of throwing: "abc" gives 0.
        /// </summary>
        long LongId(string strId)
        {
            long id;
            if (long.TryParse(strId, out id))
                return id;
            else
                return 0;
        }

        void OrderFailed(int cookie, String orderid, String reason)
        {
            // cookie is the value SendOrder returned as tid, so the caller can match the rejection
            // to its order.
            if (TraderReplyHandler != null)
                TraderReplyHandler(new RejectionReply(
                    cookie,
                    reason));
        }

        void OrderCancelFailed(String orderid)
        {
            // A failed cancel carries no cookie, so -1 is used.
            if (TraderReplyHandler != null)
                TraderReplyHandler(new RejectionReply(
                    -1,
                    "Ошибка снятия заявки " + orderid));
        }

        // ********************************************************************
        // * Обработчики событий
        // ********************************************************************

        void UpdateOrder(String portfolio, String symbol,
                          StOrder_State state, StOrder_Action action,
                          StOrder_Type type, StOrder_Validity validity,
                          Double price,
                          Double amount, Double stop, Double balance,
                          DateTime datetime, String orderid, String orderno,
                          int status_mask /*Не используеться*/, int cookie
        )
        {
            // Events for other portfolios or securities, and all events before the first order is
            // sent, are ignored.
            if (lastCookie <= 0 || portfolio != porfolio || symbol != s.Ticker)
                return;
            long oid = LongId(orderid);
            int matched;
            // For sells, matched is balance - amount and balance is negated; for buys, matched is
            // amount - balance. Buying 10 with 4 left gives matched 6; selling 10 with 4 left
            // gives matched -6 and balance -4.
            if (action == StOrder_Action.SOA_SELL || action == StOrder_Action.SOA_SELL_SHORT)
            {
                matched = (int)(balance - amount);
                balance = -balance;
            }
            else
                matched = (int)(amount - balance);

            switch (state)
            {
                // These states report any matched part first and then reject the order by its
                // cookie.
                case StOrder_State.SOR_EXECUTING:
                case StOrder_State.SOR_EXPIRED:
                case StOrder_State.SOR_FAILED:
                case StOrder_State.SOR_MISSED:
                    if (TraderReplyHandler != null)
                    {
                        if (matched != 0)
                            TraderReplyHandler(
                                new OrderUpdateReply(
                                    oid,
                                    0,
                                    matched,
                                    false
                                    )
                                );
                        TraderReplyHandler(
                            new RejectionReply(
                                cookie,
                                "Заявка " + orderid + " отклонена в торговой системе"
                                )
                            );
                    }
                    break;
                // These states report the remaining signed balance together with the matched
                // quantity.
                case StOrder_State.SOR_CANCELING:
                case StOrder_State.SOR_PARTMATCHED:
                    if (TraderReplyHandler != null)
                        TraderReplyHandler(
                            new OrderUpdateReply(
                                oid,
                                (int)balance,
                                matched,
                                false
                                )
                            );
                    break;
                // A placed order is accepted, linking the cookie to the order id.
                case StOrder_State.SOR_PUT:
                    if (TraderReplyHandler != null)
                        TraderReplyHandler(
                            new AcceptanceReply(
                                cookie,
                                oid
                                )
                            );
                    break;
                case StOrder_State.SOR_MATCHED:
                    // The first matched update for an order number also sends an acceptance and
                    // records the number, which AddTrade uses to find the order id.
                    if (!oNumbers.ContainsKey(orderno))
                    {
                        if (TraderReplyHandler != null)
                            TraderReplyHandler(
                                new AcceptanceReply(
                                    cookie,
                                    oid
                                    )
                                );
                        oNumbers.Add(orderno, oid);
                    }
                    if (TraderReplyHandler != null)
                        TraderReplyHandler(
                            new OrderUpdateReply(
                                oid,
                                (int)balance,
                                matched,
                                false
                                )
                            );
                    break;
                // Cancelled and all other states report zero remaining.
                case StOrder_State.SOR_CANCELED:
                default:
                    if (TraderReplyHandler != null)
                        TraderReplyHandler(
                            new OrderUpdateReply(
                                oid,
                                0,
                                matched,
                                false
                                )
                            );
                    break;
            }
        }

        /// <summary>
        /// Static and only ever raised, so a trade number at or below the highest already seen is
        /// dropped as a repeat.
        /// </summary>
        static long lastTradeNo;
        void AddTrade(String portfolio, String symbol,
            String orderno, Double price, Double amount, DateTime datetime, String tradeno)
        {
            long tid = LongId(tradeno);
            if (tid > lastTradeNo && portfolio == porfolio && symbol == s.Ticker)
            {
                lastTradeNo = tid;
                // Trades before the first order is sent still raise lastTradeNo but are not
                // reported.
                if (lastCookie > 0)
                {
                    long oid;
                    // A trade whose order number was not recorded by a matched update is reported
                    // with order id 0.
                    if (!oNumbers.TryGetValue(orderno, out oid))
                        oid = 0;
                    if (TraderReplyHandler != null)
                        TraderReplyHandler(new OwnTradeReply(
                            oid,
                            datetime,
                            s.GetTicks(price),
                            (int)amount));
                }
            }
        }

        /// <summary>
        /// Maps order numbers to numeric order ids; entries are only ever added.
        /// </summary>
        Dictionary<String, long> oNumbers = new Dictionary<string, long>();
        String porfolio = String.Empty;  // SmartCOM account (Portfolio)

        String SendOrder(StOrder_Action action, int price, int quantity, out int tid)
        {
            try
            {
                if (server == null)
                    throw new Exception(NoConnectionText);
                // The cookie is raised before PlaceOrder, so if PlaceOrder throws, that number is
                // used up and tid is set to 0.
                tid = lastCookie = lastCookie + 1;
                // Sends a day limit order at the price converted from ticks by GetPrice.
                server.PlaceOrder(
                    porfolio,
                    s.Ticker,
                    action,
                    StOrder_Type.SOT_LIMIT,
                    StOrder_Validity.SOV_DAY,
                    s.GetPrice(price),
                    quantity,
                    0,
                    tid
                    );
                return null;
            }
            catch (Exception ex)
            {
                tid = 0;
                return ex.Message;
            }
        }
    }
}
