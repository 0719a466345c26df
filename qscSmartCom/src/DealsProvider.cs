/*
 * Streams trade ticks for a set of securities to DealsHandler, optionally replaying recent trade
 * history first. Subscribe stores the set and attaches the channel to the shared worker. On each
 * connect, OnConnected cancels the old tick subscriptions and starts a background thread; with
 * LoadHistory, that thread requests history for each security, waits up to 15 s for AddTickHistory
 * to finish them, and then subscribes to live ticks. AddTick turns each live tick into a Deal,
 * while AddTickHistory collects rows per security key in dealsHistory and hands them out once that
 * security's last row arrives.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using QScalp;
using QScalp.Connector;
using StClientLib;

namespace qsc.SmartCom
{
    sealed partial class DealsProvider : SCChannel, IDealsProvider
    {
        // ********************************************************************
        // * Интерфейсная часть
        // ********************************************************************

        public event DealsHandler DealsHandler;

        /// <summary>
        /// The current set of securities; CancelListen and Subscriber both iterate it, and
        /// Subscribe replaces it only when its contents differ.
        /// </summary>
        HashSet<Security> ss = new HashSet<Security>();  // Securities array

        public void Subscribe(HashSet<Security> ss)
        {
            // Set comparison ignores order, so subscribing again with the same securities keeps
            // the existing subscription; a different set first cancels the ticks of the old
            // securities while ss still holds them.
            if (!this.ss.SetEquals(ss)) // != to EmptyArray or to another ss
            {
                Unsubscribe();
                this.ss = ss;
            }
            // Attaching only while inactive keeps repeated Subscribe calls from queuing the
            // channel twice; the worker then hands it the server and, if already connected, calls
            // OnConnected.
            if (!isActive)
            {
                isActive = true;
                SmartCom.Attach(this);
            }
        }

        public void Unsubscribe()
        {
            // Release does nothing unless the channel is active; otherwise it cancels the ticks
            // and detaches.
            Release(CancelListen);
        }

        /// <summary>
        /// Upper bound on how long the subscriber thread waits for all history sets before it
        /// subscribes to live ticks anyway.
        /// </summary>
        const int WaitForHistory = 15000; // 15 s
        const int HistoryDepth = 1000; // ticks asked for each security
        /// <summary>
        /// Auto-reset event that AddTickHistory sets when the last pending security's history is
        /// finished or dropped.
        /// </summary>
        EventWaitHandle hDone = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Keyed by security key; a null value means history was requested but no row has come yet,
        /// and an array holds the rows by index as they arrive.
        /// </summary>
        Dictionary<int, Deal[]> dealsHistory;
        Thread sThread = null;

        // ********************************************************************
        // * Вспомогательные функции
        // ********************************************************************

        public override void OnNewServer(StServerClass server)
        {
            // A channel attached again gets the same server again; its handlers are wired once.
            if (this.server != server)
            {
                base.OnNewServer(server);
                server.AddTick += AddTick;
                server.AddTickHistory += AddTickHistory;
            }
        }

        public override void OnConnected()
        {
            // Tick subscriptions for the current set are cancelled before subscribing again; each
            // failure is only reported through OnError.
            CancelListen();
            // Subscribing runs on its own thread because it can block for up to WaitForHistory; as
            // a background thread it does not keep the process alive.
            sThread = new Thread(Subscriber);
            sThread.Name = "DealsSubscriber";
            sThread.IsBackground = true;
            sThread.Start();
            // The base raises Connected only when the channel was not already marked connected.
            base.OnConnected();
        }

        void Subscriber()
        {
            // With LoadHistory every security's history is asked for first; AddTickHistory removes
            // each key as its rows are replayed and sets hDone when none is left.
            if (SmartCom.Settings.LoadHistory && ss.Count > 0)
            {
                dealsHistory = new Dictionary<int, Deal[]>();
                foreach (Security s in ss)
                    dealsHistory[Security.GetKey(SmartCom.CKey, s.Ticker)] = null;
                // Clears any signal left from an earlier history load, so the wait below waits for
                // this round only.
                hDone.Reset();
                try
                {
                    foreach (Security s in ss)
                        server.GetTrades(s.Ticker, DateTime.UtcNow, HistoryDepth);
                    // If some history never completes, the wait times out after 15 s and live
                    // ticks are subscribed anyway; an exception from GetTrades skips the wait.
                    hDone.WaitOne(WaitForHistory);
                }
                catch (Exception ex)
                {
                    OnError(ex.Message);
                }
            }
            // Each security is subscribed in its own try, so one failure is reported and the rest
            // still subscribe.
            foreach (Security s in ss)
                try
                {
                    server.ListenTicks(s.Ticker);
                }
                catch (Exception ex)
                {
                    OnError(ListenErrorPrefix + s.Ticker + ": " + ex.Message);
                }
        }

        void CancelListen()
        {
            // Each security is cancelled separately, so one failing cancel does not stop the
            // others.
            foreach (Security s in ss)
                try
                {
                    server.CancelTicks(s.Ticker);
                }
                catch (Exception ex)
                {
                    OnError(CancelErrorPrefix + s.Ticker + ": " + ex.Message);
                }
        }

        // ********************************************************************
        // * Обработчики событий
        // ********************************************************************

        void AddTick(
            String symbol,  // Код финансового инструмента 
            DateTime datetime,   // Server time (in UTC)
            Double price,   // Цена
            Double volume,  // Объем,
            String tradeno, // Номер тика в ДФ. На некоторых рынках не передается
            StOrder_Action action)
        {
            // Without a handler the tick is dropped without building a Deal.
            if (DealsHandler != null)
            {
                Deal deal = new Deal();
                // The key is built from CKey and the symbol, the same key that dealsHistory uses.
                deal.SecKey = Security.GetKey(SmartCom.CKey, symbol);
                deal.DateTime = datetime;
                deal.Price = price;
                // Volume is truncated to an integer: 2.7 becomes 2.
                deal.Volume = (int)volume;
                // Actions not listed here leave Type unassigned.
                switch (action)
                {
                    case StOrder_Action.SOA_BUY:
                    case StOrder_Action.SOA_COMPENSATION_BUY:
                        deal.Type = ActionType.Buy;
                        break;
                    case StOrder_Action.SOA_SELL_SHORT:
                    case StOrder_Action.SOA_SELL:
                        deal.Type = ActionType.Sell; 
                        break;
                }
                DealsHandler(deal);
            }
        }

        void AddTickHistory(int row, int nrows,  // Event context
            string symbol, // Код финансового инструмента 
            DateTime datetime,    // Server time (in UTC)
            double price,    // Цена
            double volume,   // Объем,
            String tradeno,  // Номер тика в ДФ. На некоторых рынках не передается
            StOrder_Action action
            )
        {
            int ks = Security.GetKey(SmartCom.CKey, symbol);
            Deal[] deals;
            // Rows for securities that are not pending (never requested, already finished or
            // dropped) are ignored.
            if (dealsHistory.TryGetValue(ks, out deals))
            {
                if (deals == null)
                {
                    // nrows of zero means there is no history for this security: it is removed at
                    // once and, if it was the last pending one, the subscriber is released.
                    if (nrows == 0)
                    {
                        dealsHistory.Remove(ks);
                        if (dealsHistory.Count == 0)
                            hDone.Set();
                        return;
                    }
                    // The first row to arrive sizes the array from nrows; later rows are checked
                    // against that size.
                    dealsHistory[ks] = deals = new Deal[nrows];
                }

                // A set whose size changes mid-stream, or a row index past its end, drops that
                // security's whole history with an error instead of writing outside the array.
                if (deals.Length != nrows || row >= nrows)
                {
                    OnError("Ошибка размерности набора данных");
                    dealsHistory.Remove(ks);
                    if (dealsHistory.Count == 0)
                        hDone.Set();
                    return;
                }

                Deal deal = new Deal();
                deal.SecKey = ks;
                deal.DateTime = datetime;
                deal.Price = price;
                deal.Volume = (int)volume;
                switch (action)
                {
                    case StOrder_Action.SOA_BUY:
                        deal.Type = ActionType.Buy;
                        break;
                    case StOrder_Action.SOA_SELL:
                        deal.Type = ActionType.Sell;
                        break;
                }
                // Rows are stored by index, so they can arrive in any order; slots never filled
                // stay null.
                deals[row] = deal;

                // Delivery happens only on the row with index nrows - 1; once the key is removed,
                // rows still arriving for that security are ignored.
                if (row == nrows - 1)
                {
                    // Deals are delivered from the highest index down to 0, skipping null slots;
                    // with nrows = 3 the order is deals[2], deals[1], deals[0].
                    if (DealsHandler != null)
                        for (int i = row; i >= 0; i--)
                            if ((deal = deals[i]) != null)
                                DealsHandler(deal);

                    // Removing the key ends this security's pending state; the last removal sets
                    // hDone and releases the subscriber thread.
                    dealsHistory.Remove(ks);
                    if (dealsHistory.Count == 0)
                        hDone.Set();
                }
            }
        }
    }
}
