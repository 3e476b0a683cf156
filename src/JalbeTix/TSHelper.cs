using System;
using Bridedex.obroMex.AGVWebService;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.DeviceDriver;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Calls to the AGV dispatcher's web service (hardware object "1") about an order or a vehicle.
    /// An order is named as AddNewOrder names it: task number + "_1".
    /// </summary>
    public static class TSHelper
    {
        /// <summary>
        /// Sets parameter paramNo of the order to value so the vehicle goes on; true when the
        /// dispatcher accepted it.
        /// </summary>
        public static bool GoToAGV(string taskNo, int paramNo, int value)
        {
            return Call("GoToAGV", taskNo + "_1", paramNo, value) == 0;
        }

        public static void ChangeParam(string taskNo, int paramNo, int[] values)
        {
            Call("ChangeParam", taskNo + "_1", paramNo, values);
        }

        public static void SendChargeTask(string agvNo, bool charge, bool force)
        {
            Call("SendChargeTask", agvNo, charge, force);
        }

        /// <summary>
        /// Tells the dispatcher that the door is open, so vehicles may pass.
        /// </summary>
        public static void Traffic(string doorNo)
        {
            Call("Traffic", doorNo);
        }

        private static int Call(string method, params object[] args)
        {
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
            if (hao == null)
            {
                CMMLog.Info("TSHelper." + method + ": hardware object 1 not set");
                return -1;
            }
            try
            {
                string result = "";
                int code = AGVHelper.Instance.AGVXmlResult((string)hao._WebServiceInstance.Invoke(method, args), ref result);
                CMMLog.Info("TSHelper." + method + "(" + string.Join(",", args) + ") errcode=" + code + " " + result);
                return code;
            }
            catch (Exception ex)
            {
                CMMLog.Error("TSHelper." + method + ": " + ex.Message, ex);
                return -1;
            }
        }
    }
}
