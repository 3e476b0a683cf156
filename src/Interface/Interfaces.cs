/*
 * Contracts between the runtime and the device plug-in: EventDelegate polls
 * IEnentListen.MonitorProcess and discards its bool result, while IProtocolAnalysis takes device
 * messages, AGV battery states and actions for the device driver; DataAccess creates both, and
 * IPLCControl sends one command record.
 */
using System.Collections.Generic;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.Model.AMS;

namespace Bridedex.obroMex.Interface
{
    public interface IProtocolAnalysis
    {
        void StringRequestInfo(string protocolMsg, string address, int port);
        void StringRequestInfo(string protocolMsg, string address, int port, string sessionID);
        void UpdateHandshakeFeedbackCode(string commandText);
        int workflowToDeviceDriver(TN_I_TASK_DTL_ACTION action);
        void HangChaAGVEvent(HangChaAGV _hangChaAGV);
        void HangChaAGVEvent(List<HangChaAGV> agvs);
    }

    public interface IEnentListen
    {
        bool EnentSubscribe(TN_I_TASK_DTL_ACTION currActionModel);
        bool MonitorProcess(TN_I_TASK_DTL_ACTION currActionModel);
        bool EventCallbacks(TN_I_TASK_DTL_ACTION currActionModel);
    }

    public interface IPLCControl
    {
        void SendMessage(EquipmentCommandEQ command);
    }
}
