// Stand-in of the terminal's plug-in API, bare namespace: securities and their keys, accounts,
// the ini file reader and writer, and the program's name. The terminal itself can't be had; these
// types are written from the plug-ins' calls, with only what they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QScalp
{
	/// <summary>A security as the terminal hands it to a connector.</summary>
	public sealed class Security
	{
		static readonly Dictionary<string, int> keys = new();

		public static readonly Security Empty = new(string.Empty, null, 0, 1, null);

		public string Ticker { get; }
		public string AuxCode { get; }
		public int Id { get; }
		public double Step { get; }
		/// <summary>Tells one listed security from another; Empty's is null.</summary>
		public string Entry { get; }

		Security(string ticker, string auxCode, int id, double step, string entry)
		{
			Ticker = ticker;
			AuxCode = auxCode;
			Id = id;
			Step = step;
			Entry = entry;
		}

		/// <summary>The security the user picked from a connector's list.</summary>
		public Security(SecurityInfo info)
			: this(info.Ticker, info.AuxCode, info.Id, info.Step, info.Ticker + "|" + info.AuxCode + "|" + info.Id) { }

		public int GetTicks(double price) { return (int)Math.Round(price / Step); }
		public double GetPrice(int ticks) { return ticks * Step; }

		// Keys come from a registry: equal arguments give the same key, different ones another.
		public static int GetKey(string connectorName) { return Key("c\0" + connectorName); }
		public static int GetKey(int ckey, string ticker) { return Key(ckey + "\0t\0" + ticker); }
		public static int GetKey(int ckey, int id) { return Key(ckey + "\0i\0" + id); }
		public static int GetKey(int ckey, string ticker, string auxCode) { return Key(ckey + "\0a\0" + ticker + "\0" + auxCode); }

		static int Key(string name)
		{
			lock (keys)
			{
				if (!keys.TryGetValue(name, out int key))
					keys.Add(name, key = keys.Count + 1);
				return key;
			}
		}
	}

	/// <summary>One item of a connector's security list.</summary>
	public sealed class SecurityInfo
	{
		public string Group { get; }
		public string Name { get; }
		public string Ticker { get; }
		public string AuxCode { get; }
		public int Id { get; }
		public double Step { get; }

		public SecurityInfo(string group, string name, string ticker, string auxCode, int id, double step)
		{
			Group = group;
			Name = name;
			Ticker = ticker;
			AuxCode = auxCode;
			Id = id;
			Step = step;
		}
	}

	/// <summary>One item of a connector's account list.</summary>
	public sealed class AccountInfo
	{
		public string Code { get; }
		public string Name { get; }

		public AccountInfo(string code, string name)
		{
			Code = code;
			Name = name;
		}
	}

	/// <summary>
	/// An ini file: [section] lines, key=value lines, a key may repeat; ';' and '#' start comments.
	/// Sections and keys keep their order through a load and a save.
	/// </summary>
	public sealed class IniFile
	{
		readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> sections = new();

		static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

		List<KeyValuePair<string, string>> Section(string name, bool create)
		{
			foreach (var s in sections)
				if (Same(s.Key, name))
					return s.Value;
			if (!create)
				return null;
			var keys = new List<KeyValuePair<string, string>>();
			sections.Add(new(name, keys));
			return keys;
		}

		public void Load(string path)
		{
			var lines = File.ReadAllLines(path);
			sections.Clear();
			List<KeyValuePair<string, string>> section = null;
			foreach (var l in lines)
			{
				var line = l.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = Section(line.Substring(1, line.Length - 2).Trim(), true);
				else if (section != null && eq > 0 && line[0] != ';' && line[0] != '#')
					section.Add(new(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
			}
		}

		public void Save(string path)
		{
			var text = new StringBuilder();
			foreach (var s in sections)
			{
				text.Append('[').Append(s.Key).AppendLine("]");
				foreach (var kv in s.Value)
					text.Append(kv.Key).Append('=').AppendLine(kv.Value);
				text.AppendLine();
			}
			File.WriteAllText(path, text.ToString());
		}

		/// <summary>Every value of the key, null when it is absent; setting null removes the key.</summary>
		public IList<string> this[string section, string key]
		{
			get
			{
				var values = Section(section, false)?.Where(kv => Same(kv.Key, key)).Select(kv => kv.Value).ToList();
				return values == null || values.Count == 0 ? null : values;
			}
			set
			{
				var s = Section(section, value != null);
				if (s == null)
					return;
				int at = s.FindIndex(kv => Same(kv.Key, key));
				s.RemoveAll(kv => Same(kv.Key, key));
				if (value != null)
					s.InsertRange(at < 0 ? s.Count : at, value.Select(v => new KeyValuePair<string, string>(key, v)));
			}
		}
	}

	/// <summary>The program's settings that the plug-ins read.</summary>
	public static class cfg
	{
		/// <summary>The program's name, as its orders carry it in their comment.</summary>
		public const string FullProgName = "TradeTerminal";
	}
}
