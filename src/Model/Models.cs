using System.Collections.Generic;
using MongoDB.Bson;

namespace Bridedex.obroMex.Model
{
    /// <summary>
    /// AMS task master record (collection TN_I_TASK_MST), written by the AMS.
    /// </summary>
    public class TN_I_TASK_MST
    {
        public ObjectId _id { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public string CN_S_BUSS_TYPE { get; set; }
        public string CN_S_START_BIT { get; set; }
        public string CN_S_END_BIT { get; set; }
        public string CN_S_SOURCE_NO { get; set; }
        public string CN_S_BATCH_NO { get; set; }
        public string CN_S_STATUS { get; set; }
        public string CN_S_ForkliftNo { get; set; }
        public int CN_N_PRIORITY { get; set; }
        public string Ext1 { get; set; }
        public string Ext2 { get; set; }
        public string Ext3 { get; set; }
        public List<TransportInfo> transportInfo { get; set; }
    }

    /// <summary>
    /// AMS task detail record (collection TN_I_TASK_DTL).
    /// </summary>
    public class TN_I_TASK_DTL
    {
    }

    /// <summary>
    /// One task action: a listener's action code, or an AMS action handed to the device driver.
    /// </summary>
    public class TN_I_TASK_DTL_ACTION
    {
        public int CN_N_ACTION_CODE { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public string CN_S_DEVICE_CODE { get; set; }
        public int CN_N_ORDER { get; set; }
        public string Ext1 { get; set; }
        public string Ext2 { get; set; }
        public string Ext3 { get; set; }
    }

    /// <summary>
    /// A command text for a controller on the device server, with its send state.
    /// </summary>
    public class EquipmentCommandEQ
    {
        public ObjectId _id { get; set; }
        public string EquipmentIP { get; set; }
        public string EquipmentPort { get; set; }
        public string CommandText { get; set; }
        public int SendCount { get; set; }
        public string Status { get; set; }
        public int isHandshake { get; set; }
        public string FeedbackCode { get; set; }
    }

    /// <summary>
    /// What a task carries, as the AMS hands it over.
    /// </summary>
    public class TransportInfo
    {
        public string itemCode { get; set; }
        public string itemPCode { get; set; }
        public string itemName { get; set; }
        public string itemWeight { get; set; }
        public string itemFeatures { get; set; }
        public string trayCode { get; set; }
    }

    /// <summary>
    /// A stock location: its bit code and the AGV dispatcher's location number for it.
    /// </summary>
    public class MongoTN_AB_STOCK_LOCATION
    {
        public ObjectId _id { get; set; }
        public string CN_S_LOCATION_CODE { get; set; }
        public int CN_N_AGV_LOCATION { get; set; }
    }
}

namespace Bridedex.obroMex.Model.AMS
{
    /// <summary>
    /// A forklift AGV's battery state (collection HangChaAGV).
    /// </summary>
    public class HangChaAGV
    {
        public ObjectId _id { get; set; }
        public string agvNo { get; set; }
        public string agvBattery { get; set; }
    }
}
