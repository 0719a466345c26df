/*
 * Base for one-shot list requests over the shared connection. GetData attaches the channel and
 * waits on the done event for Connected or Error. It then wires the subclass handler, calls
 * RequestData and waits for the subclass to set done, after which it unhooks the handler, detaches
 * and returns either the list or an error string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using StClientLib;
using QScalp;

namespace qsc.SmartCom
{
    abstract class TnChannel<T> : SCChannel
    {
        const int WaitForOpen = 5000; // 5 s
        const int WaitForDone = 20000; // 20 s
        protected List<T> list = null;

        protected string error = null;
        protected EventWaitHandle done;
        public TnChannel()
        {
            done = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Connect and error both set the done event, so either one wakes GetData; an error
            // also stores its text for GetData to check.
            this.Connected += (text) => { done.Set(); };
            this.Error += (text) => { error = text; done.Set(); };
        }

        public object GetData()
        {
            // A signal or error that came after an earlier call's timeout is dropped.
            error = null;
            done.Reset();
            SmartCom.Attach(this); // Start connect process

            // The connect or an error must arrive within 5 s; an error here skips the request
            // entirely.
            if (!done.WaitOne(WaitForOpen))
                error = "Истекло время ожидания подключения"; // Server.Connect process running, 5 sec !
            else if (error == null)
            {
                // Connected :)
                AddHandler();

                try
                {
                    RequestData();
                    if (!done.WaitOne(WaitForDone))
                        error = "Истекло время ожидания данных"; // RequestData, 20 sec
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                }

                // The handler is removed whether the request succeeded, timed out or threw.
                RmvHandler();
            }
            SmartCom.Detach(this);

            // The caller gets the list (null if no row ever arrived) or the error text, and both
            // are cleared for the next call.
            object s = error == null ? (object)list : error;
            list = null;
            error = null;
            return s;
        }

        // Abstract methods
        protected abstract void AddHandler();
        protected abstract void RmvHandler();
        protected abstract void RequestData();
    }
}
