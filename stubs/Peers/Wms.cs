// Stands in for the WMS (hardware object "WMS"): GlmInSendTask, GlmOutSendAmsTask and
// TrayOutCallTask create and keep tasks; ExecuteState records a held task's status; UpdateWay
// answers from a per-location route table; UnbindLocation and GlmSecAreaLoacState act on the
// slot states it keeps. ExecuteState and UpdateWay reply with the JSON as a quoted string.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Wms
    {
        public class Slot
        {
            public string StockArea { get; set; }
            public string LocationCode { get; set; }
            public string UseState { get; set; }
            public string PlcCode { get; set; }
        }

        private readonly Dictionary<string, JObject> tasks = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> routes = new Dictionary<string, string>();
        private readonly List<Slot> slots = new List<Slot>();
        private int next;

        /// <summary>UpdateWay for a location answers with this new location; without an entry it fails.</summary>
        public void Route(string location, string newLocation)
        {
            lock (this)
                routes[location] = newLocation;
        }

        /// <summary>Sets a slot's state (满 full, 空 empty), adding the slot when new.</summary>
        public void SetSlot(string stockArea, string locationCode, string useState, int plcCode)
        {
            lock (this)
            {
                slots.RemoveAll(s => s.LocationCode == locationCode);
                slots.Add(new Slot { StockArea = stockArea, LocationCode = locationCode, UseState = useState, PlcCode = plcCode.ToString() });
            }
        }

        public Slot GetSlot(string locationCode)
        {
            lock (this)
                return slots.FirstOrDefault(s => s.LocationCode == locationCode);
        }

        /// <summary>A task the WMS created, with the request that made it and the last ExecuteState status.</summary>
        public JObject Task(string taskNo)
        {
            lock (this)
            {
                JObject task;
                return tasks.TryGetValue(taskNo, out task) ? (JObject)task.DeepClone() : null;
            }
        }

        public void Reset()
        {
            lock (this) { tasks.Clear(); routes.Clear(); slots.Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            string name = request.Name;
            lock (this)
            {
                switch (name)
                {
                    case "executestate":
                        var state = JObject.Parse(request.Body);
                        var held = Held((string)state["taskNo"]);
                        if (held != null)
                            held["status"] = state["status"];
                        return PeerReply.QuotedJson(new { success = held != null, errCode = held != null ? "" : "1", errMsg = held != null ? "" : "task " + state["taskNo"] + " not found" });
                    case "glminsendtask":
                        return Create(JObject.Parse(request.Body), "startBit");
                    case "glmoutsendamstask":
                    case "trayoutcalltask":
                        return Create(JObject.Parse(request.Body), "endBit");
                    case "updateway":
                        var way = JObject.Parse(request.Body);
                        string to;
                        bool found = routes.TryGetValue((string)way["location"] ?? "", out to);
                        return PeerReply.QuotedJson(new { success = found, errCode = found ? "" : "1", location = to });
                    case "unbindlocation":
                        var slot = slots.FirstOrDefault(s => s.LocationCode == request.Arg("locationCode"));
                        if (slot != null)
                            slot.UseState = "空";
                        return PeerReply.Json(new { Status = slot != null ? 200 : 404, Msg = slot != null ? "" : "location " + request.Arg("locationCode") + " not found", Data = new object[0], AffectedRows = slot != null ? 1 : 0, Success = slot != null });
                    case "glmsecarealoacstate":
                        string area = (string)JObject.Parse(request.Body)["StockArea"];
                        var data = slots.Where(s => s.StockArea == area).OrderBy(s => int.Parse(s.PlcCode)).ToList();
                        return PeerReply.Json(new { Status = 200, Code = "", Msg = "", AffectedRows = data.Count, Success = true, Data = data });
                }
            }
            return null;
        }

        private JObject Held(string taskNo)
        {
            JObject task;
            return taskNo != null && tasks.TryGetValue(taskNo, out task) ? task : null;
        }

        /// <summary>A new task for the bit the request names; an empty bit is refused.</summary>
        private PeerReply Create(JObject request, string bitName)
        {
            string bit = (string)request[bitName];
            if (string.IsNullOrEmpty(bit))
                return PeerReply.Json(new { Status = 400, Code = "1", Msg = bitName + " is empty", Data = new object[0], AffectedRows = 0, Success = false });
            next++;
            string taskNo = "WMS" + next.ToString("D6");
            string trayCode = string.IsNullOrEmpty((string)request["trayCode"]) ? "TP" + next.ToString("D6") : (string)request["trayCode"];
            tasks[taskNo] = new JObject { ["taskNo"] = taskNo, ["trayCode"] = trayCode, ["request"] = request };
            var info = new JObject { ["taskNo"] = taskNo, [bitName] = bit, ["trayCode"] = trayCode };
            return PeerReply.Json(new { Status = 200, Code = "", Msg = "", Data = new[] { info }, AffectedRows = 1, Success = true });
        }
    }
}
