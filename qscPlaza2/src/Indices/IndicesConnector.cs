/*
 * Offers only index deals and the index list. StockProvider, Trader and GetAccounts return null,
 * and each GetSecurities call builds a new IdxSecurities.
 */
using QScalp.Connector;

namespace qsc.Plaza2.Indices
{
	public sealed class IndicesConnector: IConnector
	{
		public string Name { get { return "Plaza2-Indices"; } }

		public IStockProvider StockProvider { get { return null; } }
		public IDealsProvider DealsProvider { get; private set; }

		public ITrader Trader { get { return null; } }

		public IndicesConnector()
		{
			DealsProvider = new IdxProvider();
		}

		public object GetAccounts()
		{
			return null;
		}

		public object GetSecurities()
		{
			return new IdxSecurities().GetSecurities();
		}
	}
}
