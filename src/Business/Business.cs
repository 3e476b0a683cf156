/*
 * Reads and writes the plant's MongoDB records through MongoDBSingleton: task records by task
 * number, device command records by _id, steps of the task track log, and stock locations.
 * StockInstance keeps all locations in memory, so Initialize must run before its lookups; until
 * then every bit code maps to 0. TrackLog and ExistsTrackLogs share the key taskNo, order and
 * actionCode, so a caller can check whether a step was already logged before logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Bridedex.obroMex.Business
{
    /// <summary>
    /// Task records (TN_I_TASK_MST) by task number.
    /// </summary>
    public class ICallTaskProcessing
    {
        public TN_I_TASK_MST FindTask(string taskNo)
        {
            // Null when no record has this number; with several, the first stored one is returned.
            return MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST");
        }

        /// <summary>
        /// Marks the task cancelled; order and reason go into the status remark.
        /// </summary>
        public void CancelTask(string taskNo, string order, string reason)
        {
            // Only the first matching record changes (UpdateFlags.None); the remark joins order
            // and reason with a colon, e.g. order "3" and reason "jam" give "3:jam".
            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), Update.Set("CN_S_STATUS", "取消").Set("CN_S_CANCEL_REMARK", order + ":" + reason), "TN_I_TASK_MST");
        }

        public void DeleteTask(string taskNo)
        {
            // RemoveFlags.None removes every record with this task number, not just the first.
            MongoDBSingleton.Instance.Remove<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST", RemoveFlags.None);
        }
    }

    /// <summary>
    /// Device command records (EquipmentCommandEQ).
    /// </summary>
    public class EquipmentCommandEQBLL
    {
        public void UpdateCommandEQStatus(ObjectId id, string status, int sendCount)
        {
            // No collection is named, so the type's name, EquipmentCommandEQ, is used; sendCount
            // replaces the stored count rather than adding to it.
            MongoDBSingleton.Instance.Update<EquipmentCommandEQ>(Query.EQ("_id", id), Update.Set("Status", status).Set("SendCount", sendCount));
        }
    }

    /// <summary>
    /// The track log of task steps (collection TaskTrackLog).
    /// </summary>
    public static class WorkFlowAction
    {
        public class TaskTrackLog
        {
            public ObjectId _id { get; set; }
            public string taskNo { get; set; }
            public int order { get; set; }
            public int actionCode { get; set; }
            public string[] texts { get; set; }
            public int[] values { get; set; }
            public DateTime time { get; set; }
        }

        public static void TrackLog(string taskNo, int order, int actionCode, string s1, string s2, string s3, string s4, int n1, int n2, int n3)
        {
            // Stored in collection TaskTrackLog, the nested class's name; s1 to s4 fill texts and
            // n1 to n3 fill values in that order, and the empty _id gets a new ObjectId on insert.
            MongoDBSingleton.Instance.Insert(new TaskTrackLog
            {
                taskNo = taskNo,
                order = order,
                actionCode = actionCode,
                texts = new[] { s1, s2, s3, s4 },
                values = new[] { n1, n2, n3 },
                time = DateTime.Now
            });
        }

        public static bool ExistsTrackLogs(string taskNo, int order, int actionCode)
        {
            // True for one or more matching entries; all three fields must match.
            return MongoDBSingleton.Instance.FindCount<TaskTrackLog>(Query.And(Query.EQ("taskNo", taskNo), Query.EQ("order", order), Query.EQ("actionCode", actionCode)), null) > 0;
        }
    }

    /// <summary>
    /// Stock locations: bit code to AGV location number, loaded from MongoTN_AB_STOCK_LOCATION.
    /// </summary>
    public class StockInstance
    {
        private static readonly StockInstance instance = new StockInstance();
        private List<MongoTN_AB_STOCK_LOCATION> locations = new List<MongoTN_AB_STOCK_LOCATION>();

        public static StockInstance Instance
        {
            get { return instance; }
        }

        public void Initialize()
        {
            locations = MongoDBSingleton.Instance.FindAll<MongoTN_AB_STOCK_LOCATION>();
        }

        public MongoTN_AB_STOCK_LOCATION GetLocationInfoTwo(string bitCode)
        {
            return locations.FirstOrDefault(a => a.CN_S_LOCATION_CODE == bitCode);
        }

        public int GetAGVCodeForBitCode(string bitCode)
        {
            var location = GetLocationInfoTwo(bitCode);
            // Gives 0 both when the bit code is unknown and when its stored AGV number is 0.
            return location == null ? 0 : location.CN_N_AGV_LOCATION;
        }
    }
}
