/*
 * Links the task records in the MongoDB collection TN_I_TASK_MST to AGV dispatch, PLC signalling
 * and the elevator, tray and charging side tables. The free-bit checks look up tasks by start or
 * end bit. SendTask builds the XML order for the AGV web service and records the resulting status.
 * The door-safe handlers map numbered AGV action codes to PLCControl calls chosen by business
 * type. Intercept, CheckElevatorTask, OperateDoor and the cancel and complete handlers move an
 * elevator job through the ElevatorTask table, renaming its taskNo with _1 and _2 suffixes as each
 * leg is created. AGVBatteryTime uses the MarginAGV table to send at most one charge task per
 * charging group inside a configured time window.
 */
using Bridedex.obroMex.AGVWebService;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.Model.AMS;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Bridedex.obroMex.JalbeTix.Settings;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Holds only static helpers, so the two static fields below are shared by every caller.
    /// </summary>
    public class ProcessHelper
    {

        /// <summary>
        /// Within this class it is used only by TaskCancel, to cancel and then delete the parent
        /// task of an elevator job.
        /// </summary>
        private static ICallTaskProcessing callTaskProcessing = new ICallTaskProcessing();

        private static WebApiHelper webApiHelper = new WebApiHelper();

        /// <summary>
        /// Read once from Settings.BatteryTime when the type is initialized. AGVBatteryTime appends
        /// it to today's date, so it must be a time of day that Convert.ToDateTime can parse, for
        /// example "08:30".
        /// </summary>
        public static string battery = BatteryTime;

        /// <summary>
        /// A start bit is free when no task uses it as its start, or when every such task passes
        /// ExistsTrackLogs with arguments 1 and 4. The first task that fails the check makes the
        /// result false. For example, with two tasks on the bit where the first passes and the
        /// second fails, the result is false.
        /// </summary>
        public static bool CheckStartFree(string bit)
        {
            bool isFree = false;

            List<TN_I_TASK_MST> mstlist = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.EQ("CN_S_START_BIT", bit), "TN_I_TASK_MST");
            if (mstlist.Count == 0)
                isFree = true;
            else
            {
                // The empty list was handled above. Starting at true means the loop only has to
                // find one blocking task to flip the result.
                isFree = true;
                for (int i = 0; i < mstlist.Count; i++)
                {
                    if (!WorkFlowAction.ExistsTrackLogs(mstlist[i].CN_S_TASK_NO, 1, 4))
                    {
                        isFree = false;
                        break;
                    }
                }
            }

            return isFree;
        }

        /// <summary>
        /// 检查空闲信号是否为空
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static bool CheckStartFreeTwo(string bit)
        {
            bool isFree = false;

            // Applies the same rule as CheckStartFree: the bit stays busy while any task that
            // starts there fails the code 4 track-log check.
            List<TN_I_TASK_MST> mstlist = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.EQ("CN_S_START_BIT", bit), "TN_I_TASK_MST");
            if (mstlist.Count == 0)
                isFree = true;
            else
            {
                isFree = true;
                for (int i = 0; i < mstlist.Count; i++)
                {
                    if (!WorkFlowAction.ExistsTrackLogs(mstlist[i].CN_S_TASK_NO, 1, 4))
                    {
                        isFree = false;
                        break;
                    }
                }
            }

            return isFree;
        }

        /// <summary>
        /// 检查起点上料位是否为空
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static bool PickUpStartFree(string bit)
        {
            bool isFree = false;

            // Applies the same start-bit rule and the same code 4 check as the two methods above.
            List<TN_I_TASK_MST> mstlist = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.EQ("CN_S_START_BIT", bit), "TN_I_TASK_MST");
            if (mstlist.Count == 0)
                isFree = true;
            else
            {
                isFree = true;
                for (int i = 0; i < mstlist.Count; i++)
                {
                    if (!WorkFlowAction.ExistsTrackLogs(mstlist[i].CN_S_TASK_NO, 1, 4))
                    {
                        isFree = false;
                        break;
                    }
                }
            }

            return isFree;
        }

        /// <summary>
        /// 检查上料位为空
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static bool PickUpEndFree(string bit)
        {
            bool isFree = false;

            // Matches tasks by end bit rather than start bit and checks code 6 instead of 4. A
            // task therefore keeps its destination busy until its code 6 log exists.
            List<TN_I_TASK_MST> mstlist = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.EQ("CN_S_END_BIT", bit), "TN_I_TASK_MST");
            if (mstlist.Count == 0)
                isFree = true;
            else
            {
                isFree = true;
                for (int i = 0; i < mstlist.Count; i++)
                {
                    if (!WorkFlowAction.ExistsTrackLogs(mstlist[i].CN_S_TASK_NO, 1, 6))
                    {
                        isFree = false;
                        break;
                    }
                }
            }

            return isFree;
        }

        internal static bool CheckEndFree(string bit)
        {
            // Stricter than the track-log checks. Any task record with this end bit makes the bit
            // busy, whatever logs it has, and only a count of zero counts as free.
            return MongoDBSingleton.Instance.FindCount<TN_I_TASK_MST>(Query.EQ("CN_S_END_BIT", bit), "TN_I_TASK_MST") == 0;
        }

        /// <summary>
        /// WCS任务直接下发给AGV
        /// </summary>
        /// <param name="mst"></param>
        internal static void SendTask(TN_I_TASK_MST mst)
        {
            // Only tasks in state "未执行" or "待推送" are sent. Any other state, such as "已推送" written
            // after a successful push, makes the call do nothing, so a pushed task is not sent a
            // second time.
            if ((mst.CN_S_STATUS == "未执行" || mst.CN_S_STATUS == "待推送"))
            {
                StringBuilder errResult1 = new StringBuilder();
                //组装 HosttoAgv 调用接口的参数
                MongoTN_AB_STOCK_LOCATION fromLocationInfo = StockInstance.Instance.GetLocationInfoTwo(mst.CN_S_START_BIT), toLocationInfo = StockInstance.Instance.GetLocationInfoTwo(mst.CN_S_END_BIT);
                // Both floors start at "1", and only the reweigh-to-cache branch below changes
                // fromFloor. agvLocation -1 means there is no override, and the code after try
                // then uses the start location's AGV location instead.
                string fromFloor = "1", toFloor = "1";
                int agvLocation = -1;
                CMMLog.Info($"任务推送：货位编码：起点信息:{JsonConvert.SerializeObject(fromLocationInfo)},终点信息:{JsonConvert.SerializeObject(toLocationInfo)}" +
                    $"；任务信息：{JsonConvert.SerializeObject(mst)}");

                // This uses Contains, so any type that includes this text also takes the branch.
                // The sendBit entry must match both the full type string and the start bit
                // exactly. A match overwrites the start AGV location only on this in-memory
                // object.
                if (mst.CN_S_BUSS_TYPE.Contains("复称入缓存架"))
                {
                    CMMLog.Info($"任务推送特殊任务处理-复称入缓存架：任务号：{mst.CN_S_TASK_NO},准备获取 sendBit 配置数据。备注：此任务类型仅获取起点。");

                    Settings.SendBit model = Settings.GetSendBit().Where(a => a.taskType == mst.CN_S_BUSS_TYPE && a.bit == mst.CN_S_START_BIT).FirstOrDefault();
                    if (model != null)
                    {
                        fromLocationInfo.CN_N_AGV_LOCATION = model.agv;
                        fromFloor = string.IsNullOrEmpty(model.floor) ? "1" : model.floor;
                        CMMLog.Info($"任务推送特殊任务处理-复称入缓存架-成功：获取数据成功，获取后的点位：{fromLocationInfo.CN_N_AGV_LOCATION},FRow 参数：{fromFloor}");
                    }
                    else
                        CMMLog.Info("任务推送特殊任务处理-复称入缓存架-失败：未获取到 settings 配置文件中的相关数据，请根据日志提供的相关数据对比 sendBit 配置数据。");
                }

                // This uses exact equality. The AGV site comes from the AGVLocation entry for the
                // start bit, indexed by the BZEmptyPoint quantity minus one: Quantity 2 selects
                // Site[1]. If either lookup misses, agvLocation stays -1.
                if (mst.CN_S_BUSS_TYPE == "包装线补空")
                {
                    CMMLog.Info($"任务推送特殊任务处理-包装线补空：任务号：{mst.CN_S_TASK_NO},准备获取 AGVLocationList 配置数据。备注：此任务类型仅获取起点。");

                    Settings.AGVLocation model = Settings.GetAGVLocationList().Where(a => a.location == mst.CN_S_START_BIT).FirstOrDefault();
                    if (model != null)
                    {
                        PLCControl.BZEmptyPoint emptyPoint = MongoDBSingleton.Instance.FindOne<PLCControl.BZEmptyPoint>(Query.EQ("Bit", mst.CN_S_START_BIT), "BZEmptyPoint");
                        if (emptyPoint != null)
                        { agvLocation = model.Site[emptyPoint.Quantity - 1]; }
                    }
                }

                // Any exception from here on resets the task to "未执行" and writes a failed track
                // log, so a later pass can send it again.
                try
                {
                    agvLocation = agvLocation == -1 ? fromLocationInfo.CN_N_AGV_LOCATION : agvLocation;
                    // Pri is the task priority, From and To are AGV locations, No is the task
                    // number with "_1" appended, and FRow/TRow are the floors. For example, task
                    // T100 with priority 5 going from 12 to 34 gives No='T100_1' From='12' To='34'
                    // FRow='1' TRow='1'.
                    string sendData = string.Format("<Req><Order  TS='1'  Pri='{0}' From='{1}' To='{2}'  No='{3}_1' Ext1='1' Ext2='CALLADDAGV'  Ext3='' FRow='{4}' TRow='{5}'/></Req>"
                        , mst.CN_N_PRIORITY, agvLocation, toLocationInfo.CN_N_AGV_LOCATION, mst.CN_S_TASK_NO, fromFloor, toFloor);

                    CMMLog.Info($"任务推送：下发 Hosttoagv 数据：{sendData}.");

                    // Equipment "1" is the AMS endpoint that receives the order. When it is not
                    // found, the method only writes a log, and the task status is left as it was.
                    var ams = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
                    if (ams != null)
                    {
                        //发出任务
                        var result = ams._WebServiceInstance.Invoke("AddNewOrder", new object[] { sendData });

                        string xmlResult = string.Empty;
                        int iRet = -1;
                        // A null reply keeps iRet at -1, which falls into the else branch below.
                        if (result != null)
                            iRet = AGVHelper.Instance.AGVXmlResult((string)result, ref xmlResult);

                        string strErr = "WCS To AGV send task; errcode=" + iRet + "！data=" + errResult1.ToString() + ";url=" + ams.WebUrl;

                        CMMLog.Info($"任务推送：接收 Hosttoagv 数据：{strErr}.");
                        // Codes 604 and 99999 count as a refused push: the task goes back to "未执行"
                        // so it can be retried, and a failure track log is written.
                        if (iRet == 604 || iRet == 99999)
                        {
                            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_STATUS", "未执行"));
                            AMSHelper.TaskTrackLogMessage(mst.CN_S_TASK_NO, "1", "1027", "AGV任务拦截推送失败", iRet.ToString());
                            Console.WriteLine(mst.CN_S_TASK_NO + ", \"1\", \"1027\", \"AGV任务拦截推送失败\"," + iRet);
                            CMMLog.Info(mst.CN_S_TASK_NO + ", \"1\", \"1027\", \"AGV任务拦截推送失败\"," + iRet);
                        }
                        else
                        {
                            // Only 0 and 50009 change the status to "已推送". Any other code,
                            // including -1, leaves the status unchanged but still writes the
                            // success track log.
                            if (iRet == 0 || iRet == 50009)
                            {
                                MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_STATUS", "已推送"));
                            }
                            AMSHelper.TaskTrackLogMessage(mst.CN_S_TASK_NO, "1", "1027", "AGV任务下达成功", "");
                            Console.WriteLine(mst.CN_S_TASK_NO + "\"1\", \"1027\", \"AGV任务下达成功\"");
                            CMMLog.Info(mst.CN_S_TASK_NO + "\"1\", \"1027\", \"AGV任务下达成功\"");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"WCS To AGV send task fail; ts1 not set in ams work center");
                        CMMLog.Info($"WCS To AGV send task fail; ts1 not set in ams work center");
                    }
                }
                catch (Exception e)
                {
                    MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_STATUS", "未执行"));
                    CMMLog.Error("WCS To AGV send task fail;param=" + mst.CN_S_TASK_NO + ";err=" + e.Message);
                    AMSHelper.TaskTrackLogMessage(mst.CN_S_TASK_NO, "1", "1027", "AGV任务拦截推送失败", "");
                }

            }
        }

        #region DoorSafe
        internal static void EndPickUpDoorSafe(TN_I_TASK_MST mst, int code)
        {
            // Finds the PLC by the task's end bit. Codes 1013 and 6 are the only ones handled
            // here. Several Contains checks can match one business type, and every matching call
            // runs in the order written.
            Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.location == mst.CN_S_END_BIT).FirstOrDefault();

            if (plcInfo != null || mst.CN_S_BUSS_TYPE.Contains("打包下线"))
            {
                CMMLog.Info($"进入{mst.CN_S_BUSS_TYPE}流程{code}的处理");

                //处于包装机口的PLC地址如果1013上报，这要向对应的车体下发发送01信息给包装机
                if (code == 1013)
                {
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.SecondWeightSafe(plcInfo.ip, mst.CN_S_TASK_NO, plcInfo.port);
                    if (mst.CN_S_BUSS_TYPE.Contains("复称入缓存架"))
                        PLCControl.SecondWeightInCache1013(mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                        PLCControl.CacheStackingMouth1013(plcInfo.deviceType, mst.CN_S_TASK_NO);
                    // Exact equality, unlike the Contains checks around it, so only the plain
                    // packing-line-refill type reaches PackingLine.
                    if (mst.CN_S_BUSS_TYPE == "包装线补空")
                        PLCControl.PackingLine(plcInfo.ip, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("拆盘补空"))
                        PLCControl.DiscRemoverReqUnload(plcInfo.deviceType, mst.CN_S_TASK_NO);
                }

                //下料请求完成
                if (code == 6)
                {
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.CheckUpUnloadComplete(plcInfo.ip, mst.CN_S_TASK_NO, mst.CN_S_START_BIT, plcInfo.port);
                    if (mst.CN_S_BUSS_TYPE == "包装线补空")
                    {
                        PLCControl.PackingLineComplete(plcInfo.ip);
                    }
                    if (mst.CN_S_BUSS_TYPE.Contains("拆盘补空"))
                        PLCControl.DiscRemoverUnloadComplete(plcInfo.deviceType, mst.CN_S_TASK_NO);
                }
            }
        }

        /// <summary>
        /// 拆盘补空任务特殊处理
        /// </summary>
        /// <param name="mst"></param>
        /// <param name="code"></param>
        internal static void DiscRemoverEmptySupport(TN_I_TASK_MST mst, int code)
        {
            // Finds the PLC by end bit. Both codes, 1113 and 1213, act only on business types that
            // contain "包装取料". Any other type, or a bit with no configured PLC, does nothing.
            Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.location == mst.CN_S_END_BIT).FirstOrDefault();
            if (plcInfo != null)
            {
                //处于包装机口的PLC地址如果1113上报，这要向对应的车体下发发送11信息给包装机
                if (code == 1113)
                {

                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.CheckUpReqUnload(mst.CN_S_END_BIT, mst.CN_S_TASK_NO);
                }

                //下料请求完成
                if (code == 1213)
                {
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.CheckUpUnloadComplete(plcInfo.ip, mst.CN_S_TASK_NO, mst.CN_S_START_BIT, plcInfo.port);
                }
            }
        }

        internal static void StartPickUpDoorSafe(TN_I_TASK_MST mst, int code)
        {
            // Finds the PLC by start bit and handles codes 1012 and 4. If no PLC is configured for
            // the start bit, the method only logs that the point is unset and sends no signals.
            Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.location == mst.CN_S_START_BIT).FirstOrDefault();
            if (plcInfo != null)
            {
                CMMLog.Info($"进入任务{mst.CN_S_BUSS_TYPE}的流程{code}");

                //调度到包装机口完成，通知AGV和包装机
                if (code == 1012)
                {

                    //传递包装取料工艺
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.PickUpFullDoorUnload(plcInfo.ip, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("复称入缓存架") || mst.CN_S_BUSS_TYPE.Contains("复称入缓存架NG"))
                        PLCControl.SecondWeightInCache1012(plcInfo.ip, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
                        TSHelper.GoToAGV(mst.CN_S_TASK_NO, 10, 1);
                    if (mst.CN_S_BUSS_TYPE.Contains("叠盘下线"))
                        PLCControl.StackingReqUnload(plcInfo.deviceType, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("打包下线"))
                        PLCControl.PackingLineUnload1012(plcInfo.ip, plcInfo.port, mst.CN_S_TASK_NO);
                }

                //对具体任务的完成结束信号
                if (code == 4)
                {
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.PickUpFullDoorComplete(plcInfo.ip, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("复称入缓存架") || mst.CN_S_BUSS_TYPE.Contains("复称入缓存架NG"))
                        PLCControl.SecondWeightInCache4(plcInfo.deviceType, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("叠盘下线"))
                        PLCControl.StackingComplete(plcInfo.deviceType, mst.CN_S_TASK_NO);
                    if (mst.CN_S_BUSS_TYPE.Contains("打包下线"))
                        PLCControl.PackingLineComplete4(plcInfo.ip, plcInfo.port, mst.CN_S_SOURCE_NO);
                    // On code 4, every type except "包装取料" reports state 4 to WMS under its source
                    // number. This includes types that matched none of the branches above.
                    if (!mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        WMSHelper.ExecuteState(mst.CN_S_SOURCE_NO, 4);
                }
            }
            else
                Bridedex.obroMex.Common.CMMLog.Info("点位" + mst.CN_S_START_BIT + "未配置");
        }
        #endregion

        #region insert DB
        internal static void PickupAndUnload(TN_I_TASK_MST mst, int code)
        {
            // Only code 1112 on a "包装取料" task whose start bit has a PLC causes a write. The
            // trailing note puts this one station ahead of the door signals above.
            Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.location == mst.CN_S_START_BIT).FirstOrDefault();
            if (plcInfo != null)
            {
                //调度到打包机口
                if (code == 1112)
                {
                    if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
                        PLCControl.PickUpFullUnload(plcInfo.ip, mst.CN_S_TASK_NO);//提前一个工位开始
                }
            }
        }
        #endregion

        /// <summary>
        /// 拦截处理
        /// </summary>
        /// <param name="mst">wcs任务</param>
        internal static bool Intercept(TN_I_TASK_MST mst)
        {
            // Returns true when the task has been taken over here, either parked in ElevatorTask
            // or retyped through the HuoWeiCode settings. Otherwise it returns false.
            bool isIntercept = false;
            Console.WriteLine("任务拦截处理：执行开始！");
            CMMLog.Info("任务拦截处理：执行开始！");
            //电梯任务不做拦截
            if (mst.CN_S_BUSS_TYPE == "电梯卸货" || mst.CN_S_BUSS_TYPE == "电梯取货")
                return isIntercept;

            // The "满托转运" suffix added to Ext1 marks the task as already intercepted, so a second
            // pass skips this block. The stored row starts at floor 3, ends at floor 1 and has
            // sendFlag 0, so CheckElevatorTask will pick it up. The method returns true even when
            // the row already existed, and in that case it changes nothing.
            if (mst.CN_S_BUSS_TYPE == "满托转运" && !mst.Ext1.Contains("满托转运"))
            {
                //将当前任务信息存入中间表ElevatorTask
                var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(Query.EQ("wmsTaskNo", mst.CN_S_TASK_NO), "ElevatorTask");
                if (doc == null)
                {
                    MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("Ext1", mst.Ext1 + "满托转运").Set("CN_S_STATUS", "执行中"));
                    MongoDBSingleton.Instance.Insert<ElevatorTask>(new ElevatorTask
                    {
                        taskNo = mst.CN_S_TASK_NO,
                        wmsTaskNo = mst.CN_S_TASK_NO,
                        startBit = mst.CN_S_START_BIT,
                        endBit = "",
                        endBit02 = "",
                        wmsEndBit = mst.CN_S_END_BIT,
                        startFloor = 3,
                        endFloor = 1,
                        sendFlag = 0,
                        create = DateTime.Now.ToString(),
                        wmsSourceNo = mst.CN_S_SOURCE_NO,
                        timeStramp = mst.CN_S_BATCH_NO
                    });
                }
                return true;
            }

            // Matches a HuoWeiCode entry by Ext1. For task codes other than 5, 15, 22 and 27, the
            // business type is replaced and the new type is appended to Ext1.
            Settings.HuoWeiCode huoWeiCode = Settings.GetHuoWeiCode().Where(a => a.location == mst.Ext1).FirstOrDefault();
            if (huoWeiCode != null)
            {
                if (huoWeiCode.task != "5" && huoWeiCode.task != "15" && huoWeiCode.task != "22" && huoWeiCode.task != "27")
                    MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_BUSS_TYPE", huoWeiCode.taskType).Set("Ext1", mst.Ext1 + huoWeiCode.taskType), "TN_I_TASK_MST", UpdateFlags.None);
                else
                {
                    ///缓存架入叠托 通过wms中间表拿这个托盘对应的产品信息存储
                    var doc = MongoDBSingleton.Instance.FindOne<WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo");
                    if (doc == null)
                    {
                        MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_BUSS_TYPE", huoWeiCode.taskType).Set("Ext1", mst.Ext1 + huoWeiCode.taskType), "TN_I_TASK_MST", UpdateFlags.None);
                        TransportInfo transport = mst.transportInfo.First();
                        // itemWeight must hold at least four comma-separated parts, in this order:
                        // product weight, tray weight, one-layer weight and layer count. For
                        // example, "12,3,40,5" gives palletLayers "5". itemFeatures must parse as
                        // an integer.
                        List<string> weights = new List<string>(transport.itemWeight.Split(','));
                        MongoDBSingleton.Instance.Insert<WMSInfo>(new WMSInfo
                        {
                            trayCode = mst.CN_S_BATCH_NO,
                            itemCode = transport.itemCode,
                            itemPCode = transport.itemPCode,
                            location = transport.itemName,//冗余
                            productWeight = weights[0],
                            trayCodeWeight = weights[1],
                            oneTrayWeight = weights[2],
                            palletLayers = weights[3],
                            addState = int.Parse(transport.itemFeatures),
                            packageCode = transport.trayCode,
                            TaskNo = mst.CN_S_TASK_NO,
                            dateTime = DateTime.Now
                        });
                    }
                    else
                    {
                        Console.WriteLine($"任务拦截处理：WMSINFO中间表目前正在有缓存架入叠托的任务在执行！");
                        CMMLog.Info($"任务拦截处理：WMSINFO中间表目前正在有缓存架入叠托的任务在执行！");
                    }
                }
                isIntercept = true;
            }
            // Every path that reaches this line resets the task to "未执行", whether or not it was
            // intercepted.
            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("_id", mst._id), Update.Set("CN_S_STATUS", "未执行"), "TN_I_TASK_MST", UpdateFlags.None);
            Console.WriteLine("任务拦截处理：执行完毕！");
            CMMLog.Info("任务拦截处理：执行完毕！");
            return isIntercept;
        }

        /// <summary>
        /// 电梯任务
        /// </summary>
        internal static void CheckElevatorTask()
        {
            CMMLog.Info("电梯任务线程：执行开始！");
            try
            {
                bool isFree = false;
                // Only the first "电梯卸货" task found is checked. The elevator counts as free when
                // there is none, or when that task has its code 6 track log.
                var lastMst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_BUSS_TYPE", "电梯卸货"), "TN_I_TASK_MST");
                if (lastMst != null)
                {
                    if (WorkFlowAction.ExistsTrackLogs(lastMst.CN_S_TASK_NO, 1, 6))
                        isFree = true;
                }
                else
                    isFree = true;

                if (isFree)
                {
                    // Each call releases at most one parked elevator job, taking the first row
                    // that still has sendFlag 0.
                    var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(Query.EQ("sendFlag", 0), "ElevatorTask");

                    if (doc != null)
                    {
                        CMMLog.Info("电梯任务线程：创建一条从当前起点前往当前楼层等待点的任务");
                        // The original task is looked up by the row's taskNo before that field is
                        // renamed below. Its type decides which waiting point the first leg goes
                        // to.
                        var nowLocalTask = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", doc.taskNo), "TN_I_TASK_MST");
                        if (nowLocalTask!=null&& nowLocalTask.CN_S_BUSS_TYPE=="满托转运")
                        {
                            CMMLog.Info("电梯任务线程：满托转运等待点" + Wait02);
                            AMSHelper.CreateTask(doc.wmsTaskNo + "_1", doc.startBit, Wait02, "电梯卸货", 10, doc.timeStramp);
                        }
                        else
                        {
                            //只配入口地址 
                            CMMLog.Info("电梯任务线程：空托出库等待点" + Wait01);
                            AMSHelper.CreateTask(doc.wmsTaskNo + "_1", doc.startBit, Wait01, "电梯卸货", 10, doc.timeStramp);
                        }
                        // Setting sendFlag to 1 stops the row from being released again. Renaming
                        // taskNo, for example from T100 to T100_1, gives the key that OperateDoor,
                        // TaskCancel and ForceComplete search on.
                        MongoDBSingleton.Instance.Update<ElevatorTask>(Query.EQ("taskNo", doc.taskNo), Update.Set("sendFlag", 1).Set("taskNo", doc.wmsTaskNo + "_1"), "ElevatorTask", UpdateFlags.None);
                    }
                    else
                        CMMLog.Info("电梯任务线程：当前电梯中间表无任务！");
                }
                else
                    Console.WriteLine("电梯任务线程：当前电梯任务已有两条处于执行中，不允许再创建 电梯卸货 任务。");
            }
            catch (Exception err)
            {
                Console.WriteLine("电梯任务线程执行异常：" + err.Message);
            }
            CMMLog.Info("电梯任务线程：执行结束！");
        }
        #region Elevator

        /// <summary>
        /// 操作楼层单双开门
        /// </summary>
        /// <param name="mst"></param>
        /// <param name="code"></param>
        internal static void OperateDoor(TN_I_TASK_MST mst, int code)
        {
            // The row is found by the task's source number, which is the taskNo the row holds
            // after CheckElevatorTask or the code 6 step renamed it.
            IMongoQuery query = Query.EQ("taskNo", mst.CN_S_SOURCE_NO);
            // doc is used without a null check for codes 1312 and 6, which therefore require a row
            // keyed by the task's source number.
            var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(query, "ElevatorTask");

            if (code == 1312 || code == 6)
            {
                if (code == 1312)
                    PLCControl.RuKuOne1013(mst, doc.startFloor);
                else if (PLCControl.RuKuOne6(mst, doc.endFloor))
                {
                    AMSHelper.SetStatus(mst.CN_S_TASK_NO, 1, "2", "0", true);
                    AMSHelper.CreateTask(doc.wmsTaskNo + "_2", Wait01, doc.wmsEndBit, "电梯取货", 10, mst.CN_S_BATCH_NO);
                    MongoDBSingleton.Instance.Update<ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), Update.Set("taskNo", (doc.wmsTaskNo + "_2")));
                }
            }
            // Codes 1012 and 4 work without a row and then pass floor 0.
            if (code == 1012 || code == 4)
            {
                if (code == 1012)
                    PLCControl.RuKuOne1012(mst, doc?.endFloor ?? 0);

                else
                    PLCControl.RuKuOne4(mst, doc?.endFloor ?? 0);
            }
        }

        /// <summary>
        /// 任务取消 删掉中间表数据
        /// </summary>
        /// <param name="mst"></param>
        public static void TaskCancel(TN_I_TASK_MST mst)
        {
            // The type blocks are independent, so one task can run more than one of them. Every
            // call ends by removing the AGV state record for the task number.
            CMMLog.Info("进入取消任务流程！任务类型：" + mst.CN_S_BUSS_TYPE);

            if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
            {
                CMMLog.Info("任务类型：" + mst.CN_S_BUSS_TYPE + ",任务操作：查询<MachineInfo>表中已当前起点为包装机号的数据machineNo，不为空，删除！任务号：" + mst.CN_S_TASK_NO + ",任务起点：" + mst.CN_S_START_BIT + ",任务终点：" + mst.CN_S_END_BIT);
                // For "包装取料", the start bit is used as the machine number, and the matching rows
                // in both MachineInfo collections are removed.
                var doc = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", mst.CN_S_START_BIT), "MachineInfo");
                if (doc != null)
                {
                    MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", mst.CN_S_START_BIT), RemoveFlags.Single);
                    MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", mst.CN_S_START_BIT), "MachineInfoTwo", RemoveFlags.Single);
                }
            }
            if (mst.CN_S_BUSS_TYPE.Contains("缓存架入叠托"))
            {
                //任务取消 只发清空命令给PLC 取消任务 也往中间表写了一次数据
                Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == "3").FirstOrDefault();
                if (plc != null)
                {
                    var doc2 = MongoDBSingleton.Instance.FindOne<WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo");
                    if (doc2 != null)
                    {
                        // With setting "0", the DiePan array is written as registers starting ten
                        // past the PLC's write address. Any other value goes through
                        // WriteCacheStackingData.
                        if (Settings.cacheStackWrite == "0")
                        {
                            int[] result = PLCControl.DiePan(doc2);
                            CMMLog.Info("send num:");
                            CMMLog.Info(JsonConvert.SerializeObject(result));
                            OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti
                            {
                                addr = plc.writeAddr + 10,
                                host = plc.ip,
                                port = plc.port,
                                data = result
                            });
                        }
                        else
                            PLCControl.WriteCacheStackingData(plc, mst, doc2);
                        MongoDBSingleton.Instance.Remove<WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo", RemoveFlags.Single);
                    }

                }
            }
            if (mst.CN_S_BUSS_TYPE == "电梯卸货" || mst.CN_S_BUSS_TYPE == "电梯取货" || mst.CN_S_BUSS_TYPE == "满托转运")
            {
                CMMLog.Info("任务类型：" + mst.CN_S_BUSS_TYPE + ",任务操作：查询<ElevatorTask>表中以当前任务号或来源号为任务号taskNo表字段的数据，不为空，删除！");
                CMMLog.Info("如果是子任务删除，还需设置主任务，也就是当前任务对应的daintiness中间表中wmsSourceNo字段所对应的任务");
                //因为PDA取消任务无SourceNo 电梯相关的任务号为原WMS下达的任务号 故修改写法
                IMongoQuery query = Query.Or(Query.EQ("taskNo", mst.CN_S_TASK_NO), Query.EQ("taskNo", mst.CN_S_SOURCE_NO));
                var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(query, "ElevatorTask");
                if (doc != null)
                {
                    CMMLog.Info("查询主表中以电梯任务当前任务中间表中wmsSource为来源号的任务");
                    // The parent task, whose source number equals the row's wmsSourceNo, is
                    // cancelled, set to status 7, reported to WMS as 7 and deleted before the row
                    // itself is removed.
                    TN_I_TASK_MST newMst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_SOURCE_NO", doc.wmsSourceNo), "TN_I_TASK_MST");
                    if (newMst != null)
                    {
                        callTaskProcessing.CancelTask(newMst.CN_S_TASK_NO, "1", "");
                        AMSHelper.SetStatus(newMst.CN_S_TASK_NO, 1, "7", "0", true);
                        WMSHelper.ExecuteState(newMst.CN_S_TASK_NO, 7);
                        callTaskProcessing.DeleteTask(newMst.CN_S_TASK_NO);
                    }
                    MongoDBSingleton.Instance.Remove<ElevatorTask>(query, RemoveFlags.Single);
                }
            }
            MongoDBSingleton.Instance.Remove<EnentListen.Mongo_AGV_TASK_STATE>(Query.EQ("TaskNo", mst.CN_S_TASK_NO));
            CMMLog.Info("取消任务流程结束！");
        }

        /// <summary>
        /// 同步任务完成 Action 为2条数据时代表任务完成
        /// </summary>
        /// <param name="mst"></param>
        /// <param name="action"></param>
        public static void ForceComplete(TN_I_TASK_MST mst, TN_I_TASK_DTL_ACTION action)
        {
            CMMLog.Info("强制完成任务处理：收到2信号之后特殊任务类型处理：任务号：" + mst.CN_S_TASK_NO + ",任务类型：" + mst.CN_S_BUSS_TYPE);
            // For elevator-related types, the row keyed by the source number identifies the
            // original WMS task. That task gets status 2 with the reporting device's code, WMS is
            // told 2 through wmsSourceNo, and both the row and the original task record are
            // removed.
            if (mst.CN_S_BUSS_TYPE == "电梯取货" || mst.CN_S_BUSS_TYPE == "电梯卸货" || mst.CN_S_BUSS_TYPE == "满托转运" || mst.CN_S_BUSS_TYPE == "空托出库")
            {
                var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask");
                if (doc != null)
                {
                    AMSHelper.SetStatus(doc.wmsTaskNo, 1, "2", action.CN_S_DEVICE_CODE, true);
                    WMSHelper.ExecuteState(doc.wmsSourceNo, 2);
                    MongoDBSingleton.Instance.Remove<ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), RemoveFlags.Single);
                    MongoDBSingleton.Instance.Remove<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", doc.wmsTaskNo), RemoveFlags.Single);
                }

            }

            // Unlike TaskCancel, the MachineInfo rows here are removed by tray code (the batch
            // number), not by machine number.
            if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
            {
                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), RemoveFlags.Single);
                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "MachineInfoTwo", RemoveFlags.Single);
            }
        }

        /// <summary>
        /// 在Ruku方法中收到action两条数据 
        /// </summary>
        /// <param name="mst"></param>
        /// <param name="action"></param>
        public static void ForceCancel(TN_I_TASK_MST mst, TN_I_TASK_DTL_ACTION action)
        {
            CMMLog.Info("取消任务处理：收到2信号之后特殊任务类型处理：任务号：" + mst.CN_S_TASK_NO + ",任务类型：" + mst.CN_S_BUSS_TYPE);
            // Mirrors ForceComplete, but writes status 7 with device "0" and reports 7 to WMS.
            if (mst.CN_S_BUSS_TYPE == "电梯取货" || mst.CN_S_BUSS_TYPE == "电梯卸货" || mst.CN_S_BUSS_TYPE == "满托转运" || mst.CN_S_BUSS_TYPE == "空托出库")
            {
                var doc = MongoDBSingleton.Instance.FindOne<ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask");
                if (doc != null)
                {
                    AMSHelper.SetStatus(doc.wmsTaskNo, 1, "7", "0", true);
                    WMSHelper.ExecuteState(doc.wmsSourceNo, 7);
                    MongoDBSingleton.Instance.Remove<ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask", RemoveFlags.Single);
                    MongoDBSingleton.Instance.Remove<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", doc.wmsTaskNo), "TN_I_TASK_MST", RemoveFlags.Single);
                }
            }
            if (mst.CN_S_BUSS_TYPE.Contains("包装取料"))
            {
                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), RemoveFlags.Single);
                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "MachineInfoTwo", RemoveFlags.Single);
            }
        }

        #endregion

        //任务实体 电梯任务专用
        public class ElevatorTask
        {
            //中间表ID 默认为空
            public ObjectId _id { get; set; }
            //WMS和小车任务下发用的任务号 不区分两者
            public string taskNo { get; set; }
            //WMS任务号 电梯任务为 xxx_1/2/3
            public string wmsTaskNo { get; set; }
            //下达的原始任务号
            public string wmsSourceNo { get; set; }
            //WMS最终来源点位 用于回填
            public string wmsEndBit { get; set; }
            //起点点位所在楼层
            public int startFloor { get; set; }
            //进入电梯起始地址
            public string startBit { get; set; }
            //终点点位所在楼层
            public int endFloor { get; set; }
            //电梯终止地址
            public string endBit { get; set; }
            // 送托为2  取托点位为空
            public string endBit02 { get; set; }
            //任务下发标记
            public int sendFlag { get; set; }
            //时间戳
            public string timeStramp { get; set; }
            //配置项 前端生成时间
            public string create { get; set; }
            //占用缓存架配置项 当无缓存架进入叠托机前为空
            public string occupy { get; set; } = "";
        }

        /// <summary>
        /// 缓存架入叠托中间表
        /// </summary>
        public class WMSInfo
        {
            //默认ID
            public ObjectId _id { get; set; }
            //产品名称
            public string itemCode { get; set; }
            //产品编码
            public string itemPCode { get; set; }
            //托盘名称
            public string trayCode { get; set; }
            //地址
            public string location { get; set; }
            //单个产品重量
            public string productWeight { get; set; }
            //托盘重量
            public string trayCodeWeight { get; set; }
            //一层托盘重量
            public string oneTrayWeight { get; set; }
            //托盘层数
            public string palletLayers { get; set; }
            //加牌状态
            public int addState { get; set; }
            //吸附固定码
            public string packageCode { get; set; }
            // 进入中间表时间
            public DateTime dateTime { get; set; }
            //任务号
            public string TaskNo { get; set; }
        }


        /// <summary>
        /// One row marks a charging group that has already received a charge task in the current
        /// window. AGVBatteryTime removes all rows once the window has passed.
        /// </summary>
        public class MarginAGV
        {
            //mongo默认ID
            public ObjectId id { get; set; }
            //车号
            public int agvNo { get; set; }
            //充电桩分组
            public int marginGroup { get; set; }
            //中间表进入时间
            public DateTime dateTime { get; set; }

        }

        /// <summary>
        /// 充电任务量
        /// </summary>
        internal static void AGVBatteryTime()
        {

            CMMLog.Info("进入充电任务流程判断：执行开始！");

            DateTime today = DateTime.Today;
            //结合小车扫码时间拼接
            string time = today.Year.ToString() + "-" + today.Month.ToString() + "-" + today.Day.ToString() + " " + battery;
            // With battery "08:30", the target is today at 08:30. Tasks are created only when more
            // than zero and at most twenty minutes have passed since then, so from 08:30 exclusive
            // to 08:50 inclusive.
            DateTime config = Convert.ToDateTime(time);
            CMMLog.Info("进入充电任务流程:获取配置文件时间，并判断当前时间减去配置文件时间是否在20分钟以内！");
            if (DateTime.Now.Subtract(config).TotalMinutes <= 20 && DateTime.Now.Subtract(config).TotalMinutes > 0)
            {
                CMMLog.Info("进入充电任务流程:当前时间满足生成充电任务基本要求，开始判断ChargingPile配置项中当前充电桩状态是否开启");
                // Only enabled piles are considered. A group that already has a MarginAGV row is
                // skipped, which limits sending to one charge task per group per window.
                List<Settings.ChargingPileInfo> chargingPiles = Settings.GetChargingPile().Where(a => a.enable == "1").ToList();
                if (chargingPiles.Count > 0)
                {
                    chargingPiles.ForEach(a =>
                    {
                        var marginAgv = MongoDBSingleton.Instance.FindOne<MarginAGV>(Query.EQ("marginGroup", int.Parse(a.charginGroup)), "MarginAGV");
                        if (marginAgv == null)
                        {
                            // The starting value of 1000 acts as the running minimum, so the
                            // enabled car in the group with the lowest battery is chosen. Because
                            // the comparison is strictly less-than, ties keep the first car found.
                            // For example, batteries 60, 45 and 45 select the second car. A
                            // battery at or above 1000 is never chosen.
                            int agvBattery = 1000;
                            int agvNo = 0;
                            int marginGroup = 0;
                            CMMLog.Info("进入充电任务流程：判断当前充电桩分组" + a.charginGroup + "能否在ChargingPile配置项中查找到且enable为开启状态！");
                            /////通过配置项找到充电桩
                            List<Settings.ChargingPileInfo> chargingCars = Settings.GetChargingPile()
                            .Where(b => b.charginGroup == a.charginGroup && b.enable == "1").ToList();
                            chargingCars.ForEach(b =>
                            {
                                CMMLog.Info("进入充电任务流程：判断当前车号能否在<HangChaAGV>小车车身状态表中查询到数据，车号agvNo:" + b.agvNo);
                                HangChaAGV hangChaAGVRedis = MongoDBSingleton.Instance.FindOne<HangChaAGV>(Query.EQ("agvNo", b.agvNo), "HangChaAGV");
                                if (hangChaAGVRedis != null)
                                {
                                    if (int.Parse(hangChaAGVRedis.agvBattery) < agvBattery)
                                    {
                                        agvBattery = int.Parse(hangChaAGVRedis.agvBattery);
                                        agvNo = int.Parse(b.agvNo);
                                        marginGroup = int.Parse(b.charginGroup);
                                    }
                                }
                                else
                                    CMMLog.Info("进入充电任务流程：error:当前车号在HangChaAgv中间表中查询不到数据！车号：" + b.agvNo + ",所属充电桩：" + b.charginGroup);
                            });
                            var CacheAgv = MongoDBSingleton.Instance.FindOne<MarginAGV>(Query.And(Query.EQ("agvNo", agvNo), Query.EQ("marginGroup", marginGroup)), "MarginAGV");
                            // agvNo 0 means no car in the group had a status record, so no task is
                            // sent. Otherwise the charge task is sent and a row is inserted so the
                            // group is skipped on later calls.
                            if (CacheAgv == null && agvNo != 0)
                            {
                                TSHelper.SendChargeTask(agvNo.ToString(), true, false);
                                //充电桩分组表中不存在车号，插入数据
                                MongoDBSingleton.Instance.Insert<MarginAGV>(new MarginAGV
                                {
                                    agvNo = agvNo,
                                    marginGroup = marginGroup,
                                    dateTime = DateTime.Now
                                });
                            }
                        }
                    });
                }
            }
            else
            {
                CMMLog.Info("进入充电任务流程：超过十分钟，删除中间表");
                // Outside the window, every MarginAGV row is cleared so that each group can charge
                // again in the next window.
                MongoDBSingleton.Instance.ReomveAll<MarginAGV>();
            }
            CMMLog.Info("进入充电任务流程判断：执行结束！");
        }

        public static int[] GetBatteryHang()
        {
            // Always returns five values, in the order given by GetChargingAgvNo. A car with no
            // status record reports 0. The agvno list must hold at least five entries, because
            // indexes 0 to 4 are read.
            int[] VehiclePower = new int[5];
            string[] agvno = Settings.GetChargingAgvNo();
            CMMLog.Info("获取小车车号信息：" + JsonConvert.SerializeObject(agvno));
            for (int i = 0; i < VehiclePower.Length; i++)
            {
                Model.AMS.HangChaAGV redisInfo = MongoDBSingleton.Instance.FindOne<HangChaAGV>(Query.EQ("agvNo", agvno[i]), "HangChaAGV");
                VehiclePower[i] = redisInfo == null ? 0 : int.Parse(redisInfo.agvBattery);
            }
            CMMLog.Info("获取小车电量：" + JsonConvert.SerializeObject(VehiclePower));
            return VehiclePower;
        }

        /// <summary>
        /// 截取字段中的\0字段
        /// </summary>
        /// <param name="str ">字符串</param>
        /// <returns></returns>
        internal static string RemoveNull(string str)
        {
            CMMLog.Info("remove:" + str);
            // Builds a new string that keeps every character except NUL and space. For example, "A
            // B\0C" becomes "ABC". The input is logged before it is cleaned.
            string newstr = "";
            byte[] b = { 0 };
            string c = Encoding.ASCII.GetString(b);
            for (int i = 0; i < str.Length; i++)
            {
                if (str.Substring(i, 1) != c && str.Substring(i, 1) != "" && str.Substring(i, 1) != " " && str.Substring(i, 1) != "\0")
                {
                    newstr = newstr + str.Substring(i, 1);
                }
            }
            return newstr;
        }


        #region 时间戳转换
        /// <summary>
        /// 获取10位或13位时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp(int DataBitType, int TimeType, int TimeUtcType)
        {
            string timestamp = "";
            //转换后的时间
            DateTime time = TimeUtcType == 1 ? DateTime.Now : DateTime.UtcNow;
            // The epoch has no DateTimeKind. The subtraction ignores kinds, so the local-time
            // choice produces a count shifted by the machine's UTC offset.
            TimeSpan sub = time - (new DateTime(1970, 1, 1, 0, 0, 0, 0));
            double sec = TimeType == 1 ? sub.TotalSeconds : sub.TotalMilliseconds;

            string TimeType_str = TimeType == 1 ? "秒级" : "毫秒级";
            string TimeUtcType_str = TimeUtcType == 1 ? "本地时间" : "Utc时间";

            //结果
            timestamp = DataBitType == 32 ? Convert.ToInt32(sec).ToString() : Convert.ToInt64(sec).ToString();

            Console.WriteLine($"时间戳打印：{DataBitType}位，{TimeType_str}，{TimeUtcType_str}，时间戳：{timestamp}");
            //返回结果
            return timestamp;
        }
        #endregion
    }
}
