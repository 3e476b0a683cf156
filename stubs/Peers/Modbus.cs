// Stands in for the Modbus gateway behind OITcpHelper (/api/modbus/...): it keeps the registers and
// coils of every controller by host, port and address. Reads return what was written (0 if never);
// a try plays a controller by writing its registers through writeoutput like any client. A host set
// offline answers every call with error 1125, as the gateway does for a controller that does not answer.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Modbus
    {
        private readonly Dictionary<string, int> registers = new Dictionary<string, int>();
        private readonly Dictionary<string, int> coils = new Dictionary<string, int>();
        private readonly HashSet<string> offline = new HashSet<string>();

        public int Get(string host, int port, int addr)
        {
            lock (this)
                return Read(registers, host, port, addr);
        }

        public void Set(string host, int port, int addr, params int[] values)
        {
            lock (this)
                Write(registers, host, port, addr, values);
        }

        public void Offline(string host, bool isOffline = true)
        {
            lock (this)
                if (isOffline) offline.Add(host); else offline.Remove(host);
        }

        public void Reset()
        {
            lock (this) { registers.Clear(); coils.Clear(); offline.Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            var body = JObject.Parse(request.Body);
            string host = (string)body["host"];
            int port = (int?)body["port"] ?? 502, addr = (int?)body["addr"] ?? 0;
            string kind = request.Path.ToLowerInvariant().Contains("/relay/") ? "relay" : "register";
            var table = kind == "relay" ? coils : registers;
            lock (this)
            {
                if (offline.Contains(host))
                    return PeerReply.Json(new { errCode = 1125, errMsg = host + " does not answer", result = (object)null });
                switch (request.Name)
                {
                    case "readinput" when kind == "relay":
                        return Ok(Read(table, host, port, addr));
                    case "readoutput":
                    case "readinput":
                        int count = (int?)body[kind == "relay" ? "bitNum" : "dataNum"] ?? 1;
                        return Ok(Enumerable.Range(addr, count).Select(a => Read(table, host, port, a)).ToArray());
                    case "writeoutput":
                        // A written register keeps any int here, while a Modbus register holds
                        // only 16 bits, so a real controller cannot give back a value outside that
                        // range.
                        table[Key(host, port, addr)] = kind == "relay" ? ((bool)body["status"] ? 1 : 0) : (int)body["data"];
                        return Ok(null);
                    case "writeoutputmulti":
                        Write(table, host, port, addr, body["data"].Select(v => (int)v).ToArray());
                        return Ok(null);
                }
            }
            return null;
        }

        private static PeerReply Ok(object result)
        {
            return PeerReply.Json(new { errCode = 0, errMsg = "", result = result });
        }

        private static void Write(Dictionary<string, int> table, string host, int port, int addr, int[] values)
        {
            for (int i = 0; i < values.Length; i++)
                table[Key(host, port, addr + i)] = values[i];
        }

        private static int Read(Dictionary<string, int> table, string host, int port, int addr)
        {
            int value;
            return table.TryGetValue(Key(host, port, addr), out value) ? value : 0;
        }

        private static string Key(string host, int port, int addr)
        {
            return host + ":" + port + ":" + addr;
        }
    }
}
