// Stands in for the MES: machineinfo answers the machine record it holds for the machine number
// in {"data": location} (unknown: {}); timecuo and timecuo1 answer the time-stamp records they
// hold for ?timeStamp=N as {code, count, msg, status, data:[...]}. A try or test adds the records.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Mes
    {
        private readonly Dictionary<string, JObject> machines = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<JObject>> stamps = new Dictionary<string, List<JObject>>
        {
            { "timecuo", new List<JObject>() }, { "timecuo1", new List<JObject>() }
        };

        /// <summary>The machine records held, by machineNo.</summary>
        public Dictionary<string, JObject> Machines { get { lock (this) return machines.ToDictionary(m => m.Key, m => m.Value); } }

        /// <summary>Holds a machine record {machineNo, lotNo, bagNo, productType, palletLayers, materialCode, overlappingLayers}.</summary>
        public void AddMachine(object record)
        {
            var json = JObject.FromObject(record);
            lock (this)
                machines[(string)json["machineNo"]] = json;
        }

        /// <summary>Holds a time-stamp record (with an int timeStamp) for timecuo, or for timecuo1 when second.</summary>
        public void AddTimeStamp(object record, bool second = false)
        {
            var json = JObject.FromObject(record);
            lock (this)
                stamps[second ? "timecuo1" : "timecuo"].Add(json);
        }

        public void Reset()
        {
            lock (this) { machines.Clear(); stamps["timecuo"].Clear(); stamps["timecuo1"].Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            string name = request.Name;
            lock (this)
            {
                if (name == "machineinfo")
                {
                    JObject machine;
                    machines.TryGetValue((string)JObject.Parse(request.Body)["data"] ?? "", out machine);
                    return PeerReply.Json(machine ?? new JObject());
                }
                List<JObject> records;
                if (!stamps.TryGetValue(name, out records))
                    return null;
                string stamp = request.Arg("timeStamp");
                var data = records.Where(r => (string)r["timeStamp"] == stamp).ToList();
                return PeerReply.Json(new { code = data.Count > 0 ? 0 : 1, count = data.Count, info = "", msg = data.Count > 0 ? "ok" : "timeStamp " + stamp + " not found", status = data.Count > 0 ? 200 : 404, data = data });
            }
        }
    }
}
