/*
 * Common state of every channel on the shared connection: the server object it is handed, an
 * active flag for subscribing channels, and Connected, Disconnected and Error events. OnConnected
 * and OnDisconnected raise their events only when the connected flag changes, so repeated calls
 * are swallowed, and Release cancels and detaches a channel only while it is active.
 */
using StClientLib;
using QScalp;

namespace qsc.SmartCom
{
    abstract class SCChannel
    {
        protected const string ListenErrorPrefix = "Ошибка подписки на ";
        protected const string CancelErrorPrefix = "Ошибка отмены подписки на ";
        public event QScalp.Connector.StatusUpdateHandler Connected, Disconnected, Error;
        bool isConnected = false;
        /// <summary>
        /// Set by the subclasses' Subscribe or Activate and cleared by Release.
        /// </summary>
        protected bool isActive = false;
        /// <summary>
        /// Set by OnNewServer and cleared by DropServer when the worker ends.
        /// </summary>
        protected StServerClass server;

        public virtual void OnNewServer(StServerClass server)
        {
            this.server = server;
        }

        public virtual void OnConnected()
        {
            // Connected is raised only on a change from disconnected, yet the flag is set either
            // way.
            if (!isConnected && Connected != null)
                Connected("Соединение установлено");
            isConnected = true;
        }

        public void OnDisconnected(string text)
        {
            // Disconnected is raised only when the channel was marked connected.
            if (isConnected && Disconnected != null)
                Disconnected(text);
            isConnected = false;
        }

        public void OnError(string text)
        {
            if (Error != null)
                Error(text);
        }

        public void DropServer() { server = null; }

        /// <summary>
        /// Ends an active channel's part in the connection: its subscription is cancelled and it
        /// leaves the channel list, so a later activation attaches it again.
        /// </summary>
        protected void Release(System.Action cancelListen)
        {
            if (isActive)
            {
                cancelListen();
                SmartCom.Detach(this);
                isActive = false;
            }
        }
    }
}
