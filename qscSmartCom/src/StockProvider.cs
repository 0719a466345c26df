/*
 * Streams the order book of one security to StockHandler. Subscribe stores the security and
 * attaches the channel, and each connect cancels and then requests bid/ask updates for it again.
 * UpdateBidAsk builds one quote array per update set, with asks in the first half and bids in the
 * second, and hands it over together with the best spread when the set's last row arrives.
 */
using System;
using StClientLib;
using QScalp;
using QScalp.Connector;

namespace qsc.SmartCom
{
    sealed partial class StockProvider : SCChannel, IStockProvider
    {
        // ********************************************************************
        // * Интерфейсная часть
        // ********************************************************************

        public event StockHandler StockHandler;

        /// <summary>
        /// Security.Empty until the first Subscribe; its Entry decides whether a later Subscribe
        /// changes anything.
        /// </summary>
        Security s = Security.Empty;  // Current security key

        public void Subscribe(Security s)
        {
            // A different security first cancels the old subscription while this.s still names it.
            if (this.s.Entry != s.Entry) // != to Empty or to another s
            {
                Unsubscribe();
                this.s = s;
            }
            if (!isActive)
            {
                isActive = true;
                SmartCom.Attach(this);
            }
        }

        public void Unsubscribe()
        {
            Release(CancelListen);
        }

        // ********************************************************************
        // * Вспомогательные функции
        // ********************************************************************

        public override void OnNewServer(StServerClass server)
        {
            // A channel attached again gets the same server again; its handler is wired once.
            if (this.server != server)
            {
                base.OnNewServer(server);
                server.UpdateBidAsk += UpdateBidAsk;
            }
        }

        public override void OnConnected()
        {
            // The old bid/ask subscription is cancelled before requesting it again; a failure is
            // only reported.
            CancelListen();

            base.OnConnected();

            try
            {
                server.ListenBidAsks(s.Ticker);
            }
            catch (System.Exception ex)
            {
                OnError(ListenErrorPrefix + s.Ticker + ": " + ex.Message);
            }
        }

        void CancelListen()
        {
            try
            {
                server.CancelBidAsks(s.Ticker);
            }
            catch (System.Exception ex)
            {
                OnError(CancelErrorPrefix + s.Ticker + ": " + ex.Message);
            }
        }

        // ********************************************************************
        // * Обработчики событий
        // ********************************************************************

        Quote[] quotes = new Quote[0];
        Spread spread;
        void UpdateBidAsk(String symbol, int row, int nrows,
                           double bid, double bidsize,
                           double ask, double asksize)
        {
            // Prices are converted to tick counts with the security's GetTicks.
            int ask_ticks = s.GetTicks(ask);
            int bid_ticks = s.GetTicks(bid);
            // An ask of zero ticks is replaced by int.MaxValue.
            if (ask_ticks == 0)
                ask_ticks = int.MaxValue;
            // Row 0 starts a new set: it allocates 2 * nrows slots and takes the spread from the
            // best ask and bid. With nrows = 3 the best ask goes to index 2 and the best bid to
            // index 3.
            if (row == 0)
            {
                if (nrows > 0)
                {
                    quotes = new Quote[nrows * 2];
                    spread = new Spread(ask_ticks, bid_ticks);
                    quotes[nrows - 1] = new Quote(ask_ticks, (int)asksize, QuoteType.BestAsk);
                    quotes[nrows]     = new Quote(bid_ticks, (int)bidsize, QuoteType.BestBid);
                }
                else
                    OnError("Пустой набор данных");
            }
            else if (quotes.Length == nrows * 2)
            {
                // Rows fill only while the array length matches this set's 2 * nrows, and they
                // spread outward from the middle: asks downward from nrows - 2, bids upward from
                // nrows + 1. With nrows = 3 and row 2, the ask goes to index 0 and the bid to
                // index 5, so the array runs from the outermost ask to the outermost bid.
                quotes[nrows - row - 1] = new Quote(ask_ticks, (int)asksize, QuoteType.Ask);
                quotes[nrows + row]   = new Quote(bid_ticks, (int)bidsize, QuoteType.Bid);
            }
            else
                OnError("Ошибка размерности набора данных");
            // Delivered once per set, at its last row; the handler gets the array itself, and the
            // next row 0 replaces it with a new one.
            if (row == nrows - 1 && StockHandler != null)
                StockHandler(quotes, spread);
        }
    }
}
