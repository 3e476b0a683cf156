// Stands in for the ERP (ThirdUrl entries): login checks the four login parameters, opens a
// session and sets its cookie (kdservice-sessionid); save keeps what it is given when the request
// carries a session cookie it opened, and refuses it otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Erp
    {
        public const string CookieName = "kdservice-sessionid";
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly List<KeyValuePair<string, JToken>> saved = new List<KeyValuePair<string, JToken>>();

        /// <summary>What the save calls stored: form name (e.g. BD_BarCodeMainFile) and data.</summary>
        public List<KeyValuePair<string, JToken>> Saved { get { lock (this) return saved.ToList(); } }

        public void Reset()
        {
            lock (this) { sessions.Clear(); saved.Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            string name = request.Name;
            var parameters = JObject.Parse(request.Body)["Parameters"] as JArray ?? new JArray();
            lock (this)
            {
                if (name == "login")
                {
                    int lcid;
                    bool ok = parameters.Count == 4 && parameters.Take(3).All(p => !string.IsNullOrEmpty((string)p)) && int.TryParse((string)parameters[3], out lcid);
                    if (!ok)
                        return PeerReply.Json(new { Message = "user name or password missing", MessageCode = "1", LoginResultType = 0, Context = (object)null, IsSuccessByAPI = false });
                    string session = Guid.NewGuid().ToString("N");
                    sessions.Add(session);
                    var reply = PeerReply.Json(new { Message = "", MessageCode = "", LoginResultType = 1, Context = new { UserToken = session }, IsSuccessByAPI = true });
                    reply.SetCookie = CookieName + "=" + session;
                    return reply;
                }
                if (name != "save")
                    return null;
                string cookieSession = Session(request.Cookie);
                bool known = cookieSession != null && sessions.Contains(cookieSession);
                bool saves = known && parameters.Count == 2;
                if (saves)
                {
                    JToken data = parameters[1];
                    if (data.Type == JTokenType.String)
                        data = JToken.Parse((string)data);
                    saved.Add(new KeyValuePair<string, JToken>((string)parameters[0], data));
                }
                return PeerReply.Json(new { Result = new { ResponseStatus = new { IsSuccess = saves, MsgCode = saves ? 0 : known ? 2 : 1 } } });
            }
        }

        /// <summary>The session id in a Cookie header, or null.</summary>
        private static string Session(string cookie)
        {
            return (cookie ?? "").Split(';').Select(c => c.Trim())
                .Where(c => c.StartsWith(CookieName + "=")).Select(c => c.Substring(CookieName.Length + 1)).FirstOrDefault();
        }
    }
}
