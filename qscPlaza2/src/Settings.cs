/*
 * Connection options read by Plaza2 and Trader, with defaults for a private router and the "qs"
 * name prefix; Clone gives a shallow copy.
 */
using System;

namespace qsc.Plaza2
{
	public sealed class Settings : ICloneable
	{
		public bool UsePrivateRouter { get; set; }
		public string ExtRouterUrl { get; set; }
		public string AppNamePrefix { get; set; }

		public Settings()
		{
			UsePrivateRouter = true;
			ExtRouterUrl = "p2lrpcq://127.0.0.1:4001";
			AppNamePrefix = "qs";
		}

		public object Clone() { return MemberwiseClone(); }
	}
}
