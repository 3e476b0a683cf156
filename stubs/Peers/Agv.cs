// Stands in for the AGV dispatcher's web service (hardware object "1"): AddNewOrder keeps the
// order from its <Req><Order .../></Req> and refuses a number it already holds (604); GoToAGV and
// ChangeParam set a parameter of a held order (unknown order: 99999); SendChargeTask and Traffic
// are kept. Every reply is <Res ErrCode='n' ErrInfo='...'/>.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Agv
    {
        public class Order
        {
            public string No, From, To, Pri, FRow, TRow;
            /// <summary>Parameters set by GoToAGV / ChangeParam, by number (ChangeParam: comma-joined values).</summary>
            public Dictionary<int, string> Params = new Dictionary<int, string>();
        }

        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        private readonly List<string> charges = new List<string>();
        private readonly List<string> traffic = new List<string>();

        /// <summary>The held order with this number (task number + "_1"), or null.</summary>
        public Order Get(string no)
        {
            lock (this)
            {
                Order order;
                return orders.TryGetValue(no, out order) ? order : null;
            }
        }

        /// <summary>Holds an order as if AddNewOrder had created it (the AMS sends most orders itself).</summary>
        public void Add(string no, string from = "", string to = "")
        {
            lock (this)
                orders[no] = new Order { No = no, From = from, To = to };
        }

        /// <summary>The SendChargeTask calls received, as "agvNo,charge,force".</summary>
        public List<string> Charges { get { lock (this) return charges.ToList(); } }

        /// <summary>The doors opened by Traffic calls.</summary>
        public List<string> Traffic { get { lock (this) return traffic.ToList(); } }

        public void Reset()
        {
            lock (this) { orders.Clear(); charges.Clear(); traffic.Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            string name = request.Name;
            var args = JArray.Parse(request.Body);
            lock (this)
            {
                switch (name)
                {
                    case "addneworder":
                        var xml = XElement.Parse((string)args[0]).Element("Order");
                        string no = (string)xml.Attribute("No");
                        if (string.IsNullOrEmpty(no) || orders.ContainsKey(no))
                            return Res(604, "order " + no + " already exists");
                        orders[no] = new Order
                        {
                            No = no, From = (string)xml.Attribute("From"), To = (string)xml.Attribute("To"),
                            Pri = (string)xml.Attribute("Pri"), FRow = (string)xml.Attribute("FRow"), TRow = (string)xml.Attribute("TRow")
                        };
                        return Res(0, "order " + no + " accepted");
                    case "gotoagv":
                    case "changeparam":
                        Order order;
                        if (!orders.TryGetValue((string)args[0], out order))
                            return Res(99999, "order " + args[0] + " not found");
                        var value = args[2];
                        order.Params[(int)args[1]] = value.Type == JTokenType.Array ? string.Join(",", value.Select(v => (string)v)) : (string)value;
                        return Res(0, "parameter " + args[1] + " of " + order.No + " set");
                    case "sendchargetask":
                        charges.Add(string.Join(",", args.Select(a => a.ToString())));
                        return Res(0, "charge task for " + args[0] + " accepted");
                    case "traffic":
                        traffic.Add((string)args[0]);
                        return Res(0, "door " + args[0] + " open");
                }
            }
            return null;
        }

        private static PeerReply Res(int code, string info)
        {
            return new PeerReply { Body = new XElement("Res", new XAttribute("ErrCode", code), new XAttribute("ErrInfo", info)).ToString(SaveOptions.DisableFormatting) };
        }
    }
}
