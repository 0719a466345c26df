// Test helpers: a host that records what a connector reports, and the stand-ins' data files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QScalp;
using QScalp.Connector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Host : IDisposable
{
	public readonly IConnector Connector;
	public readonly BlockingCollection<string> Status = new(), Books = new(), Deals = new(), Replies = new();

	public Host(IConnector connector)
	{
		Connector = connector;
		Watch("stock", connector.StockProvider);
		Watch("deals", connector.DealsProvider);
		Watch("trader", connector.Trader);
		if (connector.StockProvider != null)
			connector.StockProvider.StockHandler += (qs, sp) =>
				Books.Add(string.Join(" ", qs.Select(q => q.Price + "x" + q.Volume + q.Type)) + " | " + sp.Ask + "/" + sp.Bid);
		if (connector.DealsProvider != null)
			connector.DealsProvider.DealsHandler += d =>
				Deals.Add(d.SecKey + " " + d.DateTime.ToString("HH:mm:ss") + " " + d.Price + "x" + d.Volume + " " + d.Type);
		if (connector.Trader != null)
			connector.Trader.TraderReplyHandler += r => Replies.Add(r switch
			{
				AcceptanceReply a => "accepted " + a.Tid + " " + a.Oid,
				RejectionReply j => "rejected " + j.Tid + " " + j.Text,
				OrderUpdateReply u => "update " + u.Oid + " " + u.Active + " " + u.Filled + " " + u.FilledIsChange,
				OwnTradeReply t => "trade " + t.Oid + " " + t.Price + " " + t.Quantity,
				_ => r.ToString(),
			});
	}

	void Watch(string name, IChannel channel)
	{
		if (channel == null)
			return;
		channel.Connected += text => Status.Add(name + " connected: " + text);
		channel.Disconnected += text => Status.Add(name + " disconnected: " + text);
		channel.Error += text => Status.Add(name + " error: " + text);
	}

	public static string Next(BlockingCollection<string> events)
	{
		Assert.True(events.TryTake(out var e, 10000), "nothing came");
		return e;
	}

	/// <summary>Waits for the expected event, passing over the others.</summary>
	public static void Expect(BlockingCollection<string> events, string expected)
	{
		while (Next(events) != expected) { }
	}

	/// <summary>The oid of the next reply, an acceptance of tid.</summary>
	public long Accepted(int tid)
	{
		var a = Next(Replies).Split(' ');
		Assert.Equal("accepted " + tid, a[0] + " " + a[1]);
		return long.Parse(a[2]);
	}

	/// <summary>A list as text, an item a line, or the error text.</summary>
	public static string[] Texts(object list)
	{
		return list switch
		{
			IEnumerable<SecurityInfo> ss => ss.Select(s => s.Group + " " + s.Name + " " + s.Ticker + " " + s.AuxCode + " " + s.Id + " " + s.Step).ToArray(),
			IEnumerable<AccountInfo> aa => aa.Select(a => a.Code + " " + a.Name).ToArray(),
			_ => new[] { (string)list },
		};
	}

	/// <summary>The listed security with that ticker, as the user picks it.</summary>
	public Security Security(string ticker)
	{
		return new Security(((List<SecurityInfo>)Connector.GetSecurities()).First(s => s.Ticker == ticker));
	}

	/// <summary>Writes a stand-in's data file and names it in its environment variable.</summary>
	public static void Data(string variable, params string[] lines)
	{
		var path = Path.GetTempFileName();
		File.WriteAllLines(path, lines);
		Environment.SetEnvironmentVariable(variable, path);
	}

	public void Dispose()
	{
		Connector.StockProvider?.Unsubscribe();
		Connector.DealsProvider?.Unsubscribe();
		Connector.Trader?.Deactivate();
		(Connector as IDisposable)?.Dispose();
	}
}
