/*
 * Connector holding a stock and a deals provider made once at construction; trader and accounts
 * are null, and each GetSecurities call runs a new fetch returning a list or error text.
 */
using QScalp.Connector;

namespace qsc.Plaza2.Micex
{
	public sealed class MicexConnector : IConnector
	{
		public string Name { get { return "Plaza2-Micex"; } }

		public IStockProvider StockProvider { get; private set; }
		public IDealsProvider DealsProvider { get; private set; }
		public ITrader Trader { get { return null; } }


		public MicexConnector()
		{
			StockProvider = new MxStock();
			DealsProvider = new MxDeals();
		}


		public object GetAccounts()
		{
			return null;
		}

		public object GetSecurities()
		{
			var secs = new MxSecurities();
			return secs.GetSecurities();
		}
	}
}
