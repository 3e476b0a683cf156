/*
 * Polls one task action forever on a background thread, which does not keep the process alive. The
 * thread creates its own listener once and calls MonitorProcess every 500 ms, ignoring its result;
 * an exception is logged and polling goes on.
 */
using System;
using System.Threading;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.Factroy;
using Bridedex.obroMex.Model;

namespace Bridedex.obroMex.Event
{
    /// <summary>
    /// Polls one action code: a background thread hands CurrActionModel to the listener's
    /// MonitorProcess again and again.
    /// </summary>
    public class EventDelegate
    {
        public TN_I_TASK_DTL_ACTION CurrActionModel { get; set; }

        public void StartListening()
        {
            // CurrActionModel must be set first; the thread name shows the action code, e.g.
            // listen:12.
            var thread = new Thread(Listen) { IsBackground = true, Name = "listen:" + CurrActionModel.CN_N_ACTION_CODE };
            thread.Start();
        }

        private void Listen()
        {
            var listener = DataAccess.CreateEnentListen();
            while (true)
            {
                try
                {
                    listener.MonitorProcess(CurrActionModel);
                }
                catch (Exception ex)
                {
                    CMMLog.Error("MonitorProcess " + CurrActionModel.CN_N_ACTION_CODE + ": " + ex.Message, ex);
                }
                Thread.Sleep(500);
            }
        }
    }
}
