/*
 * Fetches the list of trading accounts (portfolios) as a one-shot request through the TnChannel
 * base: GetData wires AddPortfolio, calls RequestData and waits until the handler signals that the
 * last row has arrived.
 */
using System;
using System.Collections.Generic;
using StClientLib;
using QScalp;
using QScalp.Connector;

namespace qsc.SmartCom
{
    sealed partial class Accounts : TnChannel<AccountInfo>
    {
        // ********************************************************************
        // * Вспомогательные функции
        // ********************************************************************
        protected override void RequestData()
        {
            // Nothing is returned here; the accounts come back as AddPortfolio events.
            server.GetPrortfolioList();
        }

        protected override void AddHandler()
        {
            server.AddPortfolio += AddPortfolio;
        }

        protected override void RmvHandler()
        {
            server.AddPortfolio -= AddPortfolio;
        }

        // ********************************************************************
        // * Обработчики событий
        // ********************************************************************

        void AddPortfolio(
            int row, int nrows,     // Event context
            String portfolioName,   // Код портфеля
            String portfolioExch,   // Рынок, где этот портфель торгуется (исп. для позиций)
            StPortfolioStatus portfolioStatus
            )
        {
            // The first row creates the list, sized from nrows; GetData resets list to null after
            // each request, so every request starts with an empty result.
            if (list == null)
                list = new List<AccountInfo>(nrows);
            list.Add(new AccountInfo(portfolioName, portfolioExch));
            // row is zero-based, so with nrows = 3 the row 2 ends the set and releases the wait in
            // GetData.
            if (row >= nrows - 1)
                done.Set();
        }
    }
}
