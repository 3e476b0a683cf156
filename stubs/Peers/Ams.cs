// Stands in for the AMS (hardware object "AMS"): HHAms/AddTask keeps the tasks it is given and
// refuses a task number it already holds; AmsInf/SetStatus, TaskTrackLogMessage,
// ChangeTaskTargetBit and UpdatePriority are kept and applied to a held task.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Peers
{
    public class Ams
    {
        private readonly Dictionary<string, JObject> tasks = new Dictionary<string, JObject>();
        private readonly List<JObject> statuses = new List<JObject>();
        private readonly List<JObject> trackLogs = new List<JObject>();

        /// <summary>The held task with this number (its AddTask entity, later changes applied), or null.</summary>
        public JObject Task(string taskNo)
        {
            lock (this)
            {
                JObject task;
                return tasks.TryGetValue(taskNo, out task) ? (JObject)task.DeepClone() : null;
            }
        }

        /// <summary>The SetStatus reports received for this task, oldest first.</summary>
        public List<JObject> Statuses(string taskNo)
        {
            lock (this)
                return statuses.Where(s => (string)s["TaskNo"] == taskNo).ToList();
        }

        /// <summary>The TaskTrackLogMessage records received for this task, oldest first.</summary>
        public List<JObject> TrackLogs(string taskNo)
        {
            lock (this)
                return trackLogs.Where(s => (string)s["CN_S_TASK_NO"] == taskNo).ToList();
        }

        public void Reset()
        {
            lock (this) { tasks.Clear(); statuses.Clear(); trackLogs.Clear(); }
        }

        internal PeerReply Handle(PeerRequest request)
        {
            lock (this)
            {
                switch (request.Name)
                {
                    case "addtask": return AddTask(request.Body);
                    case "setstatus":
                        statuses.Add(JObject.Parse(request.Arg("jsonData")));
                        return PeerReply.Json(new { success = true, errCode = "", errMsg = "" });
                    case "tasktracklogmessage":
                        trackLogs.Add(JObject.Parse(request.Arg("jsonData")));
                        return PeerReply.Json(new { success = true, errCode = "", errMsg = "" });
                    case "changetasktargetbit":
                        var change = JObject.Parse(request.Body);
                        var target = Held((string)change["TaskNo"]);
                        if (target != null)
                            target["locationTo"] = change["EndLocation"];
                        return PeerReply.Json(new { Success = "true", ErrCode = "", ErrMsg = "" });
                    case "updatepriority":
                        var task = Held(request.Arg("taskNo"));
                        if (task != null)
                            task["priority"] = int.Parse(request.Arg("priority"));
                        return PeerReply.Json(new { success = true, errCode = "", errMsg = "" });
                }
            }
            return null;
        }

        private JObject Held(string taskNo)
        {
            JObject task;
            return taskNo != null && tasks.TryGetValue(taskNo, out task) ? task : null;
        }

        private PeerReply AddTask(string body)
        {
            var failList = new List<object>();
            foreach (JObject task in JArray.Parse(body))
            {
                string taskNo = (string)task["taskNo"];
                if (string.IsNullOrEmpty(taskNo) || tasks.ContainsKey(taskNo))
                    failList.Add(new { taskNo = taskNo, errCode = "1", errMsg = string.IsNullOrEmpty(taskNo) ? "taskNo is empty" : "task " + taskNo + " already exists" });
                else
                    tasks[taskNo] = task;
            }
            return PeerReply.Json(new
            {
                success = failList.Count == 0,
                errCode = failList.Count == 0 ? "" : "1",
                errMsg = failList.Count == 0 ? "" : string.Join("; ", failList.Select(f => (string)JObject.FromObject(f)["errMsg"])),
                failList = failList
            });
        }
    }
}
