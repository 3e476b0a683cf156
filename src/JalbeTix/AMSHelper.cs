/*
 * Sends warehouse task requests to an AMS web API and records some of their effects locally. Each
 * remote call first fetches the hardware access object registered under the name "AMS". When none
 * is found, the call does nothing, returns false or returns a failure result. Endpoints are built
 * from that object's WebApiUrl, and the task-creation calls rewrite the "AmsInf" path segment to
 * "HHAms". CreateTask wraps one task into a list and hands it to AddTask, which serializes the
 * list, posts it and reads the reply into HHAmsExecuteResult. Status, priority and track-log calls
 * send requests without reading the reply, while SetStatusTwo and UpdateEndBit write task state
 * directly to a SQL table and to MongoDB collections.
 */
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.CalsaLor;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// The class has no fields of its own, only static helpers and nested models, so every call
    /// reads the AMS configuration afresh through HardwareAccessHelper.
    /// </summary>
    public class AMSHelper
    {

        /// <summary>
        ///  AMS执行结果
        /// </summary>
        public class HHAmsExecuteResult
        {
            /// <summary>
            /// 是否成功
            /// </summary>
            public bool success { get; set; }
            /// <summary>
            /// 错误代码
            /// </summary>
            public string errCode { get; set; }
            /// <summary>
            /// 错误信息
            /// </summary>
            public string errMsg { get; set; }
            /// <summary>
            /// 失败列表
            /// </summary>
            private List<HHAmsAddTaskResult> _failList = new List<HHAmsAddTaskResult>();
            /// <summary>
            /// The backing list is created up front, so a result built locally reports an empty
            /// list rather than null, for example when AMS is missing or the reply is empty; the
            /// setter lets JSON deserialization replace it.
            /// </summary>
            public List<HHAmsAddTaskResult> failList
            {
                get
                {
                    return _failList;
                }
                set
                {
                    _failList = value;
                }
            }
        }
        /// <summary>
        /// ams创建任务失败信息
        /// </summary>
        public class HHAmsAddTaskResult
        {
            /// <summary>
            /// 任务编号
            /// </summary>
            public string taskNo { get; set; }
            /// <summary>
            /// 错误代码
            /// </summary>
            public string errCode { get; set; }
            /// <summary>
            /// 错误消息
            /// </summary>
            public string errMsg { get; set; }
        }


        /// <summary>
        /// ams请求参数实体
        /// </summary>
        public class HHAmsTaskEntity
        {
            /// <summary>
            /// 单据批次
            /// </summary>
            public string batchNo { get; set; }
            /// <summary>
            /// 业务类型
            /// WCS9:     0"补调任务",
            ///1"空板出库",
            ///2"空板入库",
            ///3"板子转镀膜",
            ///4"板子转退货",
            ///5"半成品出库",
            ///6"半成品入库",
            ///7"RMA出库",
            ///8"RMA入库",
            /// </summary>
            public string businessType { get; set; }
            /// <summary>
            ///  上层系统标识
            /// </summary>
            public string sysName { get; set; }
            /// <summary>
            ///  堆垛机标识
            /// </summary>
            public string deviceName { get; set; }
            /// <summary>
            /// 任务编号
            /// </summary>
            public string taskNo { get; set; }
            /// <summary>
            ///  起始地址
            /// </summary>
            public string locationFrom { get; set; }
            /// <summary>
            ///  目标地址
            /// </summary>
            public string locationTo { get; set; }
            /// <summary>
            ///  优先级
            /// </summary>
            public int priority { get; set; }
            /// <summary>
            /// 扩展字段1
            /// </summary>
            public string ext1 { get; set; }
            /// <summary>
            /// 扩展字段2
            /// </summary>
            public string ext2 { get; set; }
            /// <summary>
            /// 扩展字段3
            /// </summary>
            public string ext3 { get; set; }
        }

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <param name="taskNo">任务编号</param>
        /// <param name="locationFrom">起始地址</param>
        /// <param name="locationTo">目标地址</param>
        /// <param name="type">类型（任务状态 1->"0"去AMS,2->"2"到达起始站台,3->"4"货物就绪,4->"6"送达目标站台,5->"7"任务完成默认为"0"）</param>
        /// <param name="priorityNo">优先级 1,2,3</param>
        /// <param name="batchNo">批次号</param>
        /// <param name="timeStamp">时间戳</param>
        public static HHAmsExecuteResult CreateTask(string taskNo, string locationFrom, string locationTo, string type, int priorityNo, string batchNo = "",string timeStamp = "")
        {
            // AddTask takes a list, so the single task is wrapped in a one-element list.
            var post = new List<HHAmsTaskEntity>();
            var task = new HHAmsTaskEntity();
            task.batchNo = batchNo;
            task.taskNo = taskNo;
            // The type string is passed through unchanged as businessType; no mapping from the
            // documented status codes happens here.
            task.businessType = type;
            task.locationFrom = locationFrom;
            task.locationTo = locationTo;
            task.priority = priorityNo;
            // The timestamp travels in ext2, while ext1 and ext3 stay null and are serialized as
            // nulls under Json.NET's default settings.
            task.ext2 = timeStamp;
            // Both the device and the system identifier are fixed to "AMS" whatever the route.
            task.deviceName = "AMS";
            task.sysName = "AMS";
            post.Add(task);
            return AddTask(post);
        }

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <param name="data">任务列表</param>
        public static HHAmsExecuteResult AddTask(List<HHAmsTaskEntity> data)
        {
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");//根据名称获取硬件访问对象
            string logMessage = "";
            string result = "";
            // The list is serialized once, so the same JSON text is both posted and written into
            // the log messages.
            string jsonStr = JsonConvert.SerializeObject(data);

            //创建返回结果
            HHAmsExecuteResult AMSResult = new HHAmsExecuteResult();
            if (hao != null)//如果为空，说明启用新添加AMS硬件访问对象时名称有误，因为使用AMS时，名称必须为AMS
            {
                try
                {
                    // Example: a WebApiUrl ending in "/AmsInf/" becomes one ending in
                    // "/HHAms/AddTask". Every occurrence of "AmsInf" is replaced, and "AddTask" is
                    // appended directly, so the base URL needs a trailing slash.
                    string addTaskApi = hao._WebApiClientInstance.WebApiUrl.Replace("AmsInf", "HHAms") + "AddTask";
                    Console.WriteLine(addTaskApi);
                    result = new WebApiHelper().WebPost(addTaskApi, jsonStr, "", "", "application/json");
                    // An empty or null reply is logged as an unreachable address rather than as a
                    // rejected task.
                    if (!string.IsNullOrEmpty(result))
                    {
                        CMMLog.Info(JsonConvert.SerializeObject(result));
                        // The default result is replaced entirely by the server's reply, including
                        // its failList of per-task errors.
                        AMSResult = JsonConvert.DeserializeObject<HHAmsExecuteResult>(result);
                        CMMLog.Info("111" + JsonConvert.SerializeObject(AMSResult));

                        if (AMSResult.success)
                        {
                            logMessage = "【ams create task】success！;WebUrl=" + hao.WebUrl + "AmsInf/AddTask;param=" + jsonStr;

                        }
                        else
                        {
                            // Only errMsg goes into the log; errCode and failList remain in the
                            // returned object for the caller.
                            string err = AMSResult.errMsg;
                            logMessage = "【ams create task】fail！err=" + err + ";WebUrl=" + addTaskApi + ";param=" + jsonStr;
                        }
                    }
                    else
                    {
                        string err = "can't find the address";
                        logMessage = "【ams create task】fail！err=" + err + ";WebUrl=" + addTaskApi + ";param=" + jsonStr;
                    }
                }
                catch (Exception ex)
                {
                    // On an exception logMessage stays empty, so only this error entry is written
                    // and the summary log below is skipped.
                    CMMLog.Error(string.Format("【ams create task】fail！err={0}", ex.Message), ex);
                }
            }
            else
            {
                // No request is made in this branch, and the default failure result is returned.
                logMessage = "ams create task fail，ams workcenter not set！";
            }
            if (logMessage != "")
            {
                CMMLog.Info(logMessage);
            }
            return AMSResult;
        }

        /// <summary>
        /// 创建任务
        /// </summary>
        /// <param name="jsonStr">成都最新任务信息JsonStr</param>
        /// <returns></returns>
        private static bool CreateAMSTask(string jsonStr)
        {
            // Takes prepared JSON and returns a plain bool instead of HHAmsExecuteResult, so any
            // per-task failure details in the reply are dropped.
            bool flag = false;
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (hao != null)
            {
                try
                {
                    string webApiUrl = hao._WebApiClientInstance.WebApiUrl.Replace("AmsInf", "HHAms");
                    // The request goes through the client's own GetWebRequest with the JSON as
                    // payload, not through WebApiHelper.WebPost as in AddTask.
                    string resultMessage = hao._WebApiClientInstance.GetWebRequest(webApiUrl + "AddTask", jsonStr, "application/json");
                    dynamic AMSResult = JsonConvert.DeserializeObject<dynamic>(resultMessage);
                    // The reply is parsed dynamically, and success is compared with the text
                    // "True" or "true", so either capitalisation counts as success and any other
                    // value counts as failure.
                    if (AMSResult.success == "True" || AMSResult.success == "true")
                    {
                        flag = true;
                        CMMLog.Info("AMS任务创建成功;请求参数=" + jsonStr);
                    }
                    else
                    {
                        CMMLog.Info("AMS任务创建失败;请求参数=" + jsonStr);
                    }
                }
                catch (Exception ex)
                {
                    // A failed request or a deserialization error is logged at info level, and the
                    // method returns false.
                    CMMLog.Info("AMS任务创建异常;请求参数=" + jsonStr + ";Exception=" + ex.Message);
                }
            }
            return flag;
        }

        /// <summary>
        /// 变更任务目的地
        /// </summary>
        /// <param name="jsonStr">{ "TaskNo":"A123","EndLocation":"111"}</param>
        /// <returns></returns>
        public static bool ChangeTaskTargetBit(string jsonStr)
        {
            bool flag = false;
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (hao != null)
            {
                // Unlike the task-creation calls, this one uses WebApiUrl without rewriting
                // "AmsInf", so it targets the unmodified interface path.
                try
                {
                    ///{"TaskNo":"任务号","EndLocation":"终点地址"}
                    string resultMessage = hao._WebApiClientInstance.GetWebRequest(hao._WebApiClientInstance.WebApiUrl + "ChangeTaskTargetBit", jsonStr, "application/json");
                    dynamic AMSResult = JsonConvert.DeserializeObject<dynamic>(resultMessage);
                    // The reply is read through a property named Success with a capital S, whereas
                    // CreateAMSTask reads success; the name must match the casing the endpoint
                    // returns.
                    if (AMSResult.Success == "True" || AMSResult.Success == "true")
                    {
                        flag = true;
                        CMMLog.Info("AMS变更任务目的地成功;请求参数=" + jsonStr);
                    }
                    else
                    {
                        CMMLog.Info("AMS变更任务目的地失败;请求参数=" + jsonStr);
                    }
                }
                catch (Exception ex)
                {
                    CMMLog.Info("AMS变更任务目的地异常;请求参数=" + jsonStr + ";Exception=" + ex.Message);
                }
            }
            return flag;
        }

        /// <summary>
        /// AMS请求状态变更
        /// </summary>
        /// <param name="taskNo">任务号</param>
        /// <param name="orderNo">顺序号</param>
        /// <param name="actionCode">任务状态</param>
        /// <param name="forkliftNo">车辆号</param>
        /// <param name="success">成功标记 只有在成功后才能回调成功状态</param>
        /// actionCode 任务状态：
        ///1:AMS收到
        ///2: 到达起始站
        ///3: 开始取货
        ///4: 货物就绪
        ///5: 开始放货
        ///6: 送达目标站台
        ///7: 任务完成
        public static void SetStatus(string taskNo, int orderNo, string actionCode, string forkliftNo, bool success = false)
        {
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (hao != null)
            {
                // The payload is built by string concatenation. A C# bool concatenates as "True"
                // or "False", so the default success=false yields "Success":"False", and orderNo 3
                // becomes "OrderIndex":"3" as a string. ErrorMsg is always sent empty.
                var jsonData = "{\"TaskNo\":\"" + taskNo + "\",\"OrderIndex\":\"" + orderNo + "\",\"TaskStatus\":\"" + actionCode + "\",\"ForkliftNo\":\"" + forkliftNo + "\",\"Success\":\"" + success + "\",\"ErrorMsg\":\"\"}";

                CMMLog.Debug(jsonData);
                // The JSON is appended to the query string as jsonData with an empty body. The
                // reply is not read, so the caller cannot tell whether the status change was
                // accepted.
                new WebApiHelper().WebPost(hao._WebApiClientInstance.WebApiUrl + "SetStatus?jsonData=" + jsonData, "", "", "", "application/json");
            }
        }

        /// <summary>
        /// 将AMS任务主表状态更新为完成
        /// </summary>
        /// <param name="taskNo">任务号</param>
        public static void SetStatusTwo(string taskNo)
        {
            // A null taskNo becomes an empty string and each single quote is doubled, so "A'1" is
            // written as "A''1". DateTime.Now is inserted through its default string form, which
            // follows the current culture.
            string sql = string.Format("update tn_am_task_mst set CN_S_STATUS = '完成',CN_T_END_WORKING = '{0}' where CN_S_TASK_NO = '{1}'", DateTime.Now, (taskNo ?? "").Replace("'", "''"));
            // The statement updates every row of tn_am_task_mst whose CN_S_TASK_NO matches.
            new SqlHelper<object>().ExecuteSql(sql, true);
        }

        /// <summary>
        /// AMS请求 任务追踪记录
        /// </summary>
        /// <param name="taskNo">AMS任务编号</param>
        /// <param name="orderNo">步骤号</param>
        /// <param name="cmd">任务状态，1结果追踪,5设备通信记录,9错误日志</param>
        /// <param name="statusText">描述：1任务开始,3WCS开始调度,5WCS开始执行,7WCS执行完成,9任务结束</param>
        /// <param name="remark">错误信息，CN_S_CMD=9时作为错误信息提示</param>
        /// CN_N_ORDER	记录追踪的步骤
        ///CN_S_CMD	记录追踪任务状态 1结果追踪,5设备通信记录,9错误日志
        ///CN_S_CREATOR	吉林AMS特殊字段：AT10记录堆垛机编号
        ///CN_S_CREATOR_NAME	吉林AMS特殊字段：TASK_ZC-|TASK_ZW-|TASK_CC-表示码垛绕膜移动流程的第一步、/第二步、/第三步     TASK_JC-|TASK_JW-|TASK_CW-分别表示托盘机拆垛的第一步、/第二步和第三步
        ///CN_S_SUCCESS	任务是否成功
        ///CN_S_TASK_NO	AMS任务编号
        ///CN_S_TASK_STATUS	记录追踪状态，"9错误日志"后为错误信息
        ///CN_S_ERROR	错误信息
        public static void TaskTrackLogMessage(string taskNo, string orderNo, string cmd, string statusText, string remark = "")
        {
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (hao != null)
            {
                // Both creator fields are fixed to "wcs" and CN_S_SUCCESS is always "true", so an
                // error entry with cmd 9 is marked only by CN_S_CMD and by the remark in
                // CN_S_ERROR.
                var jsonData = JsonConvert.SerializeObject(new { CN_N_ORDER = orderNo, CN_S_CMD = cmd, CN_S_CREATOR = "wcs", CN_S_CREATOR_NAME = "wcs", CN_S_SUCCESS = "true", CN_S_TASK_NO = taskNo, CN_S_TASK_STATUS = statusText, CN_S_ERROR = remark });

                // The track record is sent as an escaped query-string parameter, and the returned
                // text is ignored.
                hao._WebApiClientInstance.GetWebRequest(hao._WebApiClientInstance.WebApiUrl + "TaskTrackLogMessage?jsonData=" + Uri.EscapeDataString(jsonData), "application/x-www-form-urlencoded");
            }
        }

        /// <summary>
        /// 变更结束位置
        /// </summary>
        /// <param name="mstTask"></param>
        /// <param name="agvBit"></param>
        public static void ChangeEndBitNew(TN_I_TASK_MST mstTask, out int agvBit)
        {
            string newEndBitCode = mstTask.CN_S_END_BIT;//终点点位始终都是原终点点位
            // The AGV address code for that bit is looked up and also handed back to the caller
            // through agvBit.
            agvBit = StockInstance.Instance.GetAGVCodeForBitCode(newEndBitCode);//要变更的点位
            // Both task collections are rewritten even though the bit code stays the same, which
            // refreshes the stored AGV code and the Ext3 value.
            UpdateEndBit(mstTask, newEndBitCode, agvBit);
        }

        /// <summary>
        /// 修改任务详细表（tn_i_task_dtl）和主表（tn_i_task_mst）终点点位
        /// </summary>
        /// <param name="mstTask">任务信息</param>
        /// <param name="newEndBitCode">新终点点位编码</param>
        /// <param name="agvBit">agv地址码</param>
        private static void UpdateEndBit(TN_I_TASK_MST mstTask, string newEndBitCode, int agvBit)
        {
            // The detail collection is matched by task number, and its AGV code is stored as an
            // integer in CN_N_END_AGV_BIT.
            UpdateBuilder ub = Update.Set("CN_S_END_BIT", newEndBitCode);//修改终点点位
            ub = ub.Set("CN_N_END_AGV_BIT", agvBit);//修改agv编码
            MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(Query.EQ("CN_S_TASK_NO", mstTask.CN_S_TASK_NO), ub);
            // The master document is matched by its _id rather than by task number.
            IMongoQuery query = Query.EQ("_id", mstTask._id);
            // The master update also sets Ext3 to a fixed code. It stores the AGV code as text in
            // a differently named field, CN_S_END_AGVBIT, so readers of the two collections must
            // use the matching name and type.
            ub = Update.Set("CN_S_END_BIT", newEndBitCode).Set("Ext3", "J2SSHB199");
            ub = ub.Set("CN_S_END_AGVBIT", agvBit.ToString());
            // The detail and master updates are two separate writes run in that order, with
            // nothing tying them together.
            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, ub);
        }

        internal static void UpdatePriority(string taskNo, int priority)
        {
            var hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (hao != null)
            {
                // Example: taskNo "A1" and priority 2 give "taskNo=A1&priority=2". Both values go
                // into the query string as they stand, and the body is empty.
                var Data = $@"taskNo={taskNo}&priority={priority}";

                CMMLog.Debug(Data);
                // As with SetStatus, the reply is not inspected.
                new WebApiHelper().WebPost(hao._WebApiClientInstance.WebApiUrl + "UpdatePriority?" + Data, "", "", "", "application/json");
            }
        }

        /// <summary>
        /// Models a reply that carries success, errMsg and errCode, plus an okList giving for each
        /// task its start and end line, device group and bit.
        /// </summary>
        public class WMSResponseModel
        {
            public class FailInfo
            {
                /// <summary>
                /// Identifies a failing entry by an integer index rather than by task number.
                /// </summary>
                public int index { get; set; }
                public string errCode { get; set; }
                public string errMsg { get; set; }
            }

            public class OKInfo
            {
                public string taskNo { get; set; }
                public string startStock { get; set; }//起始线体
                public string startArea { get; set; }//设备组
                public string startBit { get; set; }//起始点位
                public string endStock { get; set; }//目标线体
                public string endArea { get; set; }//设备组
                public string endBit { get; set; }//目标点位
            }

            public bool success { get; set; }
            public string errMsg { get; set; }
            public string errCode { get; set; }
            public OKInfo[] okList { get; set; }
        }
    }
}
