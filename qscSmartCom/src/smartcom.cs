/*
 * Owns the single server connection that every channel shares. Attach queues a channel and starts
 * or wakes a background worker. The worker creates the server object, moves queued channels into
 * the channel list, hands them the server, and retries the connect once per second while
 * disconnected. Connect and disconnect events fan out to all attached channels, and Stop ends the
 * worker, which disconnects, drops the server from the channels and can stop the service and kill
 * its processes.
 */
using QScalp;
using QScalp.Connector;
using StClientLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace qsc.SmartCom
{
    internal static partial class SmartCom
    {
        const string SvcName = "SmartCom2";
        const int WorkerSleep = 1000; // 1 s
        const int SvcStopSleep = 10; // 10 ms * SvcStopTries = 2 s
        const int SvcStopTries = 200;
        const int DisconnectSleep = 10; // 10 ms * DisconnectTries = 200 ms
        const int DisconnectTries = 20;
        const int WaitForThread = 2500; // 2.5 s
        /// <summary>
        /// Controller for the Windows service named by SvcName, used only by KillService.
        /// </summary>
        static ServiceController svc = new ServiceController(SvcName);
        static Settings settings = new Settings();
        static StServerClass server;
        /// <summary>
        /// Channels waiting for the worker; Attach and the worker both lock it.
        /// </summary>
        static Queue<SCChannel> chQueue = new Queue<SCChannel>();
        /// <summary>
        /// Attached channels; its lock also guards isConnected updates and the event fan-out.
        /// </summary>
        static List<SCChannel> channels = new List<SCChannel>();
        static Thread wThread;
        /// <summary>
        /// Attach and Stop set it to wake the worker before its one-second wait ends.
        /// </summary>
        static EventWaitHandle wtForce = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// DealsProvider combines it with the symbol to build security keys.
        /// </summary>
        public static int CKey { get; set; } // Connection key number
        public static Settings Settings
        {
            set
            {
                settings = value;
                // New settings take effect by restarting the worker, but only when some channel is
                // attached or waiting.
                Stop();
                if (channels.Count > 0 || chQueue.Count > 0)
                    StartWorker();
            }
            get
            {
                return settings;
            }
        }
        // ********************************************************************
        // * Генерация событий
        // ********************************************************************
        static bool tryingConnect = false;
        /// <summary>
        /// tryingConnect blocks further connect calls while one is pending; isConnected records
        /// whether Server_Connected has run since the last disconnect.
        /// </summary>
        static bool isConnected = false;
        static void Server_Connected()
        {
            lock (channels)
            {
                // Every attached channel hears the connect before isConnected becomes true;
                // channels the worker adds later get OnConnected directly.
                foreach (var ch in channels)
                    ch.OnConnected();
                isConnected = true;
            }
            tryingConnect = false;
        }
        static void Server_Disconnected(string reason)
        {
            if (reason != null)
            {
                // The reason is trimmed of spaces, dots and newlines and prefixed with ": "; an
                // empty result becomes null, so the message ends without a colon. "Timeout.\n"
                // becomes ": Timeout".
                reason = reason.Trim(' ', '.', '\n');
                reason = reason.Length > 0 ? ": " + reason : null;
            }
            lock (channels)
            {
                // Losing an established connection is a disconnect; otherwise the connect attempt
                // failed and every channel gets an error instead.
                if (isConnected)
                {
                    reason = "SmartCOM отключен от сервера" + reason;
                    foreach (var ch in channels)
                        ch.OnDisconnected(reason);
                    isConnected = false;
                }
                else
                {
                    reason = "Ошибка подключения SmartCOM к серверу" + reason;
                    foreach (var ch in channels)
                        ch.OnError(reason);
                }
            }
            tryingConnect = false;
        }
        static void PutError(string text)
        {
            lock (channels)
                foreach (var ch in channels)
                    ch.OnError(text);
        }
        // ********************************************************************
        // * Управление потоком и сервисом
        // ********************************************************************

        public static void Attach(SCChannel c)
        {
            lock (chQueue)
                chQueue.Enqueue(c);
            // The first attach starts the worker; later ones wake it, so the queued channel is
            // picked up at once.
            if (wThread == null)
                StartWorker();
            else
                wtForce.Set();
        }

        public static void Detach(SCChannel c)
        {
            lock (channels)
                channels.Remove(c);
            // The channel's own connected flag keeps Disconnected from firing when it was not
            // connected.
            c.OnDisconnected("Соединение разорвано");
        }

        static void StartWorker()
        {
            tryingConnect = false;
            wThread = new Thread(Worker);
            wThread.Name = "SmartCOM Worker";
            wThread.IsBackground = true;
            wThread.Start();
        }

        static void Worker()
        {
            try
            {
                // Each worker run creates its own server object and subscribes to its connect
                // events.
                server = new StServerClass();
                server.Connected += Server_Connected;
                server.Disconnected += Server_Disconnected;
                // Channels that stay attached through a restart take the new server too.
                lock (channels)
                    foreach (var ch in channels)
                        ch.OnNewServer(server);
                // Stop clears wThread, or a newer worker replaces it; either ends this loop.
                while (wThread == Thread.CurrentThread)
                {
                    try
                    {
                        // Channels are added under both locks; a channel attached while already
                        // connected gets OnConnected at once.
                        lock (chQueue)
                            while (chQueue.Count > 0)
                            {
                                var ch = chQueue.Dequeue();
                                ch.OnNewServer(server);
                                lock (channels)
                                {
                                    channels.Add(ch);
                                    if (isConnected)
                                        ch.OnConnected();
                                }
                            }
                        // Server_Connected and Server_Disconnected clear tryingConnect, so a failed
                        // connect is tried again on the next pass.
                        if (!isConnected && !tryingConnect)
                        {
                            tryingConnect = true;
                            server.connect(settings.Server, settings.Port, settings.Login, settings.Password);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception also clears tryingConnect, so the next pass tries again.
                        tryingConnect = false;
                        PutError(ex.Message);
                    }
                    // Waits up to one second between passes unless Attach or Stop wakes it.
                    wtForce.WaitOne(WorkerSleep);
                }
                if (server.IsConnected())
                {
                    server.disconnect();
                    // Waits up to 20 × 10 ms = 200 ms for the disconnect to complete.
                    for (int i = 0; i < DisconnectTries && server.IsConnected(); i++)
                        Thread.Sleep(DisconnectSleep);
                }
            }
            catch (Exception ex)
            {
                PutError(ex.Message);
            }
            // Channels stay in the list but lose the server, so Trader calls that check server
            // report no connection.
            lock (channels)
                foreach (var ch in channels)
                    ch.DropServer();
            server = null;
            if (settings.KillService)
                try
                {
                    KillService();
                }
                catch (Exception ex)
                {
                    PutError(ex.Message);
                }
        }

        static void KillService()
        {
            string pref = null;
            try
            {
                // Stops the service and polls its status up to 200 times, 10 ms apart; a stop
                // error is kept as a prefix for the process message.
                if (svc.CanStop)
                {
                    svc.Stop();
                    for (int i = 0; i < SvcStopTries; i++)
                    {
                        svc.Refresh();
                        if (svc.Status == ServiceControllerStatus.Stopped)
                            break;
                        Thread.CurrentThread.Join(SvcStopSleep);
                    }
                }
            }
            catch (Exception ex) { pref = "Ошибка остановки сервиса SmartCom2:\n" + ex.Message + "\n\n"; }
            // Every process left with the service name is killed; a failure shows a warning box,
            // and the prefix appears only in the first such box.
            foreach (var p in Process.GetProcessesByName(SvcName))
                try
                {
                    if (!p.HasExited)
                        p.Kill();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        pref + "Ошибка снятия процесса SmartCom2:\n" + ex.Message,
                        "QScalp",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning,
                        System.Windows.MessageBoxResult.OK,
                        System.Windows.MessageBoxOptions.ServiceNotification);
                    pref = string.Empty;
                }
        }

        public static void Stop()
        {
            var t = wThread;
            if (t == null)
                return;
            try
            {
                // Clearing wThread ends the worker's loop and wtForce wakes it; if it has not
                // finished within 2.5 s, it is aborted.
                wThread = null;
                wtForce.Set();
                if (!t.Join(WaitForThread))
                    t.Abort();
            }
            catch { /* Возможно, поток неактивен */ }
        }
    }
}
