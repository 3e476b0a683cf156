/*
 * Runs the background work picked by a task action's code. EnentSubscribe hands the action to a
 * new EventDelegate and starts it listening. MonitorProcess runs one pass of the polling job for
 * the given code, then pauses for that job's own interval. PLC jobs reread the PLC list from
 * Settings on each pass and keep only enabled entries of the matching deviceType strings. The
 * static lock objects are shared by every instance, so the Mongo queue drains and the ERP
 * mid-table writes run one at a time across all listeners.
 */
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.Event;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// The fields are assigned only in the constructor, so calls do not change instance state;
    /// coordination between instances goes through the static locks.
    /// </summary>
    public class EnentListen : Bridedex.obroMex.Interface.IEnentListen
    {
        /// <summary>
        /// 设备命令业务类
        /// </summary>
        private EquipmentCommandEQBLL CommandEQBLL;
        private ICallTaskProcessing iCallTask;

        /// <summary>
        /// Static, so every instance takes the same lock; it guards the read and dispatch of
        /// ActionControlModel documents for code 10009.
        /// </summary>
        private static readonly object locker;
        /// <summary>
        /// Guards the drain of the AGV task-state collection for code 1027, including its
        /// one-second pause.
        /// </summary>
        private static readonly object lock1027;
        private static readonly object lock10001;
        private static readonly object lock10012;
        private static readonly object lock10013;
        /// <summary>
        /// Sort document on createTime, built per instance in the constructor.
        /// </summary>
        private SortByDocument sortBy;

        /// <summary>
        /// Shape of the Mongo documents drained by code 1027. Each becomes a TN_I_TASK_DTL_ACTION:
        /// State is the action code, ForkliftNo the device code, LockNo goes to Ext2 and ExtData to
        /// Ext3. _id selects the document to delete after it is dispatched.
        /// </summary>
        public class Mongo_AGV_TASK_STATE
        {
            public ObjectId _id { get; set; }
            public int State { get; set; }
            public string TaskNo { get; set; }

            public string ForkliftNo { get; set; }
            public string LockNo { get; set; }
            public string ExtData { get; set; }
        }

        /// <summary>
        /// Runs once before first use, so all instances get the same lock objects.
        /// </summary>
        static EnentListen()
        {
            locker = new Object();
            lock1027 = new Object();
            lock10001 = new Object();
            lock10012 = new Object();
            lock10013 = new Object();
        }
        #region 2、事件订阅
        /// <summary>
        /// 事件订阅
        /// </summary>
        /// <param name="currActionModel"></param>
        public bool EnentSubscribe(TN_I_TASK_DTL_ACTION currActionModel)
        {
            // Returns true when StartListening returns. A failure is rethrown as a new plain
            // Exception holding only the message, so callers cannot catch it by its original type,
            // and the original exception is not attached as the inner exception.
            try
            {
                // Each call builds its own EventDelegate; this class keeps no reference to it.
                EventDelegate eventDelegate = new EventDelegate();
                eventDelegate.CurrActionModel = currActionModel;
                eventDelegate.StartListening();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region 3、监控(开启监控轮询设备属性线程)
        /// <summary>
        /// 监控(开启监控轮询设备属性线程)
        /// </summary>
        /// <param name="currActionModel"></param>
        public bool MonitorProcess(TN_I_TASK_DTL_ACTION currActionModel)
        {
            // Each code is tested with a separate if. The codes are distinct, so at most one block
            // runs per call, and a code that matches none returns at once. The method returns
            // false in every case, whatever work was done.
            if (currActionModel.CN_N_ACTION_CODE == 1027)
            {
                 List<Mongo_AGV_TASK_STATE> mongos;
                // The whole drain and the pause run under one static lock. Overlapping 1027
                // callers therefore process the queue one at a time, and a document cannot be
                // dispatched twice before it is removed. A second caller also waits through the
                // first caller's one-second sleep.
                lock (lock1027)
                {
                    
                    // Reads the whole collection at once; documents added after this read are
                    // handled on the next pass.
                    mongos = MongoDBSingleton.Instance.FindAll<Mongo_AGV_TASK_STATE>();
                    if (mongos.Count > 0)
                    {
                        mongos.ForEach(a =>
                        {
                            try
                            {
                                CMMLog.Info(string.Format("进入workflowToDeviceDriver,CN_S_TASK_NO:{0},CN_N_ACTION_CODE:{1},CN_S_DEVICE_CODE:{2},Ext2:{3},Ext3:{4}", a.TaskNo, a.State, a.ForkliftNo, a.LockNo, a.ExtData));
                                new ProtocolAnalysis().workflowToDeviceDriver(new TN_I_TASK_DTL_ACTION
                                {
                                    CN_S_TASK_NO = a.TaskNo,
                                    CN_N_ACTION_CODE = a.State,
                                    CN_S_DEVICE_CODE = a.ForkliftNo,
                                    Ext2 = a.LockNo,
                                    Ext3 = a.ExtData
                                });
                                // Deletion comes only after workflowToDeviceDriver returns. If
                                // that call throws, the catch logs the error and the document
                                // stays in the collection to be retried on the next pass. Single
                                // limits the delete to one match on _id.
                                MongoDBSingleton.Instance.Remove<Mongo_AGV_TASK_STATE>(Query.EQ("_id", a._id), RemoveFlags.Single);
                            }
                            catch (Exception ex)
                            {
                                // The catch sits inside the per-document lambda, so one failing
                                // document does not stop the rest.
                                CMMLog.Error(ex.Message, ex);
                            }
                        });
                    }
                    Thread.Sleep(1000);
                }

            }
            if (currActionModel.CN_N_ACTION_CODE == 10017)
            {
            }
            if (currActionModel.CN_N_ACTION_CODE == 10001)
            {
                // GetPlcInfo parses the config again on every pass. Only PLCs with enable == 1 and
                // deviceType "1" are checked, and deviceType is compared as text.
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "1").ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        PLCControl.CheckPackingMachine(a);
                    });
                }
                // This sleep sets the polling interval for this job, about 1.5 s between passes.
                Thread.Sleep(1500);
            }
            ///包装机检测
            if (currActionModel.CN_N_ACTION_CODE == 10002)
            {
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "22").ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        PLCControl.CheckPackingMachineTwo(a);
                    });
                }
                Thread.Sleep(1500);
            }
            //包装机三
            if (currActionModel.CN_N_ACTION_CODE == 10003)
            {
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "24").ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        PLCControl.CheckPackingMachineThree(a);
                    });
                }
                Thread.Sleep(1500);
            }

            /// 立体缓存库区上料
            if (currActionModel.CN_N_ACTION_CODE == 10004)
            {
                // Two device types, "3" and "26", are handled by the same CacheStackingMouth
                // routine.
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && (a.deviceType == "3" || a.deviceType == "26")).ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        PLCControl.CacheStackingMouth(a);
                    });
                }
                Thread.Sleep(1500);
            }

            ///补密封垫 包装线一
            if (currActionModel.CN_N_ACTION_CODE == 10005)
            {
                // Covers every device type checked by codes 10001, 10002 and 10003.
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && (a.deviceType == "1" || a.deviceType == "22" || a.deviceType == "24")).ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        CMMLog.Info("包装机补空，ip：" + a.ip);
                        PLCControl.PickUpBlank(a);
                        // A 1 s gap between PLCs plus the 3 s pause after the loop; with three
                        // enabled PLCs, one pass takes about 6 s.
                        Thread.Sleep(1000);
                    });
                }
                Thread.Sleep(3000);
            }

            if (currActionModel.CN_N_ACTION_CODE == 10006)
            {
                // FirstOrDefault takes only the first enabled PLC of type "6" or "27" in config
                // order; later matches are ignored. Null means none is enabled, and nothing
                // happens.
                Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.enable == 1 && (a.deviceType == "6" || a.deviceType == "27")).FirstOrDefault();
                if (plcInfo != null)
                {
                    // CheckPackingLineEmpty runs only when PickUpEndFree reports that this PLC's
                    // location is free.
                    if (ProcessHelper.PickUpEndFree(plcInfo.location))
                    {
                        PLCControl.CheckPackingLineEmpty(plcInfo);
                    }
                }
            }


            if (currActionModel.CN_N_ACTION_CODE == 10007)
            {
                Settings.PlcInfo plcInfo = Settings.GetPlcInfo().Where(a => a.enable == 1 && (a.deviceType == "15" || a.deviceType == "28")).FirstOrDefault();
                if (plcInfo != null)
                {
                    // Same gate as code 10006, using PickUpStartFree on the location before
                    // StackingLineEmpty.
                    if (ProcessHelper.PickUpStartFree(plcInfo.location))
                    {
                        PLCControl.StackingLineEmpty(plcInfo);
                    }
                }
            }
            if (currActionModel.CN_N_ACTION_CODE == 10008)
            {
                // This block has no sleep, so its polling rate is set entirely by the caller.
                List<Settings.PlcInfo> plcInfos = Settings.GetPlcInfo().Where(a => a.enable == 1 && (a.deviceType == "4" || a.deviceType == "29")).ToList();
                if (plcInfos.Count > 0)
                {
                    plcInfos.ForEach(a =>
                    {
                        CMMLog.Info("打包下线，deviceType：" + a.deviceType);
                        PLCControl.CheckPackingLineFull(a);
                    });
                }
            }
            if (currActionModel.CN_N_ACTION_CODE == 1000)
            {
                ProcessHelper.CheckElevatorTask();
            }
            if (currActionModel.CN_N_ACTION_CODE == 2000)
            {
                //监控充电AGV
                ProcessHelper.AGVBatteryTime();
                // Half-second pause between battery checks.
                Thread.Sleep(500);
            }
            //更新plc电量
            if (currActionModel.CN_N_ACTION_CODE == 2001)
            {
                PLCControl.WriteBattery();
            }
            if (currActionModel.CN_N_ACTION_CODE == 10009)
            {
                List<PLCControl.ActionControlModel> mongos;
                lock (locker)
                {
                    // Reads all ActionControlModel documents under the lock. Only entries with
                    // actionNo "1" go to SecondWeightActionOne; others are skipped and not removed
                    // here.
                    mongos = MongoDBSingleton.Instance.FindAll<PLCControl.ActionControlModel>();
                    if (mongos.Count > 0)
                    {
                        mongos.ForEach(a =>
                        {
                            try
                            {
                                if (a.actionNo == "1")
                                    PLCControl.SecondWeightActionOne(a);
                            }
                            catch (Exception ex)
                            {
                                CMMLog.Error("10010" + ex.Message, ex);
                            }
                        });
                    }
                }
                // The sleep is outside the lock, unlike code 1027, so another 10009 caller can
                // start reading during this pause.
                Thread.Sleep(3000);
            }
            if (currActionModel.CN_N_ACTION_CODE == 10010)
            {

            }
            //发送erp任务完成
            if (currActionModel.CN_N_ACTION_CODE == 10011)
            {
                ERPService.SendERPTaskCompleteFunc();
            }
            if (currActionModel.CN_N_ACTION_CODE == 10012)
            {
                // This serialises insertMidTable calls across all listener instances.
                lock (lock10012)
                {
                    ERPService.insertMidTable();
                }
            }
            if (currActionModel.CN_N_ACTION_CODE == 10013)
            {
                // Gives insertMidTableTwo its own static lock. Code 10012 and code 10013 can run
                // at the same time, but two 10013 calls cannot.
                lock (lock10013)
                {
                    ERPService.insertMidTableTwo();
                }
            }
            if (currActionModel.CN_N_ACTION_CODE == 10014)
            {
                // insertLocInfo runs without a lock, followed by a 3 s pause.
                ERPService.insertLocInfo();
                Thread.Sleep(3000);
            }
            return false;
        }
        #endregion

        #region 4、事件回调提醒
        /// <summary>
        /// 事件回调提醒
        /// </summary>
        /// <param name="currActionModel"></param>
        public bool EventCallbacks(TN_I_TASK_DTL_ACTION currActionModel)
        {
            // Returns true for every action code; no branch here does any work.
            if (currActionModel.CN_N_ACTION_CODE == 99999)
            {

            }
            return true;
        }
        #endregion

        /// <summary>
        /// 得到当天的时间
        /// </summary>
        /// <param name="hour">24小时制</param>
        /// <param name="min"></param>
        /// <param name="second"></param>
        /// <returns></returns>
        private DateTime GetTime(int hour, int min = 0, int second = 0)
        {
            // Combines today's date from DateTime.Today with the given time, prints it to the
            // console and returns it. For example, GetTime(8, 30) gives today at 08:30:00. An hour
            // outside 0–23, or a minute or second outside 0–59, makes the DateTime constructor
            // throw ArgumentOutOfRangeException.
            DateTime time = DateTime.Today;
            DateTime setTime = new DateTime(time.Year, time.Month, time.Day, hour, min, second);
            Console.WriteLine(setTime.ToString());
            return setTime;
        }

        /// <summary>
        /// Builds the per-instance helpers; the lock objects are static and were created by the
        /// static constructor.
        /// </summary>
        public EnentListen()
        {
            CommandEQBLL = new EquipmentCommandEQBLL();
            iCallTask = new ICallTaskProcessing();
            // In a Mongo sort document, 1 means ascending order.
            sortBy = new SortByDocument
            {
                {"createTime", 1}, //升序

            };
        }
    }
}
