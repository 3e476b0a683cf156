/*
 * Turns workflow action codes into side effects: task tracking logs, status updates on the task
 * store, register writes to controllers and vehicles, document-store changes and one SQL insert.
 * The first instance built starts a self-hosted web API, and a static flag stops later instances
 * from starting it again. workflowToDeviceDriver runs a chain of independent if-blocks keyed on
 * CN_N_ACTION_CODE, so one code can fire several blocks. For example, code 4 passes through the
 * task-interaction, vehicle-channel and start-docking blocks in that order. Device text messages
 * go separately to PLCControl.Analysis, and handshake feedback marks matching sent commands in the
 * document store.
 */
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.Interface;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.Model.AMS;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using Owin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Most handling keys on the task number carried by each TN_I_TASK_DTL_ACTION. Blocks re-read
    /// the task because earlier blocks in the same call may cancel or delete it.
    /// </summary>
    public class ProtocolAnalysis : IProtocolAnalysis
    {

        #region 属性
        readonly EquipmentCommandEQBLL CommandEQBLL = new EquipmentCommandEQBLL();
        /// <summary>
        /// Task-store access used throughout: FindTask to load a task by number, and CancelTask and
        /// DeleteTask to close one out.
        /// </summary>
        ICallTaskProcessing iCallTask = new ICallTaskProcessing();
        Logger AMSLoggerAPI = new Logger();
        /// <summary>
        /// Static, so the flag is shared by every instance in the process rather than kept per
        /// object.
        /// </summary>
        private static bool apiStarted;
        #endregion
        #region 构造方法
        public ProtocolAnalysis()
        {
            // Only the first constructor call starts the API host. Every later instance sees the
            // flag set and skips Startup.
            if (apiStarted == false)
            {
                Startup();
                apiStarted = true;
            }

        }
        #endregion

        #region 设备报文
        public void StringRequestInfo(string protocolMsg, string address, int port)
        {
        }

        public void StringRequestInfo(string protocolMsg, string address, int port, string sessionID)
        {
            // Whitespace and line endings around the frame are trimmed before parsing. Only the
            // message text reaches the parser; the address, port and session are not passed on.
            protocolMsg = protocolMsg.Trim();
            PLCControl.Analysis(protocolMsg);
        }

        /// <summary>
        /// 更新握手反馈码
        /// </summary>
        /// <param name="commandText"></param>
        public void UpdateHandshakeFeedbackCode(string commandText)
        {
            // Stored command texts end in "$$" but the feedback arrives without it, so the suffix
            // is appended to match. For example, feedback "ABC" matches the stored "ABC$$". Only
            // commands whose status is 已发送 are considered.
            IMongoQuery query = Query.And(Query.EQ("CommandText", commandText + "$$"), Query.EQ("Status", "已发送"));
            // The lookup serves as an existence check, so no update is issued when nothing
            // matches.
            EquipmentCommandEQ command = MongoDBSingleton.Instance.FindOne<EquipmentCommandEQ>(query, typeof(EquipmentCommandEQ).Name);
            if (command != null)
            {
                // The feedback text is stored without the "$$" suffix. The update reuses the same
                // query, and UpdateFlags.None changes at most one matching document.
                UpdateBuilder updateBuilder = Update.Set("isHandshake", 1).Set("FeedbackCode", commandText);
                MongoDBSingleton.Instance.Update<EquipmentCommandEQ>(query, updateBuilder, UpdateFlags.None);
            }
        }
        #endregion

        #region WebApi
        /// <summary>
        /// 配置
        /// </summary>
        public static void Startup()
        {
            // The host runs inside Task.Run so that constructing the first instance does not block
            // on the console read below.
            Console.WriteLine("Startup ApiController");
            Task.Run(() =>
            {
                // The "+" wildcard binds every host name on port 8801.
                string baseAddress = "http://+:8801";
                // The generic argument is the OWIN configuration type named Startup, not this
                // method. Disposing the returned handle stops the API.
                using (Microsoft.Owin.Hosting.WebApp.Start<Startup>(url: baseAddress))
                {
                    Console.WriteLine("Running on {0}", baseAddress);
                    // The using block holds the host open until a line is read from the console;
                    // after that the host is disposed and the API stops.
                    Console.ReadLine();
                }
            });
        }
        #endregion
        #region 加交交互

        /// <summary>
        /// 工作流转化为对设备交互的指令，发送给设备交互模块 发送出去。
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public int workflowToDeviceDriver(TN_I_TASK_DTL_ACTION action)
        {

            // Stays 0 for every code except 1027, which sets it to 1027.
            int result = 0;
            CMMLog.Info(string.Format("任务处理:Action Code:{0},TaskNo:{1}", action.CN_N_ACTION_CODE, action.CN_S_TASK_NO));
            #region 全部标识位打点不进行任何操作
            // These docking codes only get a tracking message here. Later blocks handle several of
            // the same codes again, for example 1012, 1312 and 1013.
            switch (action.CN_N_ACTION_CODE) {
                case 1012:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "起点申请进入", "");
                    break;
                case 1312:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "电梯安全对接", "");
                    break;
                case 1112:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "滚筒车起点到位", "");
                    break;
                case 1212:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "滚筒车取货完成通知PLC", "");
                    break;
                case 1013:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "终点申请进入", "");
                    break;
                case 1113:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "滚筒车终点到位", "");
                    break;
                case 1213:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "滚筒车卸货完成通知PLC", "");
                    break;
                case 1313:
                    AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), action.CN_N_ACTION_CODE.ToString(), "拍照扫码", "");
                    break;
            }
            #endregion
            // Shared across blocks. The vehicle-channel block falls back to the value left here
            // when its own lookup finds nothing.
            TN_I_TASK_MST taskMst = null;
            bool canPush;
            List<TN_I_TASK_MST> MSTList;
            int i;
            #region 7.规则相关：预分配
            // Pre-allocation push. An intercepted task is not sent. A task of the cache-to-stack
            // type is held back while any in-flight task to the same end bit has not freed its
            // start bit. Every other task found is sent.
            if (action.CN_N_ACTION_CODE == 1027)
            {
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    if (ProcessHelper.Intercept(taskMst))
                    {
                        result = 1027;
                    }
                    else
                    {
                        CMMLog.Info("推送任务：任务号" + taskMst.CN_S_TASK_NO + ",任务类型：" + taskMst.CN_S_BUSS_TYPE);
                        canPush = true;
                        // In-flight means any status other than 未执行 or 待推送, with the same end bit
                        // as the task being pushed.
                        if (taskMst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                        {
                            MSTList = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.And(
                                Query.NotIn("CN_S_STATUS", new List<BsonValue> { "未执行", "待推送" }),
                                Query.EQ("CN_S_END_BIT", taskMst.CN_S_END_BIT)
                            ), "TN_I_TASK_MST");
                            // An empty list leaves canPush true, so the task is pushed.
                            if (MSTList.Count > 0)
                            {
                                // The loop does not stop at the first blocker, so each blocking
                                // task gets its own console line. One failing check is enough to
                                // hold the push.
                                for (i = 0; i < MSTList.Count; i++)
                                {
                                    // Each in-flight task's start bit is checked through
                                    // CheckStartFreeTwo.
                                    if (!ProcessHelper.CheckStartFreeTwo(MSTList[i].CN_S_START_BIT))
                                    {
                                        canPush = false;
                                        Console.WriteLine("缓存架入叠托 任务拦截：该任务 ：" + MSTList[i].CN_S_TASK_NO + " 未取货完成，不允许推送当前任务：" + taskMst.CN_S_TASK_NO);
                                    }
                                }
                            }
                        }
                        // A held task is neither sent nor changed here.
                        if (canPush)
                            ProcessHelper.SendTask(taskMst);
                    }
                }
                // The result is 1027 whenever the code is 1027, including when the task is missing
                // or intercepted.
                result = 1027;
            }
            #endregion
            #region 7.任务取消
            // Cancel request. Order 0 is logged as received from AMS. Orders 0 and 1 run the full
            // cancel and delete the task. The force-cancel step further down keys only on business
            // type, so it runs for any order value. For example, order 2 on a 满托转运 task runs only
            // ForceCancel and the timestamp removal.
            if (action.CN_N_ACTION_CODE == 7)
            {
                TN_I_TASK_MST mst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (mst != null)
                {
                    // Only order 0 writes the receipt tracking entry.
                    if (action.CN_N_ORDER == 0)
                    {
                        WorkFlowAction.TrackLog(action.CN_S_TASK_NO, 0, 7, "收到ams取消请求", "", "", "", 0, 0, 0);
                    }
                    if (action.CN_N_ORDER == 1 || action.CN_N_ORDER == 0)
                    {
                        // The sequence is controller-side cancel, task-store cancel, status 7, WMS
                        // notice, then deletion. mst stays in memory, so the checks below still
                        // work after DeleteTask.
                        ProcessHelper.TaskCancel(mst);
                        iCallTask.CancelTask(mst.CN_S_TASK_NO, "1", "");
                        AMSHelper.SetStatus(action.CN_S_TASK_NO, 1, "7", "0", true);
                        // Elevator pick-up, elevator unload and any type containing 包装取料 are not
                        // reported to WMS.
                        if (mst.CN_S_BUSS_TYPE != "电梯取货" && mst.CN_S_BUSS_TYPE != "电梯卸货" && !mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                            WMSHelper.ExecuteState(mst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");
                        iCallTask.DeleteTask(mst.CN_S_TASK_NO);

                    }

                    //电梯取货/电梯卸货直接强制取消

                    if (mst.CN_S_BUSS_TYPE == "电梯取货" || mst.CN_S_BUSS_TYPE == "电梯卸货" || mst.CN_S_BUSS_TYPE == "满托转运" || mst.CN_S_BUSS_TYPE == "空托出库")
                    {

                        ///强制结束逻辑
                        ProcessHelper.ForceCancel(mst, action);
                        // The timestamp record linked through the task's batch number is removed
                        // along with the forced cancel.
                        MongoDBSingleton.Instance.Remove<MESHelper.TimeCuoInfoCom>(Query.EQ("timeStamp", mst.CN_S_BATCH_NO), "TimeCuoInfoCom");

                    }
                    // A substring test, so any type containing 包装补空 resets the refill point, with
                    // an empty start bit.
                    if (mst.CN_S_BUSS_TYPE.Contains("包装补空"))
                        PLCControl.PickUpBlankComplete(mst.CN_S_END_BIT, "");
                }
            }
            #endregion

            #region 22.4任务取消
            // Force-complete. ProcessHelper.ForceComplete runs first. Then, for cache-to-stack
            // tasks, the stacking data is written to the stacker controller before the task is
            // closed, reported and deleted.
            if (action.CN_N_ACTION_CODE == 1022)
            {
                TN_I_TASK_MST mst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (mst != null)
                {
                    ///强制结束逻辑
                    ProcessHelper.ForceComplete(mst, action);
                    if (mst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                    {
                        // The stacker is the first configured controller whose deviceType is "3".
                        Settings.PlcInfo stackPlc = Settings.GetPlcInfo().Where(a => a.deviceType == "3").FirstOrDefault();
                        if (stackPlc != null)
                        {
                            // The stacking data is keyed by tray code, which is the task's batch
                            // number.
                            ProcessHelper.WMSInfo wmsInfo = MongoDBSingleton.Instance.FindOne<ProcessHelper.WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo");
                            if (wmsInfo != null)
                            {
                                // When cacheStackWrite is "0", the DiePan array goes out in one
                                // multi-register write starting at writeAddr + 10 (for example,
                                // writeAddr 100 writes from 110). Any other setting delegates to
                                // WriteCacheStackingData.
                                if (Settings.cacheStackWrite == "0")
                                {
                                    int[] numList = PLCControl.DiePan(wmsInfo);
                                    CMMLog.Info("send num:" + JsonConvert.SerializeObject(numList));
                                    OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti() { addr = stackPlc.writeAddr + 10, host = stackPlc.ip, port = stackPlc.port, data = numList }, "");
                                }
                                else
                                {
                                    PLCControl.WriteCacheStackingData(stackPlc, mst, wmsInfo);
                                }
                                // The WMSInfo record is removed after either write path, but only
                                // when both the stacker and the record were found.
                                MongoDBSingleton.Instance.Remove<ProcessHelper.WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo", RemoveFlags.Single);

                            }
                        }
                    }
                    // The vehicle task-state record is dropped before the status and WMS updates.
                    MongoDBSingleton.Instance.Remove<EnentListen.Mongo_AGV_TASK_STATE>(Query.EQ("TaskNo", mst.CN_S_TASK_NO), RemoveFlags.Single);

                    WorkFlowAction.TrackLog(mst.CN_S_TASK_NO, 1, 1022, "收到ams强制完成请求", "", "", "", 0, 0, 0);
                    AMSHelper.SetStatus(action.CN_S_TASK_NO, 1, action.CN_N_ACTION_CODE.ToString(), "0", true);
                    iCallTask.CancelTask(mst.CN_S_TASK_NO, "1", "");
                    if (mst.CN_S_BUSS_TYPE != "电梯取货" && mst.CN_S_BUSS_TYPE != "电梯卸货" && !mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        WMSHelper.ExecuteState(mst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");
                    // This is an exact match on 包装线补空, unlike the substring test on 包装补空 in the
                    // cancel block.
                    if (mst.CN_S_BUSS_TYPE == "包装线补空")
                        PLCControl.PickUpBlankComplete(mst.CN_S_END_BIT, "");
                    // Deletion comes last because every step above reads fields of mst.
                    iCallTask.DeleteTask(mst.CN_S_TASK_NO);
                }
            }
            #endregion

            #region 13.AGV调整任务优先级

            // Only a tracking message is written, with the new priority text taken from Ext1.
            if (action.CN_N_ACTION_CODE == 13)
            {
                TN_I_TASK_MST mst = iCallTask.FindTask(action.CN_S_TASK_NO);
                AMSHelper.TaskTrackLogMessage(action.CN_S_TASK_NO, action.CN_N_ORDER.ToString(), "", "AGV调整任务优先级成功" + action.Ext1, "");
            }
            #endregion

            #region 任务交互（AGV相关 非电梯）
            // Vehicle progress codes. Each writes a tracking entry and a status with the device
            // code. Code 2 also calls SetStatusTwo. The task is then reloaded for the per-code
            // work.
            if (action.CN_N_ACTION_CODE == 1 ||
                action.CN_N_ACTION_CODE == 4 ||
                action.CN_N_ACTION_CODE == 5 ||
                action.CN_N_ACTION_CODE == 6 ||
                action.CN_N_ACTION_CODE == 2
                )
            {
                WorkFlowAction.TrackLog(action.CN_S_TASK_NO, 1, action.CN_N_ACTION_CODE, "", "", "", "", 0, 0, 0);
                AMSHelper.SetStatus(action.CN_S_TASK_NO, 1, action.CN_N_ACTION_CODE.ToString(), action.CN_S_DEVICE_CODE, true);
                if (action.CN_N_ACTION_CODE == 2)
                    AMSHelper.SetStatusTwo(action.CN_S_TASK_NO);
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    // The vehicle number is recorded only when the action carries a device code.
                    // The task state is updated only for codes 4, 5 and 6, not 1 or 2.
                    if (!string.IsNullOrEmpty(action.CN_S_DEVICE_CODE))
                    {
                        MoboxHelper.UpdateAgvNo(taskMst.CN_S_TASK_NO, action.CN_S_DEVICE_CODE);
                        if (action.CN_N_ACTION_CODE != 1 && action.CN_N_ACTION_CODE != 2)
                            MoboxHelper.UpdateTaskState(taskMst.CN_S_TASK_NO, action.CN_N_ACTION_CODE);
                    }
                    // Runs for codes 1, 2, 4, 5 and 6, but writeAGVState acts only on 1, 2, 4 and
                    // 6.
                    writeAGVState(action);
                    int maxStackingNum = 0;
                    Settings.AGVLocation agv;
                    PLCControl.BZEmptyPoint emptyPoint;
                    // Code 1 notifies WMS except for elevator and 包装取料 types.
                    if (action.CN_N_ACTION_CODE == 1) {
                        #region 离站申请
                        //取货状态
                        if (taskMst.CN_S_BUSS_TYPE != "电梯取货" && taskMst.CN_S_BUSS_TYPE != "电梯卸货" && !taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        {
                            WMSHelper.ExecuteState(taskMst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");
                        }
                        #endregion
                    }
                    // Code 4, pick-up complete. WMS is notified for every type here, with no
                    // exclusions as in code 1.
                    if (action.CN_N_ACTION_CODE == 4)
                    {
                        //取货完成
                        #region 请求到达
                        CMMLog.Info("SetStatus:收到任务号 4:" + action.CN_S_TASK_NO);
                        CMMLog.Info(string.Format("收到信号：{0},任务号：{1}，开始根据任务号查询主表中对应数据！", action.CN_N_ACTION_CODE,action.CN_S_TASK_NO));
                        WMSHelper.ExecuteState(taskMst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");
                        // For packaging-line refill, the pick-up completion passes both the end
                        // and the start bit.
                        if (taskMst.CN_S_BUSS_TYPE == "包装线补空")
                            //取货完成，修改PLC调度模式为0
                            PLCControl.PickUpBlankComplete(taskMst.CN_S_END_BIT, taskMst.CN_S_START_BIT);
                        // For 包装取料 tasks, CheckUpReqUnload receives the end bit and the task
                        // number.
                        if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                            PLCControl.CheckUpReqUnload(taskMst.CN_S_END_BIT, taskMst.CN_S_TASK_NO);
                        #endregion
                    }                    
                    // Code 5 does nothing beyond the common steps above.
                    if (action.CN_N_ACTION_CODE == 5)
                    {
                        #region 卸货车态

                        #endregion
                    }
                    // Code 6, drop complete. Type-specific steps run first and the WMS notice
                    // comes last.
                    if (action.CN_N_ACTION_CODE == 6)
                    {
                        #region 放货完成
                        if (taskMst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                        {
                            CMMLog.Info("缓存架入叠托:收到信号6，开始准备写入叠盘机数据。");
                            PLCControl.writeStackingMouth6(taskMst.CN_S_END_BIT, taskMst.CN_S_TASK_NO);
                        }

                        #region 包装取料
                        if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        {
                            // Any '2' anywhere in the end bit picks device type "23", otherwise
                            // "2". For example, "A12" gives "23" and "A01" gives "2".
                            string deviceType = taskMst.CN_S_END_BIT.Contains("2") ? "23" : "2";
                            string location = Settings.GetPlcInfo().Where(a => a.deviceType == deviceType).FirstOrDefault().location;
                            UpdateBuilder updateBuilder = Update.Set("full", 1);
                            // Flags the second-weigh state at that controller's location as full.
                            MongoDBSingleton.Instance.Update<PLCControl.SecondWeighState>(Query.EQ("location", location), updateBuilder, "SecondWeighState");
                        }
                        #endregion

                        #region 包装补空
                        if (taskMst.CN_S_BUSS_TYPE.Contains("包装补空"))
                        {
                            // The configured quantity of the end location is copied into
                            // BZEmptyPoint. It updates the record when one exists for the bit and
                            // inserts one otherwise. For example, a quantity of 5 stores Quantity
                            // 5.
                            agv = Settings.GetAGVLocationList().Where(a => a.location == taskMst.CN_S_END_BIT).First();
                            if (agv != null)
                            {
                                maxStackingNum = agv.quantity;
                                CMMLog.Info(string.Format("包装补空，终点{0}站点个数：{1}", taskMst.CN_S_END_BIT, maxStackingNum));
                                emptyPoint = MongoDBSingleton.Instance.FindOne<PLCControl.BZEmptyPoint>(Query.EQ("Bit", taskMst.CN_S_END_BIT), "BZEmptyPoint");
                                if (emptyPoint != null)
                                {
                                    MongoDBSingleton.Instance.Update<PLCControl.BZEmptyPoint>(Query.EQ("Bit", taskMst.CN_S_END_BIT), Update.Set("Quantity", maxStackingNum));
                                }
                                else
                                {
                                    MongoDBSingleton.Instance.Insert<PLCControl.BZEmptyPoint>(new PLCControl.BZEmptyPoint() { Bit = taskMst.CN_S_END_BIT, Quantity = maxStackingNum });
                                }
                            }



                        }
                        #endregion

                        #region 打包下线
                        if (taskMst.CN_S_BUSS_TYPE.Contains("打包下线"))
                        {
                            // The connection record for the start bit carries timeCuo, which must
                            // hold decimal digits for the int.Parse on the timestamp lookup.
                            ConnectingBits connInfo = MongoDBSingleton.Instance.FindOne<ConnectingBits>(Query.EQ("Bit", taskMst.CN_S_START_BIT), "ConnectingBits");
                            if (connInfo != null)
                            {
                                CMMLog.Info("connInfo:" + connInfo.timeCuo);
                                MESHelper.TimeCuoInfoCom tcInfo = MongoDBSingleton.Instance.FindOne<MESHelper.TimeCuoInfoCom>(Query.EQ("timeStamp", int.Parse(connInfo.timeCuo)), "TimeCuoInfoCom");
                                if (tcInfo != null)
                                {
                                    // BusinessDate is read as eight digits YYYYMMDD and
                                    // reformatted as YYYY-MM-DD. Texts shorter than six characters
                                    // make Substring throw.
                                    string pdate = tcInfo.BusinessDate.Substring(0, 4) + "-" + tcInfo.BusinessDate.Substring(4, 2) + "-" + tcInfo.BusinessDate.Substring(6);
                                    CMMLog.Info("date:" + pdate);
                                    // The stock number defaults to CK004 and becomes CK007 for the
                                    // two listed batch numbers.
                                    string FStockNumber = "CK004";
                                    if (tcInfo.batchNumber == "GEM-6A-5" || tcInfo.batchNumber == "GEM-4A-5")
                                    {
                                        FStockNumber = "CK007";
                                    }
                                    string FDept = "G02000501";
                                    // The department code changes only when the type text contains
                                    // 一号厂房.
                                    if (taskMst.CN_S_BUSS_TYPE.Contains("一号厂房")) FDept = "G02001106";

                                    // The logged statement shows the raw values. The executed
                                    // statement below runs text fields through SqlText first.
                                    CMMLog.Info(string.Format("INSERT INTO T_JY_BARCODESync (FBarCode, FBarCodeRule,FMaterialNumber,FCreateOrgNumber,FLot,FUnit,FQty,FStockNumber,FDept,FBillDate,F_JY_CZZ,FOpStatus) VALUES ('{0}','01','{1}','02','{2}','{3}','{4}','{5}','{6}','{7}','{8}','0')",
                                        tcInfo.barcode, tcInfo.materialCode, tcInfo.batchNumber, tcInfo.measurementUnit, tcInfo.totalWeight / 100, FStockNumber, FDept, pdate, tcInfo.employeeId));
                                    // Text fields are quote-escaped by SqlText. FStockNumber and
                                    // FDept are constants here. FQty is totalWeight divided by
                                    // 100. FBarCodeRule, FCreateOrgNumber and FOpStatus are fixed
                                    // literals.
                                    new SqlHelper<object>().ExecuteSql(string.Format(" INSERT INTO T_JY_BARCODESync (FBarCode, FBarCodeRule,FMaterialNumber,FCreateOrgNumber,FLot,FUnit,FQty,FStockNumber,FDept,FBillDate,F_JY_CZZ,FOpStatus) VALUES ('{0}','01','{1}','02','{2}','{3}','{4}','{5}','{6}','{7}','{8}','0')",
                                        SqlText(tcInfo.barcode), SqlText(tcInfo.materialCode), SqlText(tcInfo.batchNumber), SqlText(tcInfo.measurementUnit), tcInfo.totalWeight / 100, FStockNumber, FDept, SqlText(pdate), SqlText(tcInfo.employeeId)), false);

                                    // The consumed timestamp record is removed after the insert,
                                    // so each record leads to at most one insert through this
                                    // path.
                                    MongoDBSingleton.Instance.Remove<MESHelper.TimeCuoInfoCom>(Query.EQ("_id", tcInfo._id), RemoveFlags.Single);

                                    // Clearing timeCuo unlinks the connection bit from the
                                    // consumed record.
                                    MongoDBSingleton.Instance.Update<ConnectingBits>(Query.EQ("_id", connInfo._id), Update.Set("timeCuo", ""));
                                }
                            }

                        }
                        #endregion
                        // Every type reaches this WMS notice on code 6, after any type-specific
                        // step above.
                        WMSHelper.ExecuteState(taskMst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");
                        #endregion
                    }

                    // Code 2, task finished. For elevator pick-up, the linked elevator record
                    // supplies the WMS task and source numbers, and that record is then removed.
                    if (action.CN_N_ACTION_CODE == 2)
                    {
                        #region 完成任务
                        CMMLog.Info("完成任务处理：收到2信号之后特殊任务类型处理：任务号：" + taskMst.CN_S_TASK_NO + ",任务类型：" + taskMst.CN_S_BUSS_TYPE);
                        if (taskMst.CN_S_BUSS_TYPE == "电梯取货")
                        {
                            // Elevator records are keyed by the task's source number, not its own
                            // task number.
                            ProcessHelper.ElevatorTask task = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", taskMst.CN_S_SOURCE_NO), "ElevatorTask");

                            if (task != null)
                            {
                                AMSHelper.SetStatus(task.wmsTaskNo, 1, "2", action.CN_S_DEVICE_CODE, true);
                                WMSHelper.ExecuteState(task.wmsSourceNo, action.CN_N_ACTION_CODE, "");
                                MongoDBSingleton.Instance.Remove<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", taskMst.CN_S_SOURCE_NO), RemoveFlags.Single);
                            }
                        }
                        // Same exclusion as for codes 1 and 7: elevator and 包装取料 types are not
                        // reported to WMS here.
                        if (taskMst.CN_S_BUSS_TYPE != "电梯取货" && taskMst.CN_S_BUSS_TYPE != "电梯卸货" && !taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                            WMSHelper.ExecuteState(taskMst.CN_S_SOURCE_NO, action.CN_N_ACTION_CODE, "");

                        // Substring test, as in the cancel block, with an empty start bit.
                        if (taskMst.CN_S_BUSS_TYPE.Contains("包装补空"))
                            PLCControl.PickUpBlankComplete(taskMst.CN_S_END_BIT, "");
                        // The task is deleted last. The vehicle channel region below still uses the
                        // task read here.
                        iCallTask.DeleteTask(taskMst.CN_S_TASK_NO);
                        #endregion

                    }
                }
            }
            #endregion
            #region 申请离站 到达目的点 小车完成 执行任务(小车状态通道)
            // Mirrors vehicle progress into controller registers. Codes 1 and 2 write 1 and 0 to
            // writeAddr + 5, and codes 4 and 6 write 1 and 0 to writeAddr + 6. For example,
            // writeAddr 40 uses registers 45 and 46.
            if (action.CN_N_ACTION_CODE == 1 ||
             action.CN_N_ACTION_CODE == 2 ||
             action.CN_N_ACTION_CODE == 4||
             action.CN_N_ACTION_CODE == 6)   //小车通道状态处理程序
            {
                WorkFlowAction.TrackLog(action.CN_S_TASK_NO, 1, action.CN_N_ACTION_CODE, "", "", "", "", 0, 0, 0);
                // If the lookup misses, the copy loaded by the interaction block is used. This
                // lets a code-2 task that was just deleted still reach its register write.
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO) ?? taskMst;
                CMMLog.Info("小车状态写入通道处理开始");
                if (taskMst != null)
                {
                    CMMLog.Info("车号：" + taskMst.CN_S_ForkliftNo);
                    // The first enabled entry whose AgvNo equals the task's forklift number is
                    // used.
                    Settings.AGVState AgvState = Settings.GetAGVStateList().Where(a => a.AgvNo == taskMst.CN_S_ForkliftNo && a.enable == 1).FirstOrDefault();
                    if (AgvState != null)
                    {
                        if (action.CN_N_ACTION_CODE == 1)
                        {
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { host = AgvState.ip, port = AgvState.port, addr = AgvState.writeAddr + 5, data = 1 }, "");
                            CMMLog.Info(string.Format("在通道{0}中写入1，ip：{1}，端口：{2}", AgvState.writeAddr + 5, AgvState.ip, AgvState.port));
                        }
                        if (action.CN_N_ACTION_CODE == 2)
                        {
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { host = AgvState.ip, port = AgvState.port, addr = AgvState.writeAddr + 5, data =0}, "");
                            CMMLog.Info(string.Format("在通道{0}中写入0，ip：{1}，端口：{2}", AgvState.writeAddr + 5, AgvState.ip, AgvState.port));
                        }
                        if (action.CN_N_ACTION_CODE == 4)
                        {
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { host = AgvState.ip, port = AgvState.port, addr = AgvState.writeAddr + 6, data = 1 }, "");
                            CMMLog.Info(string.Format("在通道{0}中写入1，ip：{1}，端口：{2}", AgvState.writeAddr + 6, AgvState.ip, AgvState.port));
                        }
                        if (action.CN_N_ACTION_CODE == 6)
                        {
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { host = AgvState.ip, port = AgvState.port, addr = AgvState.writeAddr + 6, data = 0}, "");
                            CMMLog.Info(string.Format("在通道{0}中写入1，ip：{1}，端口：{2}", AgvState.writeAddr + 6, AgvState.ip, AgvState.port));
                        }
                    }
                    else
                        CMMLog.Info("小车" + taskMst.CN_S_ForkliftNo + "信号未配置");
                }
            }
            #endregion
            #region 起点安全对接1012
            // Start-side docking for 1012, 1312 and also code 4. Listed business types go to the
            // normal door handler, and elevator pick-up goes to the elevator door handler.
            if (action.CN_N_ACTION_CODE == 1012||
                action.CN_N_ACTION_CODE == 4||
                action.CN_N_ACTION_CODE == 1312
              )
            {
                CMMLog.Info(string.Format("起点安全对接:收到信号：{0},任务号：{1}，开始根据任务号查询主表中对应数据！",action.CN_N_ACTION_CODE,action.CN_S_TASK_NO));
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
 
                if (taskMst != null)
                {
                    CMMLog.Info(string.Format("起点安全对接：收到任务号：{0},任务类型：{1},任务信号：{2}", taskMst.CN_S_TASK_NO, taskMst.CN_S_BUSS_TYPE, action.CN_N_ACTION_CODE));

                    #region 门1、正常门交互
                    // Substring tests, so any type containing one of these texts takes the
                    // normal-door path with the raw action code.
                    if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料") ||
                     taskMst.CN_S_BUSS_TYPE.Contains("复称入缓存架") ||
                     taskMst.CN_S_BUSS_TYPE.Contains("复称入缓存架NG") ||
                     taskMst.CN_S_BUSS_TYPE.Contains("缓存架入叠托") ||
                     taskMst.CN_S_BUSS_TYPE.Contains("叠盘下线") ||
                     taskMst.CN_S_BUSS_TYPE.Contains("打包下线")
                   )
                    {
                        CMMLog.Info(string.Format("起点安全对接：即将进入任务流程：{0},状态号为:{1}" ,taskMst.CN_S_BUSS_TYPE,action.CN_N_ACTION_CODE));
                        ProcessHelper.StartPickUpDoorSafe(taskMst, action.CN_N_ACTION_CODE);
                    }

                    #endregion

                    #region 门2、2个电梯门相关交互
                    else if (taskMst.CN_S_BUSS_TYPE == "电梯卸货" || taskMst.CN_S_BUSS_TYPE == "电梯取货" || taskMst.CN_S_BUSS_TYPE == "满托转运")
                    {
                        //电梯取货
                        if (taskMst.CN_S_BUSS_TYPE == "电梯取货" && action.CN_N_ACTION_CODE != 1012)
                        {
                            // Code 1012 is skipped for elevator pick-up. Code 1312 is passed on as
                            // 1012, and code 4 as 4.
                            ProcessHelper.OperateDoor(taskMst, action.CN_N_ACTION_CODE == 1312 ? 1012 : 4);
                        }
                    }
                }
                #endregion
            }
            #endregion

            #region 缓存架取满请求 或者包装线卸货请求 或者包装线下线请求


            #region 请求取货1112或者请求卸货1212

            #region dabao
            // Pick-up and unload requests are acted on only for 包装取料 tasks.
            if (action.CN_N_ACTION_CODE == 1112 ||
                action.CN_N_ACTION_CODE == 1212
                )
            {
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                    {
                        ProcessHelper.PickupAndUnload(taskMst, action.CN_N_ACTION_CODE);
                    }
                }

            }
            #endregion
            #endregion

            #region 缓存架叠包NG  写入当前缓存架起点位对应寄存器

            // Code 8 applies only to cache-to-stack tasks.
            if (action.CN_N_ACTION_CODE == 8)
            {
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    // The controller is found by the task's start bit.
                    Settings.PlcInfo stackPlc = Settings.GetPlcInfo().Where(a => a.location == taskMst.CN_S_START_BIT).FirstOrDefault();

                    if (taskMst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                    {
                        CMMLog.Debug("缓存架入叠托NG：TaskNo:" + action.CN_S_TASK_NO + ",叠包NG写入值4。");
                        PLCControl.CacheStackingMouth8(stackPlc);
                    }
                }
            }
            #endregion

            #endregion

            #region 终点安全对接1013

            // End-side docking for 1013, 1312 and code 6. Code 1312 therefore also runs the
            // start-side block above in the same call.
            if (action.CN_N_ACTION_CODE == 1013 ||
                action.CN_N_ACTION_CODE == 6 ||
                action.CN_N_ACTION_CODE == 1312
               )
            {
                CMMLog.Info(string.Format("终点安全对接:收到信号：{0},任务号：{1}，开始根据任务号查询主表中对应数据！", action.CN_N_ACTION_CODE,action.CN_S_TASK_NO));
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    CMMLog.Info(string.Format("终点安全对接：收到任务号：{0},任务类型：{1},任务信号：{2}", taskMst.CN_S_TASK_NO,taskMst.CN_S_BUSS_TYPE,action.CN_N_ACTION_CODE));
                    #region 门1、正常门交互
                    if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料") ||
                        taskMst.CN_S_BUSS_TYPE.Contains("复称入缓存架") ||
                        taskMst.CN_S_BUSS_TYPE.Contains("缓存架入叠托") ||
                        taskMst.CN_S_BUSS_TYPE == "包装线补空" ||
                        taskMst.CN_S_BUSS_TYPE.Contains("拆盘补空") )
                    {
                        // The normal door handler receives the raw action code.
                        ProcessHelper.EndPickUpDoorSafe(taskMst, action.CN_N_ACTION_CODE);
                    }

                    #endregion

                    #region 门2.2个电梯门相关交互
                    // Only elevator unload has handling. For elevator pick-up the branch is empty,
                    // and 满托转运 matches no inner branch.
                    if (taskMst.CN_S_BUSS_TYPE == "电梯卸货" || taskMst.CN_S_BUSS_TYPE == "电梯取货" || taskMst.CN_S_BUSS_TYPE == "满托转运")
                    {


                        //电梯取货
                        if (taskMst.CN_S_BUSS_TYPE == "电梯取货"  && action.CN_N_ACTION_CODE != 1312)
                        {

                        }
                        //电梯卸货
                        else if (taskMst.CN_S_BUSS_TYPE == "电梯卸货")
                        {
                            CMMLog.Info(string.Format("终点安全对接:电梯卸货:收到信号{0}" , action.CN_N_ACTION_CODE));
                            // Elevator unload reacts to 1312 and 6.
                            if (action.CN_N_ACTION_CODE == 1312 ||
                                action.CN_N_ACTION_CODE == 6)
                            {

                                ProcessHelper.ElevatorTask task = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", taskMst.CN_S_SOURCE_NO), "ElevatorTask");

                                CMMLog.Info("终点安全对接:电梯卸货:taskno:" + taskMst.CN_S_TASK_NO + "，occupy:" + task.occupy);

                                // An empty occupy means no elevator is assigned yet, so one is
                                // allocated from the start bit. Otherwise the door service runs
                                // with the raw code.
                                if (task.occupy == "")
                                {
                                    //获取电梯点位
                                    string elebit = PLCControl.ElevatorTaskBit(taskMst.CN_S_START_BIT);
                                    CMMLog.Info("终点安全对接:电梯卸货:获取电梯点位elebit" + elebit);
                                    // ElevatorTaskBit returns "0" when no elevator is free.
                                    // Nothing else changes in that case.
                                    if (elebit == "0")
                                    {
                                        CMMLog.Info("终点安全对接:电梯卸货:当前无电梯可以使用！");
                                        Console.WriteLine("终点安全对接:电梯卸货:当前无电梯可以使用！");
                                    }
                                    else
                                    {

                                        ProcessHelper.ElevatorTask task01 = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", taskMst.CN_S_SOURCE_NO), "ElevatorTask");
                                        // The chosen elevator point is stored in the task's Ext3.
                                        MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", taskMst._id), Update.Set("Ext3", elebit));
                                        //修改电梯派梯的数据 
                                        string endBit02 = PLCControl.ElevatorTaskBit02(elebit);
                                        // The elevator record is re-keyed to the WMS task number
                                        // plus "_1" (for example, W1 becomes W1_1). It also gets
                                        // endBit02, and both occupy and endBit are set to the
                                        // chosen point.
                                        MongoDBSingleton.Instance.Update<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", task01.taskNo), Update.Set("taskNo", task01.wmsTaskNo + "_1").Set("endBit02", endBit02).Set("occupy", elebit).Set("endBit", elebit));

                                        CMMLog.Info("终点安全对接:电梯卸货:elebit:" + elebit);
                                        // Passes the record's start floor together with the chosen
                                        // elevator point.
                                        PLCControl.ElevatorTaskFloor(task01.startFloor, elebit);

                                    }
                                }
                                else
                                {
                                    CMMLog.Info("终点安全对接:电梯卸货:电梯occupy占用字段不为空，进入电梯开门关门服务！");
                                    ProcessHelper.OperateDoor(taskMst, action.CN_N_ACTION_CODE);
                                }
                            }
                        }
                    }
                    #endregion
                }
            }
            #endregion

            #region 缓存架叠盘满送走后，复位，下一轮叠盘开始
            // Reset after a full stack leaves. Only 包装取料 tasks are handled, through
            // DiscRemoverEmptySupport.
            if (action.CN_N_ACTION_CODE == 1113 || action.CN_N_ACTION_CODE == 1213)
            {
                taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                if (taskMst != null)
                {
                    //非缓存架上架，包装取料为安卓机上架
                    if (taskMst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        ProcessHelper.DiscRemoverEmptySupport(taskMst, action.CN_N_ACTION_CODE);
                }
            }
            #endregion

            #region  拍照扫码 1313
            if (action.CN_N_ACTION_CODE == 1313)
            {
                TN_I_TASK_MST _taskMST = iCallTask.FindTask(action.CN_S_TASK_NO);
                // The controller is matched by the end bit; a task that is gone has none.
                Settings.PlcInfo plc = _taskMST == null ? null : Settings.GetPlcInfo().Where(a => a.location == _taskMST.CN_S_END_BIT).FirstOrDefault();
 
                if (plc != null)
                {
                    // Passes the matched controller's device type together with the task number.
                    PLCControl.CacheStackingMouth1313(plc.deviceType, _taskMST.CN_S_TASK_NO);
                }
            }
            #endregion

            #region 27.送信号开门
            // Door open and close. The controller is matched by its Extend field against the door
            // number in Ext2, and only enabled controllers qualify.
            if ((action.CN_N_ACTION_CODE == 1023) || action.CN_N_ACTION_CODE == 1025)
            {
                CMMLog.Info(string.Format("收到信号{0},门号：{1}", action.CN_N_ACTION_CODE, action.Ext2));
                Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.Extend == action.Ext2 && a.enable == 1).FirstOrDefault();
                if (plc != null)
                {
                    // Register I/O failures are logged, not rethrown, so the remaining blocks and
                    // the return still run.
                    try
                    {
                        if (action.CN_N_ACTION_CODE == 1023)
                        {
                            //写开门命令
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { addr = plc.writeAddr, host = plc.ip, port = plc.port, data = 1 }, "");
                            CMMLog.Debug(string.Format("DoorSafe：写入ip:{0},端口：{1}，通道：{2}里面数据为:1.", plc.ip, plc.port, plc.writeAddr));

                            //检测门是否开启成功
                            OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel() { dataNum = 2, addr = plc.readAddr, host = plc.ip, port = plc.port });
                            // The state is read straight after the write, with no wait. Two
                            // registers are read starting at readAddr.
                            CMMLog.Debug(string.Format(   "DoorSafe：读取ip:{0},端口：{1}，通道{2}里面数据为{3}.", plc.ip, plc.port, plc.readAddr + 1, JsonConvert.SerializeObject(readRes)));


                            if (readRes != null && readRes.errCode == 0 )
                            {
                                // The traffic rule for the door runs only when both registers read
                                // 1. Any other reading ends the call's door handling without a
                                // retry.
                                if(readRes.result[0] == 1 && readRes.result[1] ==1)
                                {
                                    CMMLog.Info("电动门已经打开，门号：" + action.Ext2);
                                    //1020交通规则
                                  TSHelper.Traffic(action.Ext2);
                                }
                                
                            }
                            
                        }
                        else if (action.CN_N_ACTION_CODE == 1025)
                        {
                            //写关门命令
                            OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel() { addr = plc.writeAddr, host = plc.ip, port = plc.port, data = 2 }, "");
                            // Code 1025 writes 2 to the same register that code 1023 sets to 1,
                            // and reads nothing back.
                            CMMLog.Debug(string.Format("DoorSafe：写入ip:{0},端口：{1}，通道：{2}里面数据为:2.", plc.ip, plc.port, plc.writeAddr));
                        }
                    }
                    catch (Exception ex)
                    {
                        CMMLog.Info("DoorSafe err：" + ex.Message);
                    }

                }
                else
                    CMMLog.Info("门号为【" + action.Ext2 + "】的门为在配置文件配置或者未启用");
            }

            #endregion

            #region 1024.一号厂房叠盘下线安全对接
            if (action.CN_N_ACTION_CODE == 1024)
            {
                CMMLog.Info(string.Format("安全对接:收到信号：{0},任务号：{1}，开始根据任务号查询主表中对应数据！", action.CN_N_ACTION_CODE, action.CN_S_TASK_NO));
                // The task is picked by business type, not by the action's task number, so the
                // first stored 一号厂房叠盘下线 task is used. The action's task number only appears in the
                // log.
                taskMst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_BUSS_TYPE", "一号厂房叠盘下线"), "TN_I_TASK_MST");
                if (taskMst != null)
                {
                    if (taskMst.CN_S_BUSS_TYPE == "一号厂房叠盘下线")
                    {
                        // The controller is matched by the task's start bit.
                        Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.location == taskMst.CN_S_START_BIT).FirstOrDefault();
                        if (plc != null)
                        {
                            PLCControl.PalletStacker1024(plc, taskMst.CN_S_TASK_NO);
                        }
                    }
                }
            }
            #endregion


            // Only code 1027 changes the returned value.
            return result;
        }
        /// <summary>
        /// Tracks each vehicle's running and loaded state in the AGV_STATE collection, keyed by the
        /// action's device code. Codes 1 and 2 set agvState to 1 and 0, and codes 4 and 6 set
        /// haveItem to 1 and 0.
        /// </summary>
        internal void writeAGVState(TN_I_TASK_DTL_ACTION action)
        {
            if (action.CN_N_ACTION_CODE == 1 || action.CN_N_ACTION_CODE == 2 || action.CN_N_ACTION_CODE == 4|| action.CN_N_ACTION_CODE == 6)
            {
                TN_I_TASK_MST taskMst = iCallTask.FindTask(action.CN_S_TASK_NO);
                CMMLog.Info("小车状态写入通道处理开始");
                // The task must exist for AGV_STATE to change, although the update keys on the
                // action's device code, not on the task.
                if (taskMst != null)
                {
                    CMMLog.Info("车号：" + action.CN_S_DEVICE_CODE);
                    ApiHelper.AGV_STATE agv_State = MongoDBSingleton.Instance.FindOne<ApiHelper.AGV_STATE>(Query.EQ("forkliftNo", action.CN_S_DEVICE_CODE), "AGV_STATE");
                    if (agv_State != null)
                    {
                        if (action.CN_N_ACTION_CODE == 1)
                        {
                            MongoDBSingleton.Instance.Update<ApiHelper.AGV_STATE>(Query.EQ("forkliftNo", action.CN_S_DEVICE_CODE), Update.Set("agvState", 1));
                        }
                        if (action.CN_N_ACTION_CODE == 2)
                        {
                            MongoDBSingleton.Instance.Update<ApiHelper.AGV_STATE>(Query.EQ("forkliftNo", action.CN_S_DEVICE_CODE), Update.Set("agvState", 0));
                        }
                        if (action.CN_N_ACTION_CODE == 4)
                        {
                            MongoDBSingleton.Instance.Update<ApiHelper.AGV_STATE>(Query.EQ("forkliftNo", action.CN_S_DEVICE_CODE), Update.Set("haveItem", 1));
                        }
                        if (action.CN_N_ACTION_CODE == 6)
                        {
                            MongoDBSingleton.Instance.Update<ApiHelper.AGV_STATE>(Query.EQ("forkliftNo", action.CN_S_DEVICE_CODE), Update.Set("haveItem", 0));
                        }
                    }
                    else
                        CMMLog.Info("未在中间表查询到该车号的数据，车号：" + action.CN_S_DEVICE_CODE);
                }
                // Runs for codes 1, 2, 4 and 6 even when the task or the vehicle record is
                // missing.
                PLCControl.writeAGVInfo(action.CN_S_DEVICE_CODE);
            }
        }

        /// <summary>
        /// Doubles single quotes for use inside quoted SQL text, so a'b becomes a''b. Null stays
        /// null, and string.Format renders it as an empty string, which gives '' in the statement.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        #endregion
        #region 智搬信号

        public void HangChaAGVEvent(HangChaAGV _hangChaAGV)
        {

        }

        public void HangChaAGVEvent(List<HangChaAGV> agvs)
        {

        }
        #endregion

        /// <summary>
        /// Stored link between a location bit and a timestamp. Bit is matched against a task's
        /// start bit. timeCuo holds the numeric text used to find the matching TimeCuoInfoCom
        /// record, and it is cleared after the packing insert.
        /// </summary>
        public class ConnectingBits
        {
            public ObjectId _id { get; set; }
            public string Bit { get; set; }
            public string timeCuo { get; set; }
        }


    }
}
