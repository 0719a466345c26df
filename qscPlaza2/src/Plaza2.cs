/*
 * Holds the state shared by all channels. The static constructor opens CGate once and records a
 * failure in Error instead of throwing. InitRouter and Release count channels in one list under
 * its lock. The first channel either kills any old copy and starts a private router process or
 * uses the external URL, and later channels reuse the same connection string. The router is killed
 * when the last channel is released. Stop stops every registered channel, and Close shuts down
 * CGate and the router.
 */
using System;
using System.Collections.Generic;
using cgate = ru.micexrts.cgate;

namespace qsc.Plaza2
{
	internal static class Plaza2
	{
		const string RouterExeFile = "P2MQRouter";
		const string RouterIniFile = "CGate.router.ini";
		const string ClientIniFile = "CGate.client.ini";
		const string SchemeFile = "CGate.scheme.ini";
		const string Key = @"YOUR_CGATE_KEY";
		/// <summary>
		/// Milliseconds to sleep after starting the private router, before its connection string is
		/// returned.
		/// </summary>
		const int WaitForRouter = 500;

		/// <summary>
		/// Serves as both the lock and the count of channels using the router.
		/// </summary>
		static readonly List<P2Channel> channels = new();
		static System.Diagnostics.Process router;
		/// <summary>
		/// Set when the first channel registers; later channels get the same value even if Settings
		/// changed in between.
		/// </summary>
		static string cSettings = null;

		static readonly string Location;
		static readonly string RouterExeFilePath;
		public static readonly string RouterIniFilePath;
		public static readonly string SchemeFilePath;

		/// <summary>
		/// Null only when CGate opened; P2Channel.Start and Close both check it.
		/// </summary>
		public static readonly string Error;

		public static int CKey { set; get; }
		public static Settings Settings { set; get; }

		static Plaza2()
		{
			try
			{
				Location = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				RouterExeFilePath = System.IO.Path.Combine(Location, RouterExeFile + ".exe");
				RouterIniFilePath = System.IO.Path.Combine(Location, RouterIniFile);
				SchemeFilePath = System.IO.Path.Combine(Location, SchemeFile);
				// The client ini path and the key are passed to CGate.Open in one string.
				CGateOpen("ini=" + System.IO.Path.Combine(Location, ClientIniFile) + ";key=" + Key);
			}
			catch (Exception e)
			{
				// Paths set before the failing step keep their values; the exception itself is
				// kept only as text.
				Error = "Ошибка инициализации CGate: " + e.Message;
			}
			// Outside the try, so Settings exists even when CGate failed to open.
			Settings = new Settings();
		}

		private static void CGateOpen(string s) { cgate.CGate.Open(s); }
		private static void CGateClose() { cgate.CGate.Close(); }

		/// <summary>Поиск и запуск роутера</summary>
		/// <param name="channel">Канал, для которого требуется роутер</param>
		/// <param name="appName">Имя приложения роутера</param>
		/// <returns>Строка соединения</returns>
		public static string InitRouter(P2Channel channel, string appName)
		{
			lock (channels)
			{
				// Only the first registering channel chooses or starts the router; the else branch
				// only joins the list.
				if (channels.Count == 0)
				{
					if (Settings.UsePrivateRouter)
					{
						// Поиск текущего роутера, если есть — закрыть!
						foreach (var p in System.Diagnostics.Process.GetProcessesByName(RouterExeFile))
						{
							// Only copies started from this folder's router file are killed; a
							// process that can't be read is skipped.
							try { if (p.MainModule.FileName == RouterExeFilePath && !p.HasExited) p.Kill(); }
							catch { /* лучше ничего не делать */ }
						}

						// Считать настройки
						var cgFile = new QScalp.IniFile();
						cgFile.Load(RouterIniFilePath);
						var lp = cgFile[RouterExeFile, "port"];
						var ln = cgFile["AS:NS", "USERNAME"];
						var lr = cgFile["ROUTEINFO", "default"];
						// The router ini must give a non-empty port and user name and at least one
						// default route entry; otherwise no router is started.
						if (lp == null || lp.Count == 0 || lp[0].Length == 0 ||
							ln == null || ln.Count == 0 || ln[0].Length == 0 ||
							lr == null || lr.Count == 0)
							throw new Exception("Роутер не настроен");
						cSettings = "p2lrpcq://127.0.0.1:" + lp[0];

						// Запуск роутера
						router = new System.Diagnostics.Process();
						router.StartInfo.FileName = RouterExeFilePath;
						// Both paths are quoted, so folders with spaces reach the router whole.
						router.StartInfo.Arguments = "\"/INI:" + RouterIniFilePath + "\" \"/DIR:" + Location + "\"";
						router.StartInfo.UseShellExecute = false;
						router.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
						router.StartInfo.CreateNoWindow = true;
						router.Start();

						// A fixed delay, with no check that the router is ready to accept
						// connections.
						System.Threading.Thread.Sleep(WaitForRouter);
					}
					else
					{
						// Внешний роутер
						if (Settings.ExtRouterUrl.Length == 0)
							throw new Exception("Подключение не настроено");

						cSettings = Settings.ExtRouterUrl;
					}

					channels.Add(channel);
					// The channel's thread name is appended after the prefix; with prefix "qs" and
					// name "Trader" this gives ";app_name=qsTrader".
					return cSettings + ";app_name=" + Settings.AppNamePrefix + appName;
				}
				else
				{
					channels.Add(channel);
					return cSettings + ";app_name=" + Settings.AppNamePrefix + appName;
				}
			}
		}

		/// <summary>Закрытие роутера (если требуется)</summary>
		/// <param name="channel">Освобождаемый канал</param>
		public static void Release(P2Channel channel)
		{
			lock (channels)
			{
				// Закрытие роутера, если надо
				if (channels.Remove(channel) && channels.Count == 0 && router != null)
				{
					try
					{
						if (!router.HasExited) router.Kill();
					}
					finally
					{
						// In finally, so the reference is cleared even when Kill throws.
						router.Dispose();
						router = null;
					}
				}
			}
		}

		public static void Stop()
		{
			P2Channel[] lc;
			// Copied under the lock and stopped outside it: each Stop joins a thread that calls
			// Release, which takes the same lock and would block if it were held here.
			lock (channels) lc = channels.ToArray();
			foreach (var ch in lc) ch.Stop();
		}

		public static void Close()
		{
			// CGate is closed only if the static constructor opened it.
			if (Error == null)
			{
				try { CGateClose(); }
				catch { /* лучше ничего не делать */ }
			}
			if (router != null)
			{
				try
				{
					if (!router.HasExited) router.Kill();
					router.Dispose();
					router = null;
				}
				catch { /* лучше ничего не делать */ }
			}
		}
	}
}
