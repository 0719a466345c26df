/*
 * Sets the shared Plaza2.CKey from Name before the constructor creates the stock, deals and trader
 * objects. Account and security lists come from fresh Accounts and Securities channels on each
 * call, and settings are read and stored through the static Plaza2 class.
 */
using System;
using System.Windows;

using QScalp;
using QScalp.Connector;

namespace qsc.Plaza2
{
	public sealed class Plaza2Connector: IConnector, IConfigurable, IDisposable
	{
		public string Name { get { return "Plaza2"; } }

		public IStockProvider StockProvider { get; private set; }
		public IDealsProvider DealsProvider { get; private set; }

		public ITrader Trader { get; private set; }

		public Plaza2Connector()
		{
			Plaza2.CKey = Security.GetKey(Name);
			StockProvider = new StockProvider();
			DealsProvider = new DealsProvider();
			Trader = new Trader();
		}

		public object GetAccounts()
		{
			return new Accounts().GetAccounts();
		}

		public object GetSecurities()
		{
			return new Securities().GetSecurities();
		}

		public object Settings
		{
			get { return Plaza2.Settings; }
			set
			{
				var s = value as Settings;
				// Values that are not Settings, null included, are ignored.
				if (s != null)
					Plaza2.Settings = s;
			}
		}

		public FrameworkElement GetConfigElement()
		{
			var config = new ConfigControl();
			config.DataContext = Plaza2.Settings.Clone();
			return config;
		}

		public void ApplyConfig(FrameworkElement element)
		{
			var config = element as ConfigControl;
			if (config != null)
			{
				Settings = config.DataContext;
				config.Apply();
				Plaza2.Stop();
			}
		}

		public void Dispose()
		{
			Plaza2.Close();
		}
	}
}
