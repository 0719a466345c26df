using System;
using System.Collections.Generic;
using StClientLib;
using QScalp;
using QScalp.Connector;

namespace qsc.SmartCom
{
    sealed partial class Securities : TnChannel<SecurityInfo>
    {
        // ********************************************************************
        // * Вспомогательные функции
        // ********************************************************************

        DateTime dateFilter;
        protected override void RequestData()
        {
            // Futures that expired more than two days ago are left out of the list.
            dateFilter = DateTime.UtcNow.AddDays(-2);
            server.GetSymbols();
        }

        protected override void AddHandler()
        {
            server.AddSymbol += AddSymbol;
        }

        protected override void RmvHandler()
        {
            server.AddSymbol -= AddSymbol;
        }

        // ********************************************************************
        // * Обработчики событий
        // ********************************************************************

        readonly Dictionary<string, string> typeFilter = new Dictionary<string, string> { 
            { "FUT",   "Фьючерсы" },
            { "EQBR",  "А1-Акции" },
            { "EQBS",  "А2-Акции" },
            { "EQNL",  "Б-Акции" },
            { "EQNE",  "Внесписочные акции" },
            { "ST",    "ST-Акции" },
            { "IDX",   "Индексы" },
            { "IDXIQ", "Индексы IQ" },
        };

        void AddSymbol(
            int row, int nrows,   // Event context
            string symbol,        // Код финансового инструмента
            string short_name,    // Короткое описание
            string long_name,     // Длинное описание
            string type,          // Тип финансового инструмента
            int decimals,         //, Колич.знаков после запятой в цене: 0,2,4...
            int lot_size,         // Колич.штук в лоте
            double punkt,         // Шаг цены в пунктах
            double step,          // Шаг цены в валюте
            string sec_ext_id,    // Код ценной бумаги в системе (board)
            string sec_exch_name, // Рынок, где этот инструмент обращается
            DateTime expiry_date, // Дата исполнения контракта в UTC
            double days_before_expiry, // Дней до исполнения
            double strike         // Страйк
        )
        {
            if (list == null)
                list = new List<SecurityInfo>(nrows);
            // Option rows, those with a nonzero strike, are skipped; days_before_expiry of -1
            // marks an instrument without expiry.
            if ((days_before_expiry == -1 || expiry_date >= dateFilter) && strike == 0)
            {
                // Outside RTS_FUT the step is rebuilt from decimals, so decimals 2 gives 0.01.
                if (sec_exch_name != "RTS_FUT")
                    step = 1 / Math.Pow(10, decimals);
                string addText;
                // Only instrument types in typeFilter are listed, under their display group name.
                if (typeFilter.TryGetValue(type, out addText))
                    list.Add(new SecurityInfo(addText, short_name, symbol, null, 0, step));
            }
            if (row >= nrows - 1)
                done.Set();
        }
    }
}
