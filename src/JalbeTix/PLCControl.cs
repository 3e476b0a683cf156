/*
 * Drives the register handshakes between PLC devices and AGV tasks at a packing and re-weighing
 * site. Polling methods read a device's trigger register and create tasks through AMSHelper or
 * WMSHelper. Callback methods take a task number, answer the device through register writes and
 * move the AGV on with TSHelper.GoToAGV. A tray's data goes from the packing machine's 90-register
 * block through GetMachineData into the MachineInfo and MachineInfoTwo rows, then to the re-weigh
 * platform in CheckUpReqUnload and to the stacking device through DiePanTwo in
 * WriteCacheStackingData. CheckUpUnloadComplete queues an ActionControlModel row, and
 * SecondWeightActionOne later turns it into a WMS task, an ERP weight difference and an ng value
 * on SecondWeighState, whose full flag must be 0 before a packing flow sends a tray. Static
 * SecondRelax, TenMin and the PickUpBlankComplete lock are shared between calls; every other piece
 * of state lives in MongoDB collections.
 */
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.Interface;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// 业务流程实现控制
    /// </summary>
    public class PLCControl : IPLCControl
    {
        /// <summary>
        /// This is the only instance state in the class. SendMessage uses it to store the outcome
        /// of each send on the command's own row, keyed by its _id, together with the unchanged
        /// SendCount. Every other member is static and never touches it.
        /// </summary>
        private EquipmentCommandEQBLL commandBLL = new EquipmentCommandEQBLL();
        /// <summary>
        /// 当阶段二任务启动时，该流程是否运行的标志，0表示流程没有运行，1表示流程正在运行
        /// </summary>
        public static int SecondRelax = 0;
        /// <summary>
        /// The lock is static, so every thread shares it. Only PickUpBlankComplete takes it. Its
        /// read of a buffer point's Quantity, and the update or removal that follows, therefore
        /// cannot interleave with another completion running on a different thread.
        /// </summary>
        private static object PickUpBlankCompleteLock = new object();//对象锁
        /// <summary>
        /// Holds the time of the last battery write in WriteBattery. DateTime.MinValue means no
        /// call has happened yet. The first call only starts the clock, so the first real write
        /// comes on the first call made at least ten minutes later.
        /// </summary>
        public static DateTime TenMin = DateTime.MinValue;
        /// <summary>
        /// 发送分析完成的指令
        /// </summary>
        /// <param name="command"></param>
        public void SendMessage(EquipmentCommandEQ command)
        {
            //调用通信类进行接口通信
            bool flag = Bridedex.obroMex.CalsaLor.SessionInstance.Instance.PLCSend(command.EquipmentIP, int.Parse(command.EquipmentPort), command.CommandText);
            // The command status records whether the PLC send went through, together with its
            // current send count.
            if (flag)
            {
                //如果发送成功更新指令状态为已发送
                commandBLL.UpdateCommandEQStatus(command._id, "已发送", command.SendCount);
            }
            else
            {
                //如果发送失败更新指令状态为发送失败
                commandBLL.UpdateCommandEQStatus(command._id, "发送失败", command.SendCount);
            }
        }
        /// <summary>
        /// 解析收到的数据
        /// </summary>
        /// <param name="data"></param>
        public static void Analysis(string data) { }

        /// <summary>
        /// 包装下线：包装机满托送往复称平台，并创建任务
        /// </summary>
        internal static void CheckPackingMachine(Settings.PlcInfo pmInfo)
        {
            // Only one full-tray run at a time is allowed for this group ("isOne" 1). Any occupied
            // MachineInfo row of the group blocks new tasks.
            MESHelper.MachineInfo machineInfo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.And(Query.EQ("isOne", "1"), Query.EQ("occupy", "1")), "MachineInfo");
            // Null means no group "1" row is marked occupied. A non-null row ends this pass with a
            // log line only. Nothing in this method waits or loops, so the next call from outside
            // is what tries again once the row is released.
            if (machineInfo == null)
            {
                // The packing machine's own start and end points must both be free. The check is
                // repeated before a task is created, because the register read can take time.
                if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.PickUpEndFree(pmInfo.location))
                {
                    // The register reads, MongoDB calls, number parsing and GetMachineData all run
                    // inside this try. An exception is logged with the packing location and the
                    // pass ends. The next call then starts every check over from the top, with no
                    // partial state kept in memory.
                    try
                    {
                        // Reads one register at readAddr, the trigger register of this packing
                        // machine. The tray data block sits further on, at readAddr+10. That block
                        // is only read once this trigger, the free checks and the platform state
                        // all allow a task.
                        OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                        {
                            dataNum = 1,
                            addr = pmInfo.readAddr,
                            host = pmInfo.ip,
                            port = pmInfo.port
                        });
                        // A null result or a non-zero errCode skips straight to the log line at
                        // the bottom, which prints the whole result as JSON.
                        if (readRes != null && readRes.errCode == 0)
                        {
                            // This repeats the outer check and adds a non-empty result, so
                            // result[0] can be read safely.
                            if (readRes != null && readRes.errCode == 0 && readRes.result.Count() > 0)
                            {
                                // The trigger value is logged on every successful read. The log
                                // therefore shows each call for each machine, not only the calls
                                // that lead to a task.
                                CMMLog.Debug(string.Format("包装下线流程-{0}：读取包装机通道号为：{1}里面的值为{2}", pmInfo.location, pmInfo.readAddr, readRes.result[0]));
                                // A value of 1 in the first register means the packing machine has
                                // a full tray ready.
                                if (readRes.result[0] == 1)
                                {
                                    //看下复称位置
                                    string FuBit = Settings.GetPlcInfo().Where(a => a.deviceType == "2").FirstOrDefault().location;
                                    // The packing machine's start point, and the re-weigh platform
                                    // as both start and end, must be free before a tray is moved
                                    // there.
                                    if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.CheckEndFree(FuBit) && ProcessHelper.PickUpStartFree(FuBit))
                                    {
                                        // The device type "2" picks the same platform whose
                                        // location was just used for FuBit, so the state row and
                                        // the task target refer to the same place. Passing the
                                        // packing location also records this machine in the row's
                                        // from field.
                                        SecondWeighState SecondWeighState = GetSecondWeighState(pmInfo.location, "2");
                                        // This log line reads full and ng directly from the
                                        // returned row, before the full test below.
                                        CMMLog.Debug(string.Format("包装下线流程-{0}：判断复称位置空满状态为:{1},ng状态为：{2}", pmInfo.location, SecondWeighState.full, SecondWeighState.ng));
                                        // A full value of 0 means the platform is empty.
                                        // GetSecondWeighState creates the state row the first
                                        // time, so the very first call only seeds it.
                                        if (SecondWeighState.full == 0)
                                        {
                                            // mesOpen selects where the tray's text data comes
                                            // from. With "0" a MES record for the machine must
                                            // exist, and GetMachineData runs with withMes true.
                                            // With "1" no MES call is made. Any other value does
                                            // nothing in this pass and leaves no log line.
                                            if (Settings.mesOpen == "0")
                                            {
                                                // Only the null check on this result is used in the
                                                // branch. A null result skips reading the tray
                                                // block, so no task can be created until MES returns
                                                // data for this packing machine.
                                                MESHelper.MachineInfoCache mesInfo = MESHelper.GetPackingMachineInfo(pmInfo.location);
                                                if (mesInfo != null)
                                                {
                                                    CMMLog.Debug("包装下线流程：获取MES之后进入info判断！");
                                                    Console.WriteLine("包装下线流程：获取MES之后进入info判断！");
                                                    // The 90 registers after readAddr+10 hold the tray
                                                    // data block that GetMachineData decodes.
                                                    OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                    {
                                                        addr = pmInfo.readAddr + 10,
                                                        dataNum = 90,
                                                        host = pmInfo.ip,
                                                        port = pmInfo.port
                                                    });
                                                    // The block must come back complete, with exactly 90
                                                    // values, because GetMachineData reads fixed
                                                    // positions in it. A short or failed read is logged,
                                                    // and no MachineInfo or MachineInfoTwo row is
                                                    // touched.
                                                    if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                    {
                                                        // Decodes the tray code, machine number, weights,
                                                        // stacking flag and bag code from the block and
                                                        // writes them onto the machine's MachineInfo row and
                                                        // the tray's MachineInfoTwo row. It must run before
                                                        // the FindOne below, which reads back the values
                                                        // just stored.
                                                        GetMachineData(trayCode.result, true, "");

                                                        // The row is looked up by machine number only. The
                                                        // stacking flag and tray code tested next are
                                                        // therefore the ones GetMachineData stored from this
                                                        // read, or older values if no matching row was
                                                        // updated.
                                                        MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");
                                                        //是否叠包：值：2（否），3（是）
                                                        if (tray != null)
                                                        {
                                                            // A stacking flag of 0 means the data was not valid.
                                                            // Both intermediate records for this machine are
                                                            // removed, so the next full signal starts over.
                                                            if (tray.addState == 0)
                                                            {
                                                                // RemoveFlags.None removes every MachineInfo row for
                                                                // this machine. The MachineInfoTwo removal on the
                                                                // next line uses Single, so it removes at most one
                                                                // row for the machine.
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.Single);

                                                                CMMLog.Debug("包装下线流程：叠托层数为0，不允许生成任务");
                                                            }
                                                            else if (tray.trayCode != "0" && tray.trayCode != "" && tray.trayCode != null)
                                                            {
                                                                // One CreateTask attempt per pass; when AMS refuses,
                                                                // the listener's next pass tries again with a new
                                                                // tick-based task number.
                                                                int j = 1;
                                                                while (j == 1)
                                                                {
                                                                    // The task number is the current DateTime ticks as
                                                                    // text, so each attempt gets a fresh number. The
                                                                    // task runs from the packing location to FuBit and
                                                                    // carries the tray code. The empty last argument is
                                                                    // where the mesOpen "1" branch passes its timestamp.
                                                                    AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "3楼包装取料", 0, tray.trayCode, "");
                                                                    if (createTask.success == true)
                                                                    {
                                                                        j = 2;
                                                                        // oneTrayWeight is in hundredths, so "12345" becomes
                                                                        // "123.45".
                                                                        string weight1 = (double.Parse(tray.oneTrayWeight) / 100.00).ToString();
                                                                        // ERPService is told only after AMS has accepted the
                                                                        // task, so a refused task reports nothing. The
                                                                        // weight keeps whatever decimals the division gives.
                                                                        // For example, "12340" becomes "123.4", not
                                                                        // "123.40".
                                                                        ERPService.packageInfo(tray.machineNo, tray.trayCode, "", weight1, 1);
                                                                        CMMLog.Debug("包装下线流程：AMS调用API成功！");
                                                                    }
                                                                    else
                                                                    {
                                                                        CMMLog.Debug("包装下线流程：AMS调用API失败，开始重新调用！");
                                                                        break;
                                                                    }
                                                                }

                                                                // This log runs whether the task was created or
                                                                // refused. It records the raw 90-register block as
                                                                // JSON, which is the quickest way to check the
                                                                // decoded tray code against the raw registers.
                                                                CMMLog.Debug("包装下线流程：接受并读取包装机通道里面的物料信息，并将其写入MachineInfo中间表中！接收到的信息：" + JsonConvert.SerializeObject(trayCode.result));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            CMMLog.Debug("包装下线流程：tray==null!");
                                                            Console.WriteLine("包装下线流程：tray==null!");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The two log lines here read
                                                        // trayCode.result.Length, so they expect the read to
                                                        // have returned an array even when errCode is not 0.
                                                        CMMLog.Debug(string.Format("包装下线流程：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                        Console.WriteLine(string.Format("包装下线流程：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                    }
                                                }
                                                else
                                                    CMMLog.Debug(string.Format("包装下线流程：MES接口数据返回空值！MES接口数据:{0}", mesInfo));

                                            }
                                            else if (Settings.mesOpen == "1")
                                            {
                                                // The no-MES branch reads the same 90-register
                                                // block. Here GetMachineData builds placeholder rows
                                                // itself, tagged with group "1", and can fill the
                                                // text fields from registers 20–89 instead of taking
                                                // them from MES.
                                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：获取MES之后进入info判断！");

                                                OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                {
                                                    addr = pmInfo.readAddr + 10,
                                                    dataNum = 90,
                                                    host = pmInfo.ip,
                                                    port = pmInfo.port
                                                });
                                                if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                {
                                                    // withMes false makes GetMachineData insert a
                                                    // MachineInfo row for this machine if none exists,
                                                    // and create or update the MachineInfoTwo row for
                                                    // the tray. The FindOne below therefore finds a row
                                                    // even without MES.
                                                    GetMachineData(trayCode.result, false, "1");

                                                    MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");

                                                    //是否叠包：值：2（否），3（是）
                                                    if (tray != null)
                                                    {
                                                        // Unlike the mesOpen "0" branch, both removals here
                                                        // use RemoveFlags.None. Every MachineInfoTwo row for
                                                        // this machine number is removed, not just one.
                                                        if (tray.addState == 0)
                                                        {
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.None);

                                                            CMMLog.Debug("包装下线流程-" + pmInfo.location + "：叠托层数为0，不允许生成任务");
                                                        }
                                                        else if (tray.trayCode != "0" && !string.IsNullOrEmpty(tray.trayCode))
                                                        {
                                                            // The "1" branch passes an extra timestamp to AMS
                                                            // and lot number to ERP. It makes a single
                                                            // CreateTask attempt, with no retry.
                                                            string timeStamp = ProcessHelper.GetTimeStamp(31, 1, 1);
                                                            // A refusal here is not retried in this pass and
                                                            // writes no log line. The next call repeats the
                                                            // whole flow, from the occupied-row check through
                                                            // the register reads, and only then tries CreateTask
                                                            // again.
                                                            AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "3楼包装取料", 0, tray.trayCode, timeStamp);
                                                            if (createTask.success == true)
                                                            {
                                                                // The weight comes from oneTrayWeight1 in this
                                                                // branch, and the lot number is passed on.
                                                                // GetMachineData fills lotNo from registers 20–39
                                                                // only in its no-MES path, and only when it finds
                                                                // the machine's row still holding tray code "0".
                                                                string weight = (double.Parse(tray.oneTrayWeight1) / 100.00).ToString();
                                                                ERPService.packageInfo(tray.machineNo, tray.trayCode, tray.lotNo, weight, 1);
                                                            }
                                                        }
                                                    }
                                                    else
                                                        CMMLog.Debug("包装下线流程-" + pmInfo.location + "：tray==null!");
                                                }
                                                else
                                                {
                                                    CMMLog.Debug(string.Format("包装下线流程-{0}：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{1},trayCode.result.Length:{2}", pmInfo.location, trayCode.errCode, trayCode.result.Length));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // This is only logging. When the platform is marked
                                            // full, the task occupying it is looked up for the log
                                            // line.
                                            TN_I_TASK_MST task = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.Or(Query.EQ("CN_S_START_BIT", FuBit), Query.EQ("CN_S_END_BIT", FuBit)), "TN_I_TASK_MST");
                                            // Takes the first task MongoDB returns that starts or
                                            // ends at FuBit. Only its task number is logged; the
                                            // task itself is not changed.
                                            if (task != null)

                                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！任务号为：" + task.CN_S_TASK_NO);

                                            else
                                                CMMLog.Debug($"包装下线流程-{pmInfo.location}：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！");
                                        }
                                    }
                                    else
                                        CMMLog.Debug("包装下线流程-" + pmInfo.location + "：包装机起点或者复称起点终点有任务在执行中！包装机点位：" + pmInfo.location + ",复称点位：" + FuBit);
                                }
                                else
                                    CMMLog.Debug("包装下线流程-" + pmInfo.location + "：包装机通道0里面的数据不为1！result为：" + JsonConvert.SerializeObject(readRes));
                            }
                            else
                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                        }
                        else
                            CMMLog.Debug("包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                    }
                    catch (Exception e)
                    {
                        // Only e.Message is logged, without a stack trace.
                        CMMLog.Debug("包装下线流程-" + pmInfo.location + ":" + e.Message);
                    }
                }
                else
                {
                    // Reached when the packing machine's own location is not free. The trigger
                    // register is not read in that case, so no trigger value appears in the log
                    // for this pass.
                    CMMLog.Debug("当前包装机起点终点有任务正在执行，请确认当前包装机的任务是否取货卸货完成！包装机货位编码：" + pmInfo.location);
                }
            }
            else
            {
                // The occupied row is logged in full as JSON, so the log shows which machine and
                // tray hold group "1".
                CMMLog.Debug("当前machineInfo中间表已存在数据：" + JsonConvert.SerializeObject(machineInfo));
            }
        }

        /// <summary>
        /// 包装下线：包装机满托送往第二台复称平台，并创建任务
        /// </summary>
        internal static void CheckPackingMachineTwo(Settings.PlcInfo pmInfo)
        {
            // This is the same flow as CheckPackingMachine for group "2" and the platform with
            // deviceType "23".
            MESHelper.MachineInfo machineInfo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.And(Query.EQ("isOne", "2"), Query.EQ("occupy", "1")), "MachineInfo");
            // Group "2" is checked here, so a row occupying group "1" or "3" does not block this
            // flow. The steps mirror CheckPackingMachine apart from the group, the platform type
            // and the few points noted below.
            if (machineInfo == null)
            {
                if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.PickUpEndFree(pmInfo.location))
                {
                    try
                    {
                        OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                        {
                            dataNum = 1,
                            addr = pmInfo.readAddr,
                            host = pmInfo.ip,
                            port = pmInfo.port
                        });
                        if (readRes != null && readRes.errCode == 0)
                        {
                            if (readRes != null && readRes.errCode == 0 && readRes.result.Count() > 0)
                            {
                                CMMLog.Debug(string.Format("包装下线流程-{0}：读取包装机通道号为：{1}里面的值为{2}", pmInfo.location, pmInfo.readAddr, readRes.result[0]));
                                if (readRes.result[0] == 1)
                                {
                                    //看下复称位置
                                    string FuBit = Settings.GetPlcInfo().Where(a => a.deviceType == "23").FirstOrDefault().location;
                                    // These are the same three free checks as in the first flow,
                                    // now made against the deviceType "23" platform location.
                                    if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.CheckEndFree(FuBit) && ProcessHelper.PickUpStartFree(FuBit))
                                    {
                                        // Passing "23" ties the state row, and its full flag, to
                                        // the second platform. Each platform's full flag is kept
                                        // separately from the first platform's.
                                        SecondWeighState SecondWeighState = GetSecondWeighState(pmInfo.location, "23");
                                        CMMLog.Debug(string.Format("包装下线流程-{0}：判断复称位置空满状态为:{1},ng状态为：{2}", pmInfo.location, SecondWeighState.full, SecondWeighState.ng));
                                        if (SecondWeighState.full == 0)
                                        {
                                            if (Settings.mesOpen == "0")
                                            {
                                                MESHelper.MachineInfoCache mesInfo = MESHelper.GetPackingMachineInfo(pmInfo.location);
                                                if (mesInfo != null)
                                                {
                                                    CMMLog.Debug("包装下线流程：获取MES之后进入info判断！");
                                                    Console.WriteLine("包装下线流程：获取MES之后进入info判断！");
                                                    OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                    {
                                                        addr = pmInfo.readAddr + 10,
                                                        dataNum = 90,
                                                        host = pmInfo.ip,
                                                        port = pmInfo.port
                                                    });
                                                    if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                    {
                                                        // The same decode as in the first flow. The
                                                        // MachineInfo row is still found by machine number
                                                        // alone, so the group only matters in the no-MES
                                                        // path, where it is stored as isOne.
                                                        GetMachineData(trayCode.result, true, "");

                                                        MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");
                                                        if (tray != null)
                                                        {
                                                            if (tray.addState == 0)
                                                            {
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.Single);

                                                                CMMLog.Debug("包装下线流程：叠托层数为0，不允许生成任务");
                                                            }
                                                            else if (tray.trayCode != "0" && tray.trayCode != "" && tray.trayCode != null)
                                                            {
                                                                int j = 1;
                                                                while (j == 1)
                                                                {
                                                                    // The task type text is the same as in the first
                                                                    // flow. Only FuBit differs, so tasks for both
                                                                    // platforms share one type string.
                                                                    AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "3楼包装取料", 0, tray.trayCode, "");
                                                                    if (createTask.success == true)
                                                                    {
                                                                        j = 2;
                                                                        // This branch reports oneTrayWeight1, where the
                                                                        // first flow reports oneTrayWeight.
                                                                        string weight1 = (double.Parse(tray.oneTrayWeight1) / 100.00).ToString();
                                                                        ERPService.packageInfo(tray.machineNo, tray.trayCode, "", weight1, 1);
                                                                        CMMLog.Debug("包装下线流程：AMS调用API成功！");
                                                                    }
                                                                    else
                                                                    {
                                                                        CMMLog.Debug("包装下线流程：AMS调用API失败，开始重新调用！");
                                                                        break;
                                                                    }
                                                                }

                                                                CMMLog.Debug("包装下线流程：接受并读取包装机通道里面的物料信息，并将其写入MachineInfo中间表中！接收到的信息：" + JsonConvert.SerializeObject(trayCode.result));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            CMMLog.Debug("包装下线流程：tray==null!");
                                                            Console.WriteLine("包装下线流程：tray==null!");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CMMLog.Debug(string.Format("包装下线流程：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                        Console.WriteLine(string.Format("包装下线流程：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                    }
                                                }
                                                else
                                                    CMMLog.Debug(string.Format("包装下线流程：MES接口数据返回空值！MES接口数据:{0}", mesInfo));
                                            }
                                            else if (Settings.mesOpen == "1")
                                            {
                                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：获取MES之后进入info判断！");

                                                OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                {
                                                    addr = pmInfo.readAddr + 10,
                                                    dataNum = 90,
                                                    host = pmInfo.ip,
                                                    port = pmInfo.port
                                                });
                                                if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                {
                                                    // Group "2" is written into isOne on any placeholder
                                                    // MachineInfo row or MachineInfoTwo row that
                                                    // GetMachineData creates or updates in this branch.
                                                    GetMachineData(trayCode.result, false, "2");

                                                    MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");
                                                    if (tray != null)
                                                    {
                                                        if (tray.addState == 0)
                                                        {
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.None);

                                                            CMMLog.Debug("包装下线流程-" + pmInfo.location + "：叠托层数为0，不允许生成任务");
                                                        }
                                                        else if (tray.trayCode != "0" && !string.IsNullOrEmpty(tray.trayCode))
                                                        {
                                                            string timeStamp = ProcessHelper.GetTimeStamp(31, 1, 1);
                                                            AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "3楼包装取料", 0, tray.trayCode, timeStamp);
                                                            if (createTask.success == true)
                                                            {
                                                                string weight = (double.Parse(tray.oneTrayWeight1) / 100.00).ToString();
                                                                // As in the first flow's no-MES branch, ERP type 1
                                                                // is reported, with the lot number and
                                                                // oneTrayWeight1.
                                                                ERPService.packageInfo(tray.machineNo, tray.trayCode, tray.lotNo, weight, 1);
                                                            }
                                                        }
                                                    }
                                                    else
                                                        CMMLog.Debug("包装下线流程-" + pmInfo.location + "：tray==null!");
                                                }
                                                else
                                                {
                                                    CMMLog.Debug(string.Format("包装下线流程-{0}：3楼包装至复称获取MODBUS值错误！trayCode.errCode:{1},trayCode.result.Length:{2}", pmInfo.location, trayCode.errCode, trayCode.result.Length));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            TN_I_TASK_MST task = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.Or(Query.EQ("CN_S_START_BIT", FuBit), Query.EQ("CN_S_END_BIT", FuBit)), "TN_I_TASK_MST");
                                            if (task != null)
                                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！任务号为：" + task.CN_S_TASK_NO);
                                            else
                                                CMMLog.Debug($"包装下线流程-{pmInfo.location}：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！");
                                        }
                                    }
                                    else
                                        CMMLog.Debug("包装下线流程-" + pmInfo.location + "：包装机起点或者复称起点终点有任务在执行中！包装机点位：" + pmInfo.location + ",复称点位：" + FuBit);
                                }
                                else
                                    CMMLog.Debug("包装下线流程-" + pmInfo.location + "：包装机通道0里面的数据不为1！result为：" + JsonConvert.SerializeObject(readRes));
                            }
                            else
                                CMMLog.Debug("包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                        }
                        else
                            CMMLog.Debug("包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                    }
                    catch (Exception e)
                    {
                        CMMLog.Debug("包装下线流程-" + pmInfo.location + ":" + e.Message);
                    }
                }
                else
                {
                    CMMLog.Debug("当前包装机起点终点有任务正在执行，请确认当前包装机的任务是否取货卸货完成！包装机货位编码：" + pmInfo.location);
                }
            }
            else
            {
                CMMLog.Debug("当前machineInfo中间表已存在数据：" + JsonConvert.SerializeObject(machineInfo));
            }
        }

        /// <summary>
        /// 一号厂房包装下线：包装机满托送往复称平台，并创建任务
        /// </summary>
        internal static void CheckPackingMachineThree(Settings.PlcInfo pmInfo)
        {
            // This is the same flow for group "3" and the platform with deviceType "25". ERP
            // receives type 2 instead of 1.
            MESHelper.MachineInfo machineInfo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.And(Query.EQ("isOne", "3"), Query.EQ("occupy", "1")), "MachineInfo");
            // Group "3" is paired with the deviceType "25" platform. Log lines carry an extra
            // prefix, so this flow's entries can be told apart. The task type text and the ERP
            // type also differ from the other two flows.
            if (machineInfo == null)
            {
                if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.PickUpEndFree(pmInfo.location))
                {
                    try
                    {
                        OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                        {
                            dataNum = 1,
                            addr = pmInfo.readAddr,
                            host = pmInfo.ip,
                            port = pmInfo.port
                        });
                        if (readRes != null && readRes.errCode == 0)
                        {
                            if (readRes != null && readRes.errCode == 0 && readRes.result.Count() > 0)
                            {
                                CMMLog.Debug(string.Format("一号厂房 包装下线流程-{0}：读取包装机通道号为：{1}里面的值为{2}", pmInfo.location, pmInfo.readAddr, readRes.result[0]));
                                if (readRes.result[0] == 1)
                                {
                                    //看下复称位置
                                    string FuBit = Settings.GetPlcInfo().Where(a => a.deviceType == "25").FirstOrDefault().location;
                                    // These free checks are made against the deviceType "25"
                                    // platform location.
                                    if (ProcessHelper.PickUpStartFree(pmInfo.location) && ProcessHelper.CheckEndFree(FuBit) && ProcessHelper.PickUpStartFree(FuBit))
                                    {
                                        // The state row for the "25" platform is read and seeded
                                        // separately from the other two platforms.
                                        SecondWeighState SecondWeighState = GetSecondWeighState(pmInfo.location, "25");
                                        CMMLog.Debug(string.Format("一号厂房 包装下线流程-{0}：判断复称位置空满状态为:{1},ng状态为：{2}", pmInfo.location, SecondWeighState.full, SecondWeighState.ng));
                                        if (SecondWeighState.full == 0)
                                        {
                                            if (Settings.mesOpen == "0")
                                            {
                                                MESHelper.MachineInfoCache mesInfo = MESHelper.GetPackingMachineInfo(pmInfo.location);
                                                if (mesInfo != null)
                                                {
                                                    CMMLog.Debug("一号厂房 包装下线流程：获取MES之后进入info判断！");
                                                    Console.WriteLine("一号厂房 包装下线流程：获取MES之后进入info判断！");
                                                    OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                    {
                                                        addr = pmInfo.readAddr + 10,
                                                        dataNum = 90,
                                                        host = pmInfo.ip,
                                                        port = pmInfo.port
                                                    });
                                                    if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                    {
                                                        GetMachineData(trayCode.result, true, "");

                                                        MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");
                                                        if (tray != null)
                                                        {
                                                            if (tray.addState == 0)
                                                            {
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                                MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.Single);

                                                                CMMLog.Debug("一号厂房 包装下线流程：叠托层数为0，不允许生成任务");
                                                            }
                                                            else if (tray.trayCode != "0" && tray.trayCode != "" && tray.trayCode != null)
                                                            {
                                                                int j = 1;
                                                                while (j == 1)
                                                                {
                                                                    // The task type text differs from the other two
                                                                    // flows. Apart from that and FuBit, the call is the
                                                                    // same.
                                                                    AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "一号厂房包装取料", 0, tray.trayCode, "");
                                                                    if (createTask.success == true)
                                                                    {
                                                                        j = 2;
                                                                        string weight1 = (double.Parse(tray.oneTrayWeight1) / 100.00).ToString();
                                                                        // Type 2 is reported here, where the other two flows
                                                                        // pass 1. The weight is oneTrayWeight1, as in
                                                                        // CheckPackingMachineTwo.
                                                                        ERPService.packageInfo(tray.machineNo, tray.trayCode, "", weight1, 2);
                                                                        CMMLog.Debug("一号厂房 包装下线流程：AMS调用API成功！");
                                                                    }
                                                                    else
                                                                    {
                                                                        CMMLog.Debug("一号厂房 包装下线流程：AMS调用API失败，开始重新调用！");
                                                                        break;
                                                                    }
                                                                }

                                                                CMMLog.Debug("一号厂房 包装下线流程：接受并读取包装机通道里面的物料信息，并将其写入MachineInfo中间表中！接收到的信息：" + JsonConvert.SerializeObject(trayCode.result));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            CMMLog.Debug("一号厂房 包装下线流程：tray==null!");
                                                            Console.WriteLine("一号厂房 包装下线流程：tray==null!");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        CMMLog.Debug(string.Format("一号厂房 包装下线流程：一号厂房包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                        Console.WriteLine(string.Format("一号厂房 包装下线流程：一号厂房包装至复称获取MODBUS值错误！trayCode.errCode:{0},trayCode.result.Length:{1}", trayCode.errCode, trayCode.result.Length));
                                                    }
                                                }
                                                else
                                                    CMMLog.Debug(string.Format("一号厂房 包装下线流程：MES接口数据返回空值！MES接口数据:{0}", mesInfo));
                                            }
                                            else if (Settings.mesOpen == "1")
                                            {
                                                CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：获取MES之后进入info判断！");

                                                OITcpHelper.RegisterReadOutPutResult trayCode = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                                                {
                                                    addr = pmInfo.readAddr + 10,
                                                    dataNum = 90,
                                                    host = pmInfo.ip,
                                                    port = pmInfo.port
                                                });
                                                if (trayCode.errCode == 0 && trayCode.result.Length == 90)
                                                {
                                                    // Group "3" tags any placeholder rows created or
                                                    // updated in the no-MES branch.
                                                    GetMachineData(trayCode.result, false, "3");

                                                    MESHelper.MachineInfo tray = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo");
                                                    if (tray != null)
                                                    {
                                                        if (tray.addState == 0)
                                                        {
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("machineNo", pmInfo.location), "MachineInfo", RemoveFlags.None);
                                                            MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("machineNo", pmInfo.location), "MachineInfoTwo", RemoveFlags.None);

                                                            CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：叠托层数为0，不允许生成任务");
                                                        }
                                                        else if (tray.trayCode != "0" && !string.IsNullOrEmpty(tray.trayCode))
                                                        {
                                                            string timeStamp = ProcessHelper.GetTimeStamp(31, 1, 1);
                                                            AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), pmInfo.location, FuBit, "一号厂房包装取料", 0, tray.trayCode, timeStamp);
                                                            if (createTask.success == true)
                                                            {
                                                                string weight = (double.Parse(tray.oneTrayWeight1) / 100.00).ToString();
                                                                // This is also type 2, with the lot number, for the
                                                                // no-MES branch.
                                                                ERPService.packageInfo(tray.machineNo, tray.trayCode, tray.lotNo, weight, 2);
                                                            }
                                                        }
                                                    }
                                                    else
                                                        CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：tray==null!");
                                                }
                                                else
                                                {
                                                    CMMLog.Debug(string.Format("一号厂房 包装下线流程-{0}：一号厂房包装至复称获取MODBUS值错误！trayCode.errCode:{1},trayCode.result.Length:{2}", pmInfo.location, trayCode.errCode, trayCode.result.Length));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            TN_I_TASK_MST task = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.Or(Query.EQ("CN_S_START_BIT", FuBit), Query.EQ("CN_S_END_BIT", FuBit)), "TN_I_TASK_MST");
                                            if (task != null)
                                                CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！任务号为：" + task.CN_S_TASK_NO);
                                            else
                                                CMMLog.Debug($"一号厂房 包装下线流程-{pmInfo.location}：检查复称中间表是否为空，不为空则检查其数据full以及ng是否为0和1！");
                                        }
                                    }
                                    else
                                        CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：包装机起点或者复称起点终点有任务在执行中！包装机点位：" + pmInfo.location + ",复称点位：" + FuBit);
                                }
                                else
                                    CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：包装机通道0里面的数据不为1！result为：" + JsonConvert.SerializeObject(readRes));
                            }
                            else
                                CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                        }
                        else
                            CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + "：未读取到包装机通道0里面的数据！！！result:" + JsonConvert.SerializeObject(readRes));
                    }
                    catch (Exception e)
                    {
                        CMMLog.Debug("一号厂房 包装下线流程-" + pmInfo.location + ":" + e.Message);
                    }
                }
                else
                {
                    CMMLog.Debug("一号厂房 当前包装机起点终点有任务正在执行，请确认当前包装机的任务是否取货卸货完成！包装机货位编码：" + pmInfo.location);
                }
            }
            else
            {
                CMMLog.Debug("一号厂房 当前machineInfo中间表已存在数据：" + JsonConvert.SerializeObject(machineInfo));
            }
        }

        /// <summary>
        /// 三楼卸托完成：托盘平台地检浮空阻挡到位（空到位）1012
        /// </summary>
        /// <param name="plc"></param>
        internal static void PickUpFullDoorUnload(string ip, string taskNo)
        {
            // The device is found by IP alone, and the first configured match is used. Unlike
            // SecondWeightSafe, the port is not compared here.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            // Two registers starting at writeAddr are both set to 1, to confirm that a full tray
            // has arrived.
            int[] WriteResult = new int[] { 1, 1 };//2400
            //2400写1，表示收到满托1012
            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
            {
                host = ip,
                addr = plc.writeAddr,
                data = WriteResult,
                port = plc.port
            }, "");
            // The confirmation read only happens when the write of 1, 1 succeeded. A failed write
            // ends the call without any log line.
            if (write.errCode == 0)
            {
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = ip,
                    addr = plc.readAddr + 1,
                    port = plc.port
                });
                // A failed read logs an empty value.
                CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes?.result?[0]));
                Console.WriteLine(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes?.result?[0]));
                // Any value other than 2 leaves the AGV waiting. Nothing more is written, so the
                // next call repeats both the write and the read.
                if (readRes != null && readRes.errCode == 0)
                {
                    // A value of 2 at readAddr+1 means the platform has taken the tray. Only then
                    // is the AGV told to leave, with parameter 10 set to 1.
                    if (readRes.result[0] == 2)
                    {
                        // Step 1012 is logged as success before the AGV's parameter is changed.
                        WorkFlowAction.TrackLog(taskNo, 10, 1012, "success", "", "", "", 0, 0, 0);
                        TSHelper.GoToAGV(taskNo, 10, 1);    //通知小车离开
                    }
                }
                else
                    CMMLog.Debug(string.Format("包装下线：1012，readRes：{0},readRes.errCode:{1}", readRes, readRes?.errCode));
            }
        }

        /// <summary>
        /// 三楼卸托完成：载货平台到位(有料到位)1112
        /// </summary>
        /// <param name="plc"></param>
        internal static void PickUpFullUnload(string ip, string taskNo)
        {
            // Found by IP only. The empty-string check below runs after this lookup, so an empty
            // ip finds no device and goes to the else branch, which does not touch plc.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            if (ip != "")
            {
                // Reads the handshake register at readAddr+1. The answer in this method goes to
                // writeAddr+1, on the device's write side.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = ip,
                    addr = plc.readAddr + 1,
                    port = plc.port
                });
                // Both log lines read result[0] directly, so they expect the read to have returned
                // data before the null check below.
                CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
                Console.WriteLine(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
                if (readRes != null && readRes.errCode == 0)
                {
                    // Value 2 is acknowledged by writing 2 back. The AGV is only moved on if that
                    // write succeeds.
                    if (readRes.result[0] == 2)
                    {
                        OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            host = ip,
                            addr = plc.writeAddr + 1,
                            data = 2,
                            port = plc.port
                        }, "PickUpFullUnload");
                        if (write.errCode == 0)
                            TSHelper.GoToAGV(taskNo, 10, 2);
                        // These two log lines run after the write whether or not it succeeded. The
                        // AGV parameter change depends on the write.
                        CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为2.", plc.location, plc.writeAddr + 1));
                        Console.WriteLine(string.Format("写入设备{0}通道{1}里面数据为2.", plc.location, plc.writeAddr + 1));
                    }
                }
                else
                    CMMLog.Debug(string.Format("包装下线，1112，readRes={0}", readRes));
            }
            else
                CMMLog.Debug("包装下线，1112，ip=null!");
        }

        /// <summary>
        /// 三楼卸托完成：载托上升到顶1212
        /// </summary>
        /// <param name="plc"></param>
        internal static void PickUpFullComplete(string ip, string taskNo)
        {
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            if (ip != "")
            {
                // The same readAddr+1 register steps through 3 and then 4 over successive calls.
                // Each call acts only on the value it finds at that moment.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = ip,
                    addr = plc.readAddr + 1,
                    port = plc.port
                });
                CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
                Console.WriteLine(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
                if (readRes != null && readRes.errCode == 0)
                {
                    // The device reports 3 and is acknowledged with 3. On 4 the step is logged and
                    // the AGV gets parameter 10 set to 5.
                    if (readRes.result[0] == 3)
                    {
                        // Value 3 only gets the echo. The AGV is not touched until a later call
                        // reads 4.
                        OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            host = ip,
                            addr = plc.writeAddr + 1,
                            data = 3,
                            port = plc.port
                        }, "");
                        CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为3.", plc.location, plc.writeAddr + 1));
                        Console.WriteLine(string.Format("写入设备{0}通道{1}里面数据为3.", plc.location, plc.writeAddr + 1));
                    }
                    else if (readRes.result[0] == 4)
                    {
                        //更新WorkflowTrackLog
                        WorkFlowAction.TrackLog(taskNo, 10, 1212, "success", "", "", "", 0, 0, 0);
                        // Parameter 10 goes to 5. This sequence sets 1 in PickUpFullDoorUnload,
                        // then 2 in PickUpFullUnload, and ends on 5 here.
                        TSHelper.GoToAGV(taskNo, 10, 5);

                    }
                }
                else
                    CMMLog.Debug(string.Format("包装下线，1212，readRes={0}!", readRes));
            }
            else
                CMMLog.Debug("包装下线，1212，ip=null!");
        }

        /// <summary>
        /// 三楼卸托完成：托盘平台下降到底，液压站释放完毕1215
        /// </summary>
        internal static void PickUpFullDoorComplete(string ip, string taskNo)
        {
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            // Unlike the two methods above, this checks the device itself for null rather than the
            // ip string. It also writes without reading first.
            if (plc != null)
            {
                // This always writes 3 to writeAddr+1.
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    host = ip,
                    addr = plc.writeAddr + 1,
                    data = 3,
                    port = plc.port
                }, "");
                CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为4.", plc.location, plc.writeAddr + 1));
                Console.WriteLine(string.Format("写入设备{0}通道{1}里面数据为4.", plc.location, plc.writeAddr + 1));
            }
            else
                CMMLog.Debug("包装下线，4，ip=null!");
        }



        /// <summary>
        /// 满托至复称机起点完成：托盘平台地检浮空阻挡到位（空到位）
        /// </summary>
        /// <param name="agv"></param>
        internal static void SecondWeightSafe(string ip, string taskNo, int port)
        {
            // Several platforms can share an IP, so the port is also matched here.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip && a.port == port).FirstOrDefault();
            // Two registers from writeAddr are set to 1. This is the same pair
            // PickUpFullDoorUnload writes on the packing side.
            int[] WriteResult = new int[] { 1, 1 };//2400
            //2400写1，表示收到满托1012
            OITcpHelper.BaseResponseModel result = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
            {
                host = ip,
                addr = plc.writeAddr,
                data = WriteResult,
                port = plc.port
            }, "");
            CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为1.", plc.location, plc.writeAddr));

            // The read is made whether or not the write above succeeded. No write result is
            // checked in this method.
            OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
            {
                dataNum = 1,
                host = plc.ip,
                addr = plc.readAddr + 1,
                port = plc.port
            });
            CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
            if (readRes != null && readRes.errCode == 0)
            {
                // 2 is the only value acted on. Anything else leaves the AGV where it is until the
                // next call.
                if (readRes.result[0] == 2)
                {
                    // Logged as step 1013. Parameter 10 becomes 3, where the packing-side 1012
                    // step uses 1.
                    WorkFlowAction.TrackLog(taskNo, 10, 1013, "success", "", "", "", 0, 0, 0);
                    TSHelper.GoToAGV(taskNo, 10, 3);    //通知小车离开
                }
            }
        }


        /// <summary>
        /// 满托至复称机起点完成：托盘平台到底
        /// </summary>
        /// <param name="ip"></param>
        internal static void CheckUpReqUnload(string Bit, string taskNo)
        {
            // The platform is found by its location, not by IP, because the caller passes a bit
            // code here.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.location == Bit).FirstOrDefault();
            if (plc != null)
            {
                // The task row supplies two things: the tray code, through CN_S_BATCH_NO, and the
                // Ext2 value that is split into registers 16–17.
                TN_I_TASK_MST mst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST");
                // The task's batch number is the tray code that links it to its MachineInfo row.
                MESHelper.MachineInfo machines = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "MachineInfo");
                if (machines != null)

                {
                    CMMLog.Debug("进入machine判断");
                    // jsonData is the JSON list GetMachineData stored from the first 20 registers
                    // of the packing block. Entries 0–15 are therefore the raw packing registers:
                    // tray code, location, weight words and flags.
                    List<int> machinedown = JsonConvert.DeserializeObject<List<int>>(machines.jsonData);
                    // Registers 0–15 are copied from the packing machine's raw data. Registers
                    // 10–11 are cleared, 14–15 are overwritten from the stored record, and 16–17
                    // carry the Ext2 value. All 18 registers are then written at writeAddr+10.
                    int[] machine = new int[18];
                    // Copies entries 0–15 unchanged. This includes the tray code in 0–2, the
                    // location in 3 and the three weight pairs in 4–9.
                    for (int i = 0; i <= 15; i++)
                    {
                        machine[i] = machinedown[i];
                    }
                    // Registers 10 and 11 go out as 0. In GetMachineData's no-MES path, the
                    // stacking flag from register 11 is stored as overlappingLayers, which is
                    // written to register 14 here.
                    machine[10] = 0;
                    machine[11] = 0;
                    //10-11不需要取到
                    machine[14] = int.Parse(machines.overlappingLayers);
                    // overlappingLayers and bagNo go through int.Parse, so they must hold whole
                    // numbers. A null or empty value throws before any register is written, and no
                    // try in this method catches it.
                    CMMLog.Debug(string.Format("machine.machinedown[14]:{0}", machine[14]));
                    machine[15] = int.Parse(machines.bagNo);
                    CMMLog.Debug(string.Format("machine.machinedown[15]:{0}", machine[15]));
                    for (int i = 16; i <= 17; i++)
                    {
                        // For an even i the first half of the 32-digit string, the high word, is
                        // taken. For an odd i the second half, the low word, is taken.
                        int index = (i % 2 == 0) ? 0 : 16;
                        // This splits the 32-bit value in Ext2 into two 16-bit registers, high
                        // word first. Index 16 takes the first 16 of the 32 binary digits and
                        // index 17 the last 16. For example, 100000 becomes 1 and 34464.
                        machine[i] = Convert.ToInt32(Convert.ToString(int.Parse(mst.Ext2), 2).PadLeft(32, '0').Substring(index, 16), 2);
                    }
                    CMMLog.Debug(JsonConvert.SerializeObject(machine));
                    // 18 registers are written from writeAddr+10, the same offset the packing
                    // block was read from on the packing machine.
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        addr = plc.writeAddr + 10,
                        host = plc.ip,
                        data = machine,
                        port = plc.port
                    }, "");

                    CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为:{2}.", plc.location, plc.writeAddr + 10, JsonConvert.SerializeObject(machine)));



                    //写重量  info.oneTrayWeight直接为复称获取到的数据，不需要转化
                    int[] oneTrayWeigh = new int[2];
                    // The weight is split into a high word and a low word for two registers. For
                    // example, 100000 gives 1 and 34464. This assumes a non-negative value.
                    oneTrayWeigh[0] = int.Parse(machines.oneTrayWeight) / 65536;
                    // The weight uses oneTrayWeight from MachineInfo, the value GetMachineData
                    // decoded from registers 8–9. For a value under 65536 the high word is 0. For
                    // example, 12345 gives 0 and 12345.
                    oneTrayWeigh[1] = int.Parse(machines.oneTrayWeight) % 65536;

                    // The weight words go to writeAddr+4 and writeAddr+5.
                    write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        addr = plc.writeAddr + 4,
                        host = plc.ip,
                        data = oneTrayWeigh,
                        port = plc.port
                    }, "");
                    CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为:{2}.", plc.location, plc.writeAddr + 4, JsonConvert.SerializeObject(oneTrayWeigh)));

                    //2401写2，告诉满托至复称机起点完成：托盘平台到底
                    OITcpHelper.BaseResponseModel result = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        host = plc.ip,
                        addr = plc.writeAddr + 1,
                        data = 2,
                        port = plc.port
                    }, "CheckUpReqUnload");
                    // The 2 at writeAddr+1 is written last. By the time it is set, the tray data
                    // and weight writes have already been sent.
                    CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为2.", plc.location, plc.writeAddr + 1));
                }
                else
                    CMMLog.Debug("machine判断错误，为null!");
            }
            else
                CMMLog.Debug("包装下线，1113，ip=null!");
        }

        /// <summary>
        /// 满托至复称机起点完成：托盘平台下降到底，液压站释放完毕（去往复称）
        /// </summary>
        /// <param name="ip"></param>
        internal static void CheckUpUnloadComplete(string ip, string cN_S_TASK_NO, string machineNo, int port)
        {
            // Matched by IP and port, because several platforms can share an IP. The port stored
            // in the queue row below is taken from this device.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip && a.port == port).FirstOrDefault();
            // Writing 2 to writeAddr+1 ends the unload. An ActionControlModel row (action "1") is
            // then stored once per IP and tray. SecondWeightActionOne processes it later.
            int[] value = new int[] { 2 };
            // A one-element array written with the multi-register call sets only writeAddr+1.
            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
            {
                host = ip,
                addr = plc.writeAddr + 1,
                data = value,
                port = plc.port
            }, "");
            // The task's CN_S_BATCH_NO is the tray code. It keys the queue row here and, in
            // SecondWeightActionOne, finds the tray's MachineInfo and ERP report rows.
            var mst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", cN_S_TASK_NO), "TN_I_TASK_MST");
            // Action "1" with this IP and tray identifies one pending re-weigh result. The port is
            // not part of the key.
            IMongoQuery query = Query.And(Query.EQ("actionNo", "1"), Query.EQ("ext1", ip), Query.EQ("ext2", mst.CN_S_BATCH_NO));

            ActionControlModel existing = MongoDBSingleton.Instance.FindOne<ActionControlModel>(query, "ActionControlModel");
            // This checks for an existing row first, so repeated callbacks for the same tray do
            // not queue a second action.
            if (existing == null)
            {
                // machince is the packing machine number passed in by the caller.
                // SecondWeightActionOne uses it together with the tray code to find the ERP report
                // row.
                MongoDBSingleton.Instance.Insert<ActionControlModel>(new ActionControlModel()
                {
                    actionNo = "1",
                    ext1 = ip,
                    ext2 = mst.CN_S_BATCH_NO,
                    ext3 = plc.port,
                    machince = machineNo
                }, "ActionControlModel");
            }
        }

        /// <summary>
        /// 满托至复称机起点完成：阻挡平台升起到位
        /// </summary>
        /// <param name="ip"></param>
        internal static bool SecondWeightSafeComplete(string ip, string cN_S_TASK_NO)
        {

            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            bool result = true;
            if (ip != "")
            {
                result = true;
            }
            else
            {
                CMMLog.Debug("包装下线，4，ip=null!");
            }
            // Returns true in both branches. The ip check only decides whether a log line is
            // written.
            return result;
        }


        /// <summary>
        /// 有某个变量变化，同步更新重量、毛重、min等信息
        /// </summary>
        internal static void SecondWeightActionOne(ActionControlModel model)
        {
            // Any exception, including one from a null read result, is logged with its message. A
            // queue row that has not yet been removed stays in ActionControlModel for a later
            // call.
            try
            {
                // ext1 and ext3 hold the platform's IP and port, ext2 the tray code and machince
                // the packing machine, as stored by CheckUpUnloadComplete.
                Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == model.ext1 && a.port == model.ext3).FirstOrDefault();
                // A queue row whose IP and port match no configured device is only logged, and it
                // stays in the table.
                if (plc != null)
                {
                    bool nextResult = false;
                    // 28 registers are read from readAddr+1. result[0] is the cycle register,
                    // result[2] the result code, result[4]–[5] the weight words read for the ERP
                    // report, and result[5]–[6] the pair GetOKWeight stores.
                    OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 28,//2429,28个数据
                        addr = plc.readAddr + 1,
                        host = plc.ip,
                        port = plc.port
                    });

                    // Logs the whole read result as JSON, followed by the number of values
                    // returned.
                    CMMLog.Info("SecondWeightActionOne: " + JsonConvert.SerializeObject(readRes) + $"{readRes.result.Length}");
                    // An empty result skips every step below, including the MachineInfo, ERP and
                    // SecondWeighState updates.
                    if (readRes.result.Length != 0)

                    {
                        CMMLog.Debug(string.Format("读取设备{0},ip:{1}通道{2}里面数据为{3}.", plc.location, plc.ip, plc.readAddr + 1, readRes.result[2]));
                        // The result code is stored on the tray's MachineInfo row on every pass,
                        // before any branch.
                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfo>(Query.EQ("trayCode", model.ext2), Update.Set("secondNg", readRes.result[2]), UpdateFlags.None);

                        // A value of 3 in register 0 means the weigh cycle has ended. The
                        // write-back register is cleared before any task is created.
                        if (readRes.result[0] == 3)
                        {
                            //写2403的值为0
                            int[] result = new int[1];
                            // new int[1] holds a single 0, so this clears only writeAddr+1.
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                            {
                                host = plc.ip,
                                addr = plc.writeAddr + 1,
                                data = result,
                                port = plc.port
                            }, "");
                        }
                        //复称进入缓存架：若复称检测符合要求，则调用WMS生成任务
                        if (readRes.result[0] == 3 && readRes.result[2] == 1)
                        {
                            // The weight words are saved for the tray before WMS is called.
                            // WriteCacheStackingData can then send them when the tray later
                            // reaches the stacking device.
                            GetOKWeight(readRes.result, model.ext2);
                            CMMLog.Info("SecondWeightActionOne: 准备生成复称入缓存架任务，开始确定托盘号:" + model.ext2);
                            string newEndLocation = "", wRKNum = "";
                            // WMSIn gets the platform location and the tray code from the queue
                            // row. The two ref strings receive output from WMSIn.
                            nextResult = WMSHelper.WMSIn(plc.location, model.ext2, ref wRKNum, ref newEndLocation, "", "");
                            if (nextResult)
                            {
                                CMMLog.Info("SecondWeightActionOne:任务生成成功，处理后续逻辑");
                                // Removing the queue row by _id stops this tray from being handled
                                // again. When WMSIn fails, the row is kept, so a later call with
                                // the same row repeats the whole read.
                                if (MongoDBSingleton.Instance.Remove<ActionControlModel>(Query.EQ("_id", model._id), "ActionControlModel", RemoveFlags.Single))
                                {
                                    CMMLog.Info($"SecondWeightActionOne: 中间表ActionControlModel数据删除成功，id:{model._id}");
                                }
                                else
                                    CMMLog.Info($"SecondWeightActionOne: 【ActionControlModel】表删除失败，id：{model._id}");
                                //写复称任务生成完成信号
                                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                                {
                                    addr = plc.writeAddr + 3,
                                    host = plc.ip,
                                    port = plc.port,
                                    data = 1
                                }, "");
                                // writeAddr+3 is set to 1. SecondWeightInCache4 writes the same
                                // register when the tray leaves the platform.
                                CMMLog.Info($"SecondWeightActionOne: 复称任务任务生成完成，ip:{plc.ip},端口:{plc.port},写入通道{plc.writeAddr + 3} 的值为1");
                            }
                            else
                                CMMLog.Info("SecondWeightActionOne:任务生成失败");
                        }

                        // Register 2 equal to 2 is the return signal. It also goes through WMSIn,
                        // but it does not depend on register 0.
                        if (readRes.result[2] == 2)//返料信号
                        {
                            // This branch does not need result[0] to be 3, and it does not call
                            // GetOKWeight, so no re-weigh weight is stored for a returned tray. It
                            // cannot run in the same pass as the branch above, which needs
                            // result[2] to be 1.
                            CMMLog.Info("SecondWeightActionOne: 准备生成复称入缓存架NG任务，开始确定托盘号:" + model.ext2);
                            string newEndLocation = "", wRKNum = "";
                            nextResult = WMSHelper.WMSIn(plc.location, model.ext2, ref wRKNum, ref newEndLocation, "", "");
                            if (nextResult)
                            {

                                // Unlike the OK branch, a failed removal here is not logged.
                                if (MongoDBSingleton.Instance.Remove<ActionControlModel>(Query.EQ("_id", model._id), "ActionControlModel", RemoveFlags.Single))
                                {
                                    CMMLog.Info($"SecondWeightActionOne: 中间表ActionControlModel数据删除成功，id:{model._id}");

                                }
                                // This is the same writeAddr+3 value of 1 as in the OK branch.
                                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                                {
                                    addr = plc.writeAddr + 3,
                                    host = plc.ip,
                                    port = plc.port,
                                    data = 1
                                }, "");
                                CMMLog.Info("SecondWeightActionOne: 复称入缓存架NG流程：WMS生成任务成功！");
                            }
                            else
                                CMMLog.Info("SecondWeightActionOne: 复称入缓存架NG流程：WMS生成任务失败！");
                        }

                        //添加重量差，复称重量写入ERP的报表数据
                        List<ERPService.packageInfoModel> packinfolist = MongoDBSingleton.Instance.Find<ERPService.packageInfoModel>(Query.And(Query.EQ("machineNo", model.machince)
                            , Query.EQ("trayCode", model.ext2), Query.EQ("weight2", "")), "packageInfoModel");
                        // This step and the ones below run on every pass with a non-empty read,
                        // not only after the cycle has ended. Only report rows whose weight2 is
                        // still empty match, so once one pass fills weight2, later passes find
                        // nothing for that tray.
                        if (packinfolist.Count > 0)
                        {
                            // If several open rows exist for the same machine and tray, the one
                            // with the latest time is filled.
                            ERPService.packageInfoModel packinfo = packinfolist.OrderByDescending(a => a.time).First();
                            if (packinfo != null)
                            {
                                CMMLog.Info($"SecondWeightActionOne: machine:{packinfo.machineNo},trayCode:{packinfo.trayCode},weight:{packinfo.weight}");

                                // This is the re-weigh value from registers 4–5 (high word first),
                                // divided by 100 and shown with two decimals. For example, 1 and
                                // 34464 give 100000, which becomes "1000.00".
                                string weight = (decimal.Parse(Convert.ToInt32((Completion(readRes.result[4]) + Completion(readRes.result[5])), 2).ToString()) / new decimal(100)).ToString("F2");

                                CMMLog.Debug(string.Format("SecondWeightActionOne: 读取设备{0},ip:{1}通道{2}里面数据为{3}.", plc.location, plc.ip, plc.readAddr + 4, readRes.result[4]));
                                CMMLog.Debug(string.Format("SecondWeightActionOne: 读取设备{0},ip:{1}通道{2}里面数据为{3}.", plc.location, plc.ip, plc.readAddr + 5, readRes.result[5]));
                                CMMLog.Info($"SecondWeightActionOne: weight:{weight}");


                                // The difference is the packing weight minus the re-weigh weight,
                                // rounded to 2 places. For example, "1000.50" - "1000.00" gives
                                // 0.5.
                                string weightDifference = Math.Round(double.Parse(packinfo.weight) - double.Parse(weight), 2).ToString();

                                // The filter repeats weight2 "" and includes the row's time. Only
                                // the chosen row, or rows with exactly the same time, are updated.
                                MongoDBSingleton.Instance.Update<ERPService.packageInfoModel>(Query.And(Query.EQ("machineNo", model.machince), Query.EQ("time", packinfo.time)
                                    , Query.EQ("trayCode", packinfo.trayCode), Query.EQ("weight2", "")), Update.Set("weight2", weight).Set("weightDifference", weightDifference), UpdateFlags.None);
                            }
                            else
                                CMMLog.Info($"数据查询失败");
                        }
                        else
                            CMMLog.Info($"SecondWeightActionOne: packageInfoModel未找到数据，machineNo:{model.machince},trayCode:{model.ext2}");

                        // The ng state is stored against the platform that weighed the tray.
                        string locationbit = Settings.GetPlcInfo().Where(a => a.deviceType == plc.deviceType).FirstOrDefault().location;
                        // ng gets the same result code that was stored as secondNg on the tray's
                        // MachineInfo row above.
                        MongoDB.Driver.Builders.UpdateBuilder update = Update.Set("ng", readRes.result[2]);
                        // locationbit is the location of the first configured device that shares
                        // this platform's deviceType.
                        if (MongoDBSingleton.Instance.Update<SecondWeighState>(Query.EQ("location", locationbit), update, "SecondWeighState", UpdateFlags.None))
                        {
                            CMMLog.Info($"SecondWeightActionOne: 中间表SecondWeighState数据插入成功，location：" + locationbit);
                        }
                    }
                }
                else
                    CMMLog.Info($"SecondWeightActionOne: 复称平台未配置，ip：{model.ext1}，端口：{model.ext3}");
            }
            catch (Exception e)
            {
                CMMLog.Info($"SecondWeightActionOne err:" + e.Message);
            }
        }

        /// <summary>
        /// 将复称平台获取的物料重量更新到中间表MachineInfoTwo
        /// </summary>
        /// <param name="result"></param>
        /// <param name="trayCode"></param>
        private static void GetOKWeight(int[] result, string trayCode)
        {
            // With no matching row, nothing is stored and nothing is logged.
            MESHelper.MachineInfoTwo machineInfoTwo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode), "MachineInfo");
            if (machineInfoTwo != null)
            {
                // Registers 5 and 6 are stored as the text "high,low". WriteCacheStackingData
                // splits that text on the comma and writes the two parts back unchanged.
                string weight = result[5].ToString() + "," + result[6].ToString();
                // result comes from SecondWeightActionOne's read starting at readAddr+1, so
                // indexes 5 and 6 are the registers at readAddr+6 and readAddr+7. Each is kept as
                // a plain decimal number. For example, 1 and 500 give "1,500".
                CMMLog.Info("从复称平台获取的物料重量：" + weight);
                UpdateBuilder update = Update.Set("oneTrayWeightFC", weight);
                // The text overwrites oneTrayWeightFC on every MachineInfoTwo row with this tray
                // code.
                MongoDBSingleton.Instance.Update<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode), update, "MachineInfoTwo", UpdateFlags.None);
                CMMLog.Info("复称毛重更新到中间表MachineInfoTwo");
            }
        }

        /// <summary>
        /// 复称入缓存架1012
        /// </summary>
        /// <param name="plc"></param>
        internal static void SecondWeightInCache1012(string ip, string taskNo)
        {
            // The ip argument is compared with deviceType, not with the IP field.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            // A null ip does nothing and logs nothing. An empty ip only logs.
            if (ip != null)
            {
                if (ip != "")
                {
                    // Step 1012 is logged before parameter 10 is set to 1.
                    WorkFlowAction.TrackLog(taskNo, 10, 1012, "success", "", "", "", 0, 0, 0);
                    TSHelper.GoToAGV(taskNo, 10, 1);    //通知小车离开
                    // SecondRelax goes back to 0 once the AGV leaves for the cache rack.
                    // SecondWeightInCache4 sets it to 1.
                    SecondRelax = 0;
                }
                else
                    CMMLog.Info("复称入缓存架，1012，ip=null!");
            }
        }

        /// <summary>
        /// 复称入缓存架1214
        /// 复称入缓存架离开感应处
        /// </summary>

        internal static void SecondWeightInCache4(string ip, string taskNo)
        {
            CMMLog.Info("离开复称平台，任务处理开始");
            // As in SecondWeightInCache1012, ip is matched against deviceType. This device
            // receives both the state reset and the register write at the end.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            // A missing task skips the state reset and the MachineInfo removal, but the register
            // write at the end still happens.
            TN_I_TASK_MST mst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST");
            if (mst != null)
            {
                string trayCode = mst.CN_S_BATCH_NO;
                // An empty tray code skips the same steps. A null tray code passes this check.
                if (trayCode != "")
                {
                    // The state row is reset to ng 0 and full 0 for the platform found by
                    // deviceType, so the packing flows can send the next tray.
                    SecondWeighState machine = MongoDBSingleton.Instance.FindOne<SecondWeighState>(Query.EQ("location", GetSecondWeighBit()), "SecondWeighState");
                    // full 0 is what CheckPackingMachine and its two variants wait for before
                    // sending the next tray. ng is reset to 0 as well.
                    UpdateBuilder update = Update.Set("ng", 0).Set("full", 0);
                    CMMLog.Debug("开始更改复称状态中间表状态：full:0");
                    CMMLog.Debug("三楼双层缓存架卸货交互：trayCode:" + mst.CN_S_BATCH_NO);

                    // The tray's MachineInfo row is removed here, which lets the packing flows
                    // claim the platform again.
                    if (MongoDBSingleton.Instance.Remove<MESHelper.MachineInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "MachineInfo", RemoveFlags.Single))
                    {
                        CMMLog.Info("删除中间表MachineInfo的数据成功，tray:" + mst.CN_S_BATCH_NO);
                    }
                    else
                    {
                        CMMLog.Info("删除中间表MachineInfo的数据失败，tray:" + mst.CN_S_BATCH_NO);
                    }
                    // The reset is applied after the MachineInfo removal, whether or not that
                    // removal succeeded.
                    MongoDBSingleton.Instance.Update<SecondWeighState>(Query.EQ("location", plc.location), update, "SecondWeighState");
                    // SecondRelax is set to 1 only when the reset ran. SecondWeightInCache1012
                    // puts it back to 0.
                    SecondRelax = 1;
                }
            }
            //标记任务完成，允许下一轮复称操作
            if (plc != null)
            {
                // Sets writeAddr+3 to 1 on the device found by deviceType, even when the task or
                // the tray code was missing.
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    host = plc.ip,
                    addr = plc.writeAddr + 3,
                    data = 1,
                    port = plc.port
                }, "");

            }
        }

        /// <summary>
        /// Only moves the AGV on, with parameter 10 set to 3. No register is read or written, and
        /// nothing is logged.
        /// </summary>
        internal static void SecondWeightInCache1013(string taskNo)
        {
            TSHelper.GoToAGV(taskNo, 10, 3);    //通知小车离开
        }

        /// <summary>
        /// 允许复称平台再次启动工作
        /// </summary>
        /// <param name="ip"></param>
        internal static bool SecondWeightInCache6(string ip, string cN_S_TASK_NO)
        {
            // Always returns true, without reading or writing anything.
            return true;
        }

        /// <summary>
        /// 铲板缓存架入叠托：提示缓存架入叠盘机任务
        /// </summary>
        /// <param name="plc"></param>
        internal static void writeStackingMouth6(string loca, string taskNo)
        {
            // Only enabled devices at this location are used.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.location == loca && a.enable == 1).FirstOrDefault();
            // The device is logged as JSON, including when no device matched and the JSON is null.
            CMMLog.Info("缓存架入叠托:收到信号6，查询设备信息：" + JsonConvert.SerializeObject(plc) + "。");
            if (plc != null)
            {
                // The task row gives the tray code through CN_S_BATCH_NO.
                TN_I_TASK_MST mst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST");
                CMMLog.Info("缓存架入叠托:收到信号6，查询任务信息：" + JsonConvert.SerializeObject(mst) + "。");
                // WMSInfo holds the tray data DiePanTwo encodes. Without a row for this tray,
                // nothing is written and the 2 is not sent.
                ProcessHelper.WMSInfo machine = MongoDBSingleton.Instance.FindOne<ProcessHelper.WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), "WMSInfo");
                CMMLog.Info("缓存架入叠托:收到信号6，查询WMSInfo表信息：" + JsonConvert.SerializeObject(machine) + "。");
                if (machine != null)
                {
                    CMMLog.Info("writeStackingMouth6缓存架入叠托:写入信息");
                    // The weight and data registers are written first and the 2 at writeAddr+1
                    // afterwards, so the device gets the data before the signal.
                    WriteCacheStackingData(plc, mst, machine);
                    CMMLog.Info("writeStackingMouth6缓存架入叠托:写入2");
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        addr = plc.writeAddr + 1,
                        host = plc.ip,
                        port = plc.port,
                        data = 2
                    }, "writeStackingMouth6");
                    CMMLog.Info("writeStackingMouth6缓存架入叠托:2写入完成");
                }
            }
        }
        /// <summary>
        /// 缓存架入叠托13-15-13-1
        /// </summary>
        /// <param name="plc"></param>
        internal static void CacheStackingMouth(Settings.PlcInfo pmInfo)
        {
            try
            {
                // Reads the request register at readAddr+1.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = pmInfo.readAddr + 1,
                    host = pmInfo.ip,
                    port = pmInfo.port
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    // Only value 1 leads anywhere. Other values end the call with no log line.
                    if (readRes.result[0] == 1)
                    {
                        //判断当前叠托点是否有任务占用
                        List<TN_I_TASK_MST> endTasks = MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(Query.EQ("CN_S_END_BIT", pmInfo.location), "TN_I_TASK_MST");
                        // A task is only requested if the stacker is free as an end point and no
                        // task in the main table ends there.
                        if (ProcessHelper.CheckEndFree(pmInfo.location) && endTasks.Count == 0)
                        {
                            // WMSOut gets only the stacking device's location. A failure is
                            // logged, and the next call repeats the checks.
                            bool result = WMSHelper.WMSOut(pmInfo.location, "");
                            if (result)
                                CMMLog.Debug("调用WMS获取碟盘出库生成任务成功！");
                            else
                                CMMLog.Debug("调用WMS获取碟盘出库生成任务失败！");
                        }
                        else
                            CMMLog.Debug("检查当前叠托点是否有任务占用，或者MST主表中有缓存架入叠盘机的任务！");
                    }
                }
                else
                    CMMLog.Debug("缓存入叠盘机，创建任务，result=" + readRes.errMsg);
            }
            catch (Exception e)
            {
                // Logged as an error with the exception attached, where most flows above log only
                // the message.
                CMMLog.Error(e.Message, e);
            }
        }

        /// <summary>
        /// 空托盘出库任务的相关回调处理
        /// </summary>
        /// <param name="plc"></param>
        internal static void CacheStackingMouth1013(string ip, string taskNo)
        {
            // As elsewhere, ip is matched against deviceType.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                // Values 0 and 1 get the same answer of 1, so the handshake can start from either
                // value.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = plc.readAddr + 1,
                    host = plc.ip,
                    port = plc.port
                });
                // Values 0 and 1 are answered with 1. Value 2 lets the AGV leave with parameter 10
                // set to 3.
                if (readRes.result[0] == 0 || readRes.result[0] == 1)
                {
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        addr = plc.writeAddr + 1,
                        host = plc.ip,
                        port = plc.port,
                        data = 1
                    }, "");
                }
                else if (readRes.result[0] == 2)
                {
                    // No step is logged in this callback. DiscRemoverReqUnload logs 1013 for the
                    // same register value.
                    TSHelper.GoToAGV(taskNo, 10, 3);    //通知小车离开
                }
            }
            else
                CMMLog.Debug("缓存入叠盘机，1013，plc=null!");
        }
        /// <summary>
        /// 3楼缓存架入叠盘机写入阶段：复称重量与叠盘机数据写入PLC相关点位
        /// </summary>
        /// <param name="plc"></param>
        /// <param name="task"></param>
        /// <param name="machine"></param>
        public static void WriteCacheStackingData(Settings.PlcInfo plc, TN_I_TASK_MST task, ProcessHelper.WMSInfo machine)
        {
            // The MachineInfoTwo row holds the re-weigh weight text and the text fields DiePanTwo
            // encodes. Without it, this method writes nothing.
            MESHelper.MachineInfoTwo machineInfoTwo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", task.CN_S_BATCH_NO), "MachineInfoTwo");
            CMMLog.Info("缓存架入叠托:收到信号6，查询MachineInfoTwo表信息：" + JsonConvert.SerializeObject(machineInfoTwo) + "。");
            //写重量  
            if (machineInfoTwo != null)
            {
                CMMLog.Info($"缓存架入叠托:获取数据：{JsonConvert.SerializeObject(machineInfoTwo)},IPort:{plc.ip},{plc.port}");
                // oneTrayWeightFC must be "a,b" with two integers, as GetOKWeight writes it. The
                // third register (1) is written together with the two weight words at writeAddr+7.
                List<string> weightFC = machineInfoTwo.oneTrayWeightFC.Split(',').ToList();
                // Three registers: the two weight parts from the stored text, then a constant 1.
                int[] oneTrayWeigh = new int[3];
                oneTrayWeigh[0] = int.Parse(weightFC[0]);
                oneTrayWeigh[1] = int.Parse(weightFC[1]);
                oneTrayWeigh[2] = 1;

                // The result of this first write is not used. Only the 90-register write below
                // decides whether the row is removed.
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                {
                    addr = plc.writeAddr + 7,
                    host = plc.ip,
                    port = plc.port,
                    data = oneTrayWeigh
                }, "writeStackingMouth6");
                // DiePanTwo builds the 90-register block from WMSInfo and the MachineInfoTwo row.
                // It also needs an ERPItemTable row for the material code.
                int[] weightData = DiePanTwo(machine, machineInfoTwo);
                CMMLog.Info($"缓存架入叠托:写入数据：{JsonConvert.SerializeObject(weightData)},IPort:{plc.ip},{plc.port}");
                // Written at writeAddr+10, the same offset CheckUpReqUnload uses for the re-weigh
                // platform's data block.
                write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                {
                    addr = plc.writeAddr + 10,
                    host = plc.ip,
                    port = plc.port,
                    data = weightData
                }, "writeStackingMouth6");
                CMMLog.Info($"缓存架入叠托:返回数据：{JsonConvert.SerializeObject(write)},IPort:{plc.ip},{plc.port}");
                // The MachineInfoTwo row is only removed after the 90-register data write
                // succeeds, so a failed write can be retried with the same data.
                if (write.errCode == 0)
                {
                    MongoDBSingleton.Instance.Remove<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", task.CN_S_BATCH_NO), "MachineInfoTwo", RemoveFlags.Single);
                }
            }
        }

        /// <summary>
        /// 缓存架入叠盘机5
        /// </summary>
        /// <param name="plc"></param>
        internal static void CacheStackingMouth1313(string ip, string taskNo)
        {
            // ip is matched against deviceType here too.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                // The write's result is not kept. The pause and the read follow in every case.
                OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    addr = plc.writeAddr + 1,
                    host = plc.ip,
                    data = 2,
                    port = plc.port
                }, "CacheStackingMouth1313");
                // The short pause gives the PLC time to react to the 2 before its two status
                // registers are read.
                System.Threading.Thread.Sleep(100);
                // result[0] is the state at readAddr+1, and result[1] is the comparison result at
                // readAddr+2.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 2,  //2638,2639
                    addr = plc.readAddr + 1,
                    host = plc.ip,
                    port = plc.port
                });
                // Only null is checked here. Any pair other than 3,1 or 3,2 leaves everything
                // unchanged until the next call.
                if (readRes != null)
                {
                    // The task row is read for its number, source number, end point and tray code.
                    TN_I_TASK_MST mst = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), "TN_I_TASK_MST");
                    // result[0] of 3 with result[1] of 1 means the barcode matched. Writing 3 and
                    // then 4 releases the AGV with parameter 10 set to 7.
                    if (readRes.result[0] == 3 && readRes.result[1] == 1)
                    {
                        CMMLog.Debug("缓存架入叠托OK：TaskNo:" + mst.CN_S_TASK_NO + ",叠包OK写入值3。");
                        // 3 and then 4 go to the same writeAddr+1 register: 3 here, and 4 from
                        // CacheStackingMouth8.
                        OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            addr = plc.writeAddr + 1,
                            host = plc.ip,
                            data = 3,
                            port = plc.port
                        }, "");
                        if (write.errCode == 0)
                        {
                            CMMLog.Debug("读码信息比对结果：OK ,并删除WMSInfo中间表中对应托盘号的数据");
                            // The WMSInfo row is removed only after the 3 was written
                            // successfully.
                            MongoDBSingleton.Instance.Remove<ProcessHelper.WMSInfo>(Query.EQ("trayCode", mst.CN_S_BATCH_NO), RemoveFlags.Single);
                            CMMLog.Debug("缓存架入叠托OK：TaskNo:" + mst.CN_S_TASK_NO + ",叠包OK写入值4。");
                            // Parameter 10 goes to 7 only if the 4 was also written successfully.
                            if (CacheStackingMouth8(plc))
                            {
                                CMMLog.Debug("缓存架入叠托OK：TaskNo:" + mst.CN_S_TASK_NO + ",叠包OK写入值成功，更改AGV参数10为7，让小车离开。");
                                TSHelper.GoToAGV(taskNo, 10, 7);
                            }
                        }
                    }
                    else if (readRes.result[0] == 3 && readRes.result[1] == 2)
                    {
                        CMMLog.Debug("读码信息比对结果：条码与传送的数据不一致");
                        // On a barcode mismatch (result[1] of 2), WMS supplies another location.
                        // The AGV route is changed from the current end to that location, and the
                        // task's start and end are moved to match.
                        string errLocation = WMSHelper.WmsUpdateWay(mst.CN_S_SOURCE_NO, plc.Extend);
                        // An empty result from WMS leaves both the task and the route unchanged
                        // and only logs.
                        if (!string.IsNullOrEmpty(errLocation))
                        {
                            // The route parameter carries AGV codes for the old end and the new
                            // end, in that order.
                            int[] result = new int[] { StockInstance.Instance.GetAGVCodeForBitCode(mst.CN_S_END_BIT), StockInstance.Instance.GetAGVCodeForBitCode(errLocation) };
                            // Logs the two AGV codes that go into the route change, old end first.
                            CMMLog.Info(string.Format("改道：{0},{1}", result[0], result[1]));
                            // Parameter 1 receives both codes. Then parameter 3 is set to 1 and
                            // parameter 10 to 8, in that order.
                            TSHelper.ChangeParam(taskNo, 1, result);
                            TSHelper.GoToAGV(taskNo, 3, 1);
                            TSHelper.GoToAGV(taskNo, 10, 8);
                            //更新任务中终点信息
                            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), Update.Set("CN_S_END_BIT", errLocation).Set("CN_S_START_BIT", mst.CN_S_END_BIT), "TN_I_TASK_MST");
                        }
                        else
                            CMMLog.Debug("调用WMS改道接口，未获取到可用点位。");

                        // This console line is written for every mismatch, whether or not a new
                        // location was found.
                        System.Console.WriteLine("读码信息比对结果：条码与传送的数据不一致");
                    }
                }
            }
        }

        internal static void CacheStackingMouth6(Settings.PlcInfo plc)
        {
        }

        /// <summary>
        /// 缓存架入叠盘机：写入值4
        /// </summary>
        /// <param name="plc"></param>
        /// <returns></returns>
        internal static bool CacheStackingMouth8(Settings.PlcInfo plc)
        {
            // Returns true only when the write of 4 reports errCode 0.
            bool result = false;
            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
            {
                addr = plc.writeAddr + 1,
                data = 4,
                host = plc.ip,
                port = plc.port
            }, "");
            if (write.errCode == 0)
                result = true;
            return result;
        }

        /// <summary>
        /// 包装机补空流程
        /// </summary>
        /// <param name="pmInfo"></param>
        internal static void PickUpBlank(Settings.PlcInfo pmInfo)
        {
            // Any exception is logged as an error, and the pass ends.
            try
            {
                //检查终点是否有任务，包装机发送信号时，如果终点被锁定不允许生成任务
                if (ProcessHelper.PickUpEndFree(pmInfo.location))
                {
                    // Reads the trigger register at readAddr itself, not at readAddr+1 as most
                    // devices here do.
                    OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 1,
                        addr = pmInfo.readAddr,
                        host = pmInfo.ip,
                        port = pmInfo.port
                    });
                    // Logs the whole read result as JSON with the device IP.
                    CMMLog.Info($"包装机补空托流程：包装机{pmInfo.location}通道{pmInfo.readAddr}值为{JsonConvert.SerializeObject(readRes)},ip:{pmInfo.ip}");
                    if (readRes != null && readRes.errCode == 0)
                    {
                        // A value of 3 in the first register is the packing machine's request for
                        // an empty tray.
                        if (readRes.result[0] == 3)
                        {
                            //查找包装机空托缓存点配置
                            List<Settings.AGVLocation> AGVLocationList = new List<Settings.AGVLocation>();
                            // deviceType "24" takes from buffer points whose name contains "A".
                            // Other types take from the rest.
                            if (pmInfo.deviceType == "24")
                                AGVLocationList = Settings.GetAGVLocationList().Where(a => !string.IsNullOrEmpty(a.location) && a.location.Contains("A")).ToList();
                            else
                                AGVLocationList = Settings.GetAGVLocationList().Where(a => !string.IsNullOrEmpty(a.location) && !a.location.Contains("A")).ToList();
                            // An empty filtered list means no buffer point is configured for this
                            // machine's side.
                            if (AGVLocationList.Count > 0)
                            {
                                // success records whether either of the first two buffer points
                                // produced a task. Only those two points are ever tried.
                                bool success = false;
                                //从空托点取空托
                                string PickLocation = AGVLocationList[0].location;
                                CMMLog.Info("包装机补空托流程：包装机" + pmInfo.location);
                                // The machine's end point is checked again, and the buffer point
                                // must be free as a start point.
                                if (ProcessHelper.PickUpEndFree(pmInfo.location) && ProcessHelper.PickUpStartFree(PickLocation))
                                {
                                    // The buffer point's count comes from its BZEmptyPoint row. A
                                    // missing row counts as empty.
                                    BZEmptyPoint BZEmptyPoint = MongoDBSingleton.Instance.FindOne<BZEmptyPoint>(Query.EQ("Bit", PickLocation), "BZEmptyPoint");
                                    // A point is only used if its stored count is above 0.
                                    if (BZEmptyPoint != null && BZEmptyPoint.Quantity > 0)
                                    {
                                        CMMLog.Info($"包装机补空托流程：包装机{pmInfo.location}，周转托盘位：{PickLocation}，周转托盘位数量：{BZEmptyPoint.Quantity}");
                                        // The task runs from the buffer point to the packing
                                        // machine, with no tray code and no timestamp.
                                        AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), PickLocation, pmInfo.location, "包装线补空", 0, "", "");
                                        if (createTask.success == true)
                                            success = true;

                                    }
                                }
                                // The second configured point is tried only when the first
                                // produced no task, for whatever reason.
                                if (!success && AGVLocationList.Count > 1)
                                {
                                    PickLocation = AGVLocationList[1].location;
                                    CMMLog.Info("包装机补空托流程：包装机" + pmInfo.location);
                                    if (ProcessHelper.PickUpEndFree(pmInfo.location) && ProcessHelper.PickUpStartFree(PickLocation))
                                    {
                                        BZEmptyPoint BZEmptyPoint = MongoDBSingleton.Instance.FindOne<BZEmptyPoint>(Query.EQ("Bit", PickLocation), "BZEmptyPoint");
                                        if (BZEmptyPoint != null && BZEmptyPoint.Quantity > 0)
                                        {
                                            CMMLog.Info($"包装机补空托流程：包装机{pmInfo.location}，周转托盘位：{PickLocation}，周转托盘位数量：{BZEmptyPoint.Quantity}");
                                            AMSHelper.HHAmsExecuteResult createTask = AMSHelper.CreateTask(DateTime.Now.Ticks.ToString(), PickLocation, pmInfo.location, "包装线补空", 0, "", "");
                                            if (createTask.success == true)
                                                success = true;
                                        }
                                    }
                                }
                                // Both outcomes only log. A failed pass is tried again by the next
                                // call.
                                if (success)
                                {
                                    CMMLog.Info("包装机补空托流程：包装机" + pmInfo.location + " 任务生成成功");

                                }
                                else
                                {
                                    CMMLog.Info("包装机补空托流程：包装机" + pmInfo.location + " 任务生成失败");
                                }
                            }
                            else
                            {
                                CMMLog.Info("包装机补空托流程：包装机" + pmInfo.location + " 配置文件未配置包装机空托缓存点");
                            }
                        }
                    }
                    else
                    {
                        CMMLog.Info("包装机补空托流程 err：包装机" + pmInfo.location + "  ip:" + pmInfo.ip);
                    }
                }
                else
                    CMMLog.Info("当前包装机已有任务，ip：" + pmInfo.ip);
            }
            catch (Exception e)
            {
                CMMLog.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Writes the position and state of the vehicles in agvNo's group into one block on that
        /// group's warehouse device.
        /// </summary>
        internal static void writeAGVInfo(string agvNo)
        {
            CMMLog.Info("车辆状态处理：执行开始！,当前车号：" + agvNo);
            try
            {
                // Reads every AGV_STATE row. The filter below keeps only vehicles on the same side
                // of 6 as agvNo.
                List<ApiHelper.AGV_STATE> aGV_STATEs = MongoDBSingleton.Instance.FindAll<ApiHelper.AGV_STATE>();
                if (aGV_STATEs.Count > 0)
                {
                    // Vehicles numbered below 6 and those numbered 6 and above are reported to
                    // different warehouses and buffers. Each vehicle takes 7 registers at
                    // (number-1)*7 or (number-6)*7. For example, vehicle 3 starts at 14 and
                    // vehicle 7 at 7.
                    aGV_STATEs = int.Parse(agvNo) < 6 ? (aGV_STATEs.Where(a => int.Parse(a.forkliftNo) < 6).ToList()) : (aGV_STATEs.Where(a => int.Parse(a.forkliftNo) > 5).ToList());
                    // Only an enabled warehouse entry with the matching name is used. Without one,
                    // no slot is filled.
                    Settings.wareInfo Ware = int.Parse(agvNo) < 6 ? Settings.GetwareInfoList().Where(x => x.wareName == "三元车间" && x.enable == 1).FirstOrDefault() : Settings.GetwareInfoList().Where(x => x.wareName == "一号厂房" && x.enable == 1).FirstOrDefault();
                    // Five vehicles of seven registers each, 35 in total. Vehicle numbers 1–5 and
                    // 6–10 fit. A vehicle with no state row leaves its seven registers at 0.
                    int[] datas = new int[5 * 7];
                    aGV_STATEs.ForEach(a =>
                    {
                        // The offset is 0 for the first vehicle of a group and 28 for the fifth.
                        int offset = int.Parse(a.forkliftNo) < 6 ? (int.Parse(a.forkliftNo) - 1) * 7 : (int.Parse(a.forkliftNo) - 6) * 7;
                        if (Ware != null)
                        {
                            // x and y are each split into a high word and a low word. For example,
                            // x = 70000 gives 1 and 4464.
                            int wordBase = 65536;
                            int x = int.Parse(a.xPos);
                            int y = int.Parse(a.yPos);
                            int high = x / wordBase;
                            int low = x % wordBase;
                            int high1 = y / wordBase;
                            int low1 = y % wordBase;
                            datas[offset] = high;
                            datas[offset + 1] = low;
                            datas[offset + 2] = high1;
                            datas[offset + 3] = low1;
                            datas[offset + 4] = string.IsNullOrEmpty(a.Degree) ? 0 : int.Parse(a.Degree);
                            // agvState and haveItem are written as stored, without conversion.
                            datas[offset + 5] = a.agvState;
                            datas[offset + 6] = a.haveItem;
                        }
                        else
                            CMMLog.Info("writeAGVInfo 仓库未配置");
                    });
                    // The whole 35-register block is written in one call, even when some vehicles
                    // had no data.
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        addr = Ware.writeAddr,
                        host = Ware.ip,
                        port = Ware.port,
                        data = datas
                    }, "");
                    CMMLog.Info($"在通道{Ware.writeAddr}中写入{JsonConvert.SerializeObject(datas)}，ip：{Ware.ip}，端口：{Ware.port}");
                }
                else
                    CMMLog.Info("车辆状态处理：AGV_STATE 车辆状态表未获取到车辆状态数据！");
            }
            catch (Exception e)
            {
                CMMLog.Info("车辆状态处理-异常：" + e.Message + "！");
            }
        }

        /// <summary>
        /// 包装机补空托任务完成的回调:当取货的周转托盘位数量为1时，解绑
        /// </summary>
        /// <param name="PlcBitCache01"></param>
        /// <param name="Extend">周转托盘位</param>
        internal static void PickUpBlankComplete(string PlcBitCache01, string Extend = "")
        {
            // The lock keeps concurrent completions for the same point from each reading the same
            // Quantity and losing a decrement.
            lock (PickUpBlankCompleteLock)
            {
                // Every completion is logged, even one with no point to update.
                CMMLog.Info("包装线补空流程任务处理");
                try
                {
                    // An empty Extend, the default, makes the call do nothing beyond the first log
                    // line.
                    if (Extend != "")
                    {
                        CMMLog.Info("当前周转托盘位:" + Extend);
                        int Dir = 0;
                        int Quantity = 0;
                        // Without a BZEmptyPoint row for this point, the count is left alone.
                        BZEmptyPoint BZEmptyPoint = MongoDBSingleton.Instance.FindOne<BZEmptyPoint>(Query.EQ("Bit", Extend), "BZEmptyPoint");
                        if (BZEmptyPoint != null)
                        {
                            CMMLog.Info($"当前货位的数量:{BZEmptyPoint.Quantity}");
                            // When the last tray is taken (count 1), the point is unbound in WMS.
                            // The record is only removed if the unbind succeeds. Otherwise the
                            // count goes down by one.
                            if (BZEmptyPoint.Quantity == 1)
                            {
                                CMMLog.Info("调用解绑接口");

                                //任务完成同时调用接口解绑WMS和AGV
                                if (WMSHelper.WMSEmptyUnbind(Extend))
                                {
                                    // If the unbind fails, the row stays with Quantity 1, so the
                                    // next completion for this point tries the unbind again.
                                    MongoDBSingleton.Instance.Remove<BZEmptyPoint>(Query.EQ("Bit", Extend), RemoveFlags.Single);
                                }
                            }
                            else
                            {
                                // For example, Quantity 3 becomes 2.
                                int num = BZEmptyPoint.Quantity - 1;
                                UpdateBuilder update = Update.Set("Quantity", num);
                                MongoDBSingleton.Instance.Update<BZEmptyPoint>(Query.EQ("Bit", Extend), update, UpdateFlags.None);
                                CMMLog.Info($"减去当前周转托盘位数量之后，数量为：{num}");
                                Quantity = num;
                            }
                        }
                        Settings.AGVLocation location = Settings.GetAGVLocationList().Where(a => a.location == Extend).FirstOrDefault();
                        if (location != null)
                        {
                            Dir = location.note == 1 ? 70 : 71;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged, with an error prefix.
                    CMMLog.Error("PickUpBlankComplete Error:" + e.Message);
                }
            }
        }

        /// <summary>
        /// 信号检测，调用WMS生成拆盘机任务
        /// </summary>
        /// <param name="plc"></param>
        internal static void CheckPackingLineEmpty(Settings.PlcInfo plc)
        {
            try
            {
                // Reads the request register at readAddr+1.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = plc.readAddr + 1,
                    host = plc.ip,
                    port = plc.port
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    if (readRes.result[0] == 1)
                    {
                        // Only the end point is checked. WMS is called when it is free.
                        if (ProcessHelper.CheckEndFree(plc.location))
                        {

                            string newEndLocation = "", wRKNum = "";
                            // The location is sent with an empty tray code. The ref strings
                            // receive output from WMS.
                            bool result = WMSHelper.WMSEmptyOut(plc.location, "", ref wRKNum, ref newEndLocation);
                            if (result)
                                CMMLog.Debug("调用WMS获取三楼拆盘机生成任务成功！");
                            else
                                CMMLog.Debug("调用WMS获取三楼拆盘机生成任务失败！");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CMMLog.Error(e.Message, e);
            }
        }

        /// <summary>
        /// 三楼拆盘机生成任务（栈斗空托出库任务）回调任务处理
        /// </summary>
        /// <param name="plc"></param>
        internal static void DiscRemoverReqUnload(string ip, string taskNo)
        {
            // ip is matched against deviceType.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = plc.ip,
                    port = plc.port,
                    addr = plc.readAddr + 1
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    // 0 and 1 are both answered with 1. 2 moves the AGV on.
                    if (readRes.result[0] == 0 || readRes.result[0] == 1)
                    {

                        OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            host = plc.ip,
                            port = plc.port,
                            addr = plc.writeAddr + 1,
                            data = 1
                        }, "");

                    }
                    else if (readRes.result[0] == 2)
                    {
                        // The step is only logged and 2 written back if the AGV accepted the
                        // parameter change.
                        if (TSHelper.GoToAGV(taskNo, 10, 3))
                        {
                            // The 1013 step is logged only after GoToAGV returned true. The 2 is
                            // then written back.
                            WorkFlowAction.TrackLog(taskNo, 10, 1013, "success", "", "", "", 0, 0, 0);
                            CMMLog.Debug("拆盘机：小车正在卸空盘中！");
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                            {
                                host = plc.ip,
                                port = plc.port,
                                addr = plc.writeAddr + 1,
                                data = 2
                            }, "DiscRemoverReqUnload");
                        }
                        else
                            CMMLog.Debug("拆盘补空，1013，TS,10,3,false！");
                    }
                }
            }
        }

        /// <summary>
        /// 空托上线的阻挡平台：小车托举调整到位
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        internal static bool DiscRemoverUnloadComplete(string ip, string taskNo)
        {
            // Returns true only when the device reported 2 and the answer 3 was sent, whatever
            // errCode that write returned.
            bool result = false;
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = plc.ip,
                    port = plc.port,
                    addr = plc.readAddr + 1
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    if (readRes.result[0] == 2)
                    {
                        OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            host = plc.ip,
                            port = plc.port,
                            addr = plc.writeAddr + 1,
                            data = 3
                        }, "");
                        result = true;
                        CMMLog.Debug("读取设备【参数不为0】，AMS设置小车【动作完成】，等待设备【参数为0】时再改参数通知agv");

                    }
                }
            }
            return result;
        }







        /// <summary>
        /// 信号检测，直接生成任务
        /// </summary>
        /// <param name="plc"></param>
        internal static void StackingLineEmpty(Settings.PlcInfo plc)
        {
            try
            {
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = plc.readAddr + 1,
                    host = plc.ip,
                    port = plc.port
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    if (readRes.result[0] == 1)
                    {
                        // Here the start point is checked, where CheckPackingLineEmpty checks the
                        // end point.
                        if (ProcessHelper.CheckStartFree(plc.location))
                        {
                            string newEndLocation = "", wRKNum = "";
                            // Called with an empty tray code, unlike SecondWeightActionOne, which
                            // passes the tray from the queue row.
                            bool result = WMSHelper.WMSIn(plc.location, "", ref wRKNum, ref newEndLocation, "", "");
                            if (result)
                                CMMLog.Debug("调用WMS获取三楼叠盘机生成任务成功！");
                            else
                                CMMLog.Debug("调用WMS获取三楼叠盘机生成任务失败！");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CMMLog.Error(e.Message, e);
            }
        }

        /// <summary>
        /// 三楼叠盘机节点生成任务回调任务处理
        /// </summary>
        /// <param name="plc"></param>
        internal static void StackingReqUnload(string ip, string taskNo)
        {
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                //访问设备，通知发送空托盘（周转筐）
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    host = plc.ip,
                    port = plc.port,
                    addr = plc.writeAddr + 1,
                    data = 1
                }, "");
                // 1 is written before the read, then written again if the device still reads 0 or
                // 1.
                OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    host = plc.ip,
                    port = plc.port,
                    addr = plc.readAddr + 1
                });
                if (readRes != null && readRes.errCode == 0)
                {
                    if (readRes.result[0] == 0 || readRes.result[0] == 1)
                    {

                        OITcpHelper.BaseResponseModel write1 = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                        {
                            host = plc.ip,
                            port = plc.port,
                            addr = plc.writeAddr + 1,
                            data = 1
                        }, "");

                    }
                    else if (readRes.result[0] == 2)
                    {
                        // Parameter 10 goes to 1 here, where DiscRemoverReqUnload uses 3. The step
                        // is still logged as 1013.
                        if (TSHelper.GoToAGV(taskNo, 10, 1))
                        {
                            WorkFlowAction.TrackLog(taskNo, 10, 1013, "success", "", "", "", 0, 0, 0);

                        }
                        else
                            CMMLog.Debug("三楼叠盘机，1013，TS,10,3,false！");
                    }
                }
            }
        }

        /// <summary>
        /// 共用流程。取空托阻挡平台，升到位
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        internal static bool StackingComplete(string ip, string taskNo)
        {
            bool result = false;
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.deviceType == ip).FirstOrDefault();
            if (plc != null)
            {
                // deviceType "15" is acknowledged with 3, and every other type with 4.
                int WriteSeq = plc.deviceType == "15" ? 3 : 4;
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    host = plc.ip,
                    port = plc.port,
                    addr = plc.writeAddr + 1,
                    data = WriteSeq
                }, "");
                // Returns true whenever a device was found, whatever errCode the write returned.
                result = true;
                CMMLog.Debug("读取设备【参数不为0】，AMS设置小车【动作完成】，等待设备【参数为0】时再改参数通知agv");
            }
            return result;
        }

        /// <summary>
        /// 打包下线：检测满托信号，调用WMS生成入库任务
        /// </summary>
        /// <param name="plc"></param>
        internal static void CheckPackingLineFull(Settings.PlcInfo plc)
        {
            // The start point is checked before any register is read, so a busy line is not read
            // at all.
            if (ProcessHelper.CheckStartFree(plc.location))
            {
                try
                {
                    OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 1,
                        addr = plc.readAddr + 1,
                        host = plc.ip,
                        port = plc.port
                    });
                    if (readRes != null && readRes.errCode == 0)
                    {
                        if (readRes.result[0] == 1)
                        {
                            // Two registers at readAddr+10 hold the timestamp number used when
                            // packChange is "0".
                            OITcpHelper.RegisterReadOutPutResult quantity = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                            {
                                addr = plc.readAddr + 10,
                                host = plc.ip,
                                port = plc.port,
                                dataNum = 2
                            }
                            );
                            // With packChange "1" this read must still succeed before WMSIn is
                            // called.
                            if (quantity.errCode == 0)
                            {
                                string machine = "";
                                string cN_S_SOURCE_NO = "";
                                // packChange "0" gets a timestamp from MES before calling WMS.
                                // With "1", WMS is called directly without one.
                                if (Settings.packChange == "0")//是否修改包装下线为打包下线：1为修改，0为未修改
                                {

                                    // The timestamp number spans two registers, high word first.
                                    // For example, 1 and 34464 give "100000".
                                    string dataResult = (quantity.result[0] * 65536 + quantity.result[1]).ToString();
                                    //时间戳编号读取
                                    CMMLog.Info("获取到的MODBUS时间戳：" + dataResult);
                                    // timeCuoResult receives extra output from MESHelper.TimeCuo.
                                    string timeCuoResult = "";
                                    //通过MES接口获取到时间戳编号中的信息
                                    MESHelper.TimeChuoInfo timeChuoInfo = MESHelper.TimeCuo(dataResult, plc.deviceType, ref timeCuoResult);

                                    if (timeChuoInfo != null)
                                    {
                                        // Only the first entry's timeStamp is used.
                                        string time = timeChuoInfo.data.First().timeStamp.ToString();
                                        //调用WMS接口
                                        if (WMSHelper.WMSIn(plc.location, "time", ref machine, ref time, time, ""))
                                        {
                                            CMMLog.Debug("打包下线：AMS调用API成功！");

                                            // There is at most one ConnectingBits row per
                                            // location. It is updated if it exists and inserted
                                            // otherwise.
                                            ProtocolAnalysis.ConnectingBits connectingBits = MongoDBSingleton.Instance.FindOne<ProtocolAnalysis.ConnectingBits>(Query.EQ("Bit", plc.location), "ConnectingBits");
                                            if (connectingBits != null)
                                            {
                                                MongoDBSingleton.Instance.Update<ProtocolAnalysis.ConnectingBits>(Query.EQ("Bit", plc.location), Update.Set("timeCuo", time), UpdateFlags.None);
                                            }
                                            else
                                            {
                                                MongoDBSingleton.Instance.Insert<ProtocolAnalysis.ConnectingBits>(new ProtocolAnalysis.ConnectingBits { Bit = plc.location, timeCuo = time }, "ConnectingBits");
                                            }
                                        }
                                    }
                                    else
                                        CMMLog.Info("时间戳接口返回值为空！");
                                }
                                else if (Settings.packChange == "1")
                                {
                                    // With packChange "1" the result is neither checked nor
                                    // logged, and no ConnectingBits row is written.
                                    WMSHelper.WMSIn(plc.location, "", ref machine, ref cN_S_SOURCE_NO, "", "");
                                }
                            }
                            else
                                CMMLog.Info("MODBUS时间戳数据返回值错误：返回值解析：" + JsonConvert.SerializeObject(readRes));
                        }
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// 三楼打包下线入库任务回调任务处理
        /// </summary>
        /// <param name="plc"></param>
        internal static void PackingLineUnload1012(string ip, int port, string taskNo)
        {
            // Matched by IP and port.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip && a.port == port).FirstOrDefault();
            if (plc != null)
            {
                try
                {

                    OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 1,
                        addr = plc.readAddr + 1,
                        host = plc.ip,
                        port = plc.port
                    });
                    CMMLog.Info($"打包下线读取信号，ip：{plc.ip}，port：{plc.port}，通道：{plc.readAddr + 1}，result：{JsonConvert.SerializeObject(readRes)}");
                    if (readRes != null && readRes.errCode == 0)
                    {
                        // 1 is echoed back. 2 moves the AGV on with parameter 10 set to 1 and is
                        // then echoed.
                        if (readRes.result[0] == 1)
                        {
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                            {
                                addr = plc.writeAddr + 1,
                                data = 1,
                                host = plc.ip,
                                port = plc.port
                            }, "");
                            CMMLog.Info($"打包下线写入信号1，ip：{plc.ip}，port：{plc.port}，通道：{plc.writeAddr + 1}");
                        }
                        else if (readRes.result[0] == 2)
                        {
                            // The AGV is told to move before the 2 is written back.
                            TSHelper.GoToAGV(taskNo, 10, 1);    //通知小车离开
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                            {
                                addr = plc.writeAddr + 1,
                                data = 2,
                                host = plc.ip,
                                port = plc.port
                            }, "PackingLineUnload1012");
                            CMMLog.Info($"打包下线写入信号2，ip：{plc.ip}，port：{plc.port}，通道：{plc.writeAddr + 1}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged at info level, with the message only.
                    CMMLog.Info(e.Message);
                }
            }
        }

        /// <summary>
        /// 三楼打包下线完成
        /// </summary>
        internal static void PackingLineComplete4(string ip, int port, string taskNo)
        {
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip && a.port == port).FirstOrDefault();
            if (plc != null)
            {
                try
                {
                    OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 1,
                        addr = plc.readAddr + 1,
                        host = plc.ip,
                        port = plc.port
                    });
                    if (readRes != null && readRes.errCode == 0)
                    {
                        // Only 3 is answered, with 3. Other values leave the register as it is.
                        if (readRes.result[0] == 3)
                        {
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                            {
                                addr = plc.writeAddr + 1,
                                data = 3,
                                host = plc.ip,
                                port = plc.port
                            }, "");
                        }
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Info(e.Message);
                }
            }
        }

        /// <summary>
        /// 写入电梯启动并写需求的PLC相关参数
        /// </summary>
        internal static void RuKuOne1013(TN_I_TASK_MST mst, int startfloor)
        {
            // The elevator is the enabled device whose location equals the task's Ext3.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.location == mst.Ext3).FirstOrDefault();
            if (plc != null)
            {
                try
                {
                    // 3 is written to writeAddr+1 before the state is read, and the write's result
                    // is not used.
                    OITcpHelper.BaseResponseModel result = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        addr = plc.writeAddr + 1,
                        data = 3,
                        host = plc.ip,
                        port = plc.port
                    }, "");

                    // Six registers are read from readAddr. Only indexes 1, 2 and 4 are tested.
                    OITcpHelper.RegisterReadOutPutResult elevatorState = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 6,
                        addr = plc.readAddr,
                        host = plc.ip,
                        port = plc.port
                    });
                    if (elevatorState != null && elevatorState.errCode == 0)
                    {
                        // The AGV is only sent into the elevator when status registers 1, 2 and 4
                        // read 0, 2 and 4 at the same time.
                        if (elevatorState.result[1] == 0 && elevatorState.result[2] == 2 && elevatorState.result[4] == 4)
                        {
                            // The ElevatorTask row is found by the task's source number, and its
                            // endBit becomes the AGV target.
                            ProcessHelper.ElevatorTask eleBit = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask");
                            // Parameter 2 gets the AGV code of endBit.
                            TSHelper.GoToAGV(mst.CN_S_TASK_NO, 2, StockInstance.Instance.GetAGVCodeForBitCode(eleBit.endBit));
                        }
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error(e.Message, e);
                }

            }
            else
                CMMLog.Info("请检查电梯配置中心有没有开启，当前电梯点位:" + mst.Ext3);
        }

        /// <summary>
        /// Writes the four-register start command to the Ext3 elevator. Returns true once the write
        /// call returns, whatever its errCode. An exception or a missing device gives false.
        /// </summary>
        internal static bool RuKuOne6(TN_I_TASK_MST mst, int startfloor)
        {
            bool result = false;
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.location == mst.Ext3).FirstOrDefault();
            if (plc != null)

            {
                try
                {
                    // This writes four registers from writeAddr, starting with 1 and 4. RuKuOne4
                    // clears the same four registers with zeros.
                    int[] dataw = { 1, 4, 1, 1 };
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        host = plc.ip,
                        addr = plc.writeAddr,
                        data = dataw,
                        port = plc.port
                    }, "");
                    result = true;
                }
                catch (Exception e)
                {
                    CMMLog.Error(e.Message, e);
                }
            }
            else
                CMMLog.Info("请检查电梯配置中心有没有开启，当前电梯点位:" + mst.Ext3);
            return result;
        }

        /// <summary>
        /// 1312任务生成完成，通知AGV
        /// </summary>
        /// <param name="mst"></param>
        /// <param name="endfloor"></param>
        internal static void RuKuOne1012(TN_I_TASK_MST mst, int endfloor)
        {
            // The ElevatorTask row links this second-leg task back to its source number.
            ProcessHelper.ElevatorTask eleBit = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask");

            // A missing row is only logged. The lookup below then finds no device, and the else
            // branch logs again.
            if (eleBit == null)
                CMMLog.Info("当前任务来源号：" + mst.CN_S_SOURCE_NO + "，请在ElevatorTask表中查询字段taskNo为当前任务来源号");
            // The second leg uses endBit02 from the ElevatorTask row linked by the task's source
            // number.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && eleBit != null && a.location == eleBit.endBit02).FirstOrDefault();
            // Both values in this log use ?., so a missing row or device still logs.
            CMMLog.Info("二段任务 1312  1  bit:" + eleBit?.endBit02 + "  deivicetype:" + plc?.deviceType);
            if (plc != null)
            {
                try
                {
                    // The same 3 at writeAddr+1 as in RuKuOne1013, here on the elevator at
                    // endBit02.
                    OITcpHelper.BaseResponseModel result = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        addr = plc.writeAddr + 1,
                        data = 3,
                        host = plc.ip,
                        port = plc.port
                    }, "");
                    OITcpHelper.RegisterReadOutPutResult elevatorState = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        dataNum = 6,
                        addr = plc.readAddr,
                        host = plc.ip,
                        port = plc.port
                    });
                    if (elevatorState != null && elevatorState.errCode == 0)
                    {
                        // Here register 4 must read 1, where it reads 4 in RuKuOne1013. The AGV
                        // then gets the AGV code of endBit02.
                        if (elevatorState.result[1] == 0 && elevatorState.result[2] == 2 && elevatorState.result[4] == 1)
                        {
                            // Parameter 1 here, where RuKuOne1013 sets parameter 2.
                            TSHelper.GoToAGV(mst.CN_S_TASK_NO, 1, StockInstance.Instance.GetAGVCodeForBitCode(eleBit.endBit02));
                        }
                    }

                }
                catch (Exception e)
                {
                    CMMLog.Error(e.Message, e);
                }
            }
            else
                CMMLog.Info("请检查电梯配置中心有没有开启，当前电梯点位:" + eleBit?.endBit02);
        }

        /// <summary>
        /// Clears the four registers RuKuOne6 sets, but on the elevator at endBit02 rather than at
        /// Ext3. Returns true once the write call returns, and false on an exception or a missing
        /// device.
        /// </summary>
        internal static bool RuKuOne4(TN_I_TASK_MST mst, int endfloor)
        {
            bool result = false;
            ProcessHelper.ElevatorTask eleBit = MongoDBSingleton.Instance.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", mst.CN_S_SOURCE_NO), "ElevatorTask");
            if (eleBit == null)
                CMMLog.Info("当前任务来源号：" + mst.CN_S_SOURCE_NO + "，请在ElevatorTask表中查询字段taskNo为当前任务来源号");
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && eleBit != null && a.location == eleBit.endBit02).FirstOrDefault();
            CMMLog.Info("二段任务 1312  2  bit:" + eleBit?.endBit02 + "  deivicetype:" + plc?.deviceType);


            if (plc != null)

            {
                try
                {
                    int[] dataw = new int[] { 0, 0, 0, 0 };
                    OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        host = plc.ip,
                        addr = plc.writeAddr,
                        data = dataw,
                        port = plc.port
                    }, "");
                    result = true;
                }
                catch (Exception e)
                {
                    CMMLog.Error(e.Message, e);
                }
            }
            else
                CMMLog.Info("请检查电梯配置中心有没有开启，当前电梯点位:" + eleBit?.endBit02);
            return result;
        }

        /// <summary>
        /// 满托转运流程，选择可用的电梯点位
        /// </summary>
        /// <param name="bit"></param>
        internal static string ElevatorTaskBit(string bit)
        {
            Console.WriteLine("进入电梯选择判断！");
            CMMLog.Info("进入电梯选择判断！");
            // Stays empty until an elevator qualifies. It is set to "0" before returning if none
            // did.
            string eleBit = "";
            CMMLog.Info("满托转运流程，判断三楼两部电梯设备");


            // deviceType "8" and "11" are the two elevators. Each has a paired point, of type "12"
            // or "13", checked below.
            Settings.PlcInfo model1 = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "8").FirstOrDefault();
            Settings.PlcInfo model11 = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "11").FirstOrDefault();
            // The result is "0" when no elevator is configured or none qualifies. Otherwise it is
            // the chosen elevator location.
            if (model1 != null || model11 != null)
            {
                if (model1 != null)
                {
                    CMMLog.Info("进入3楼电梯1判断是否开启");
                    //判断该电梯是否可用
                    OITcpHelper.RegisterReadOutPutResult elevatorState = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        addr = model1.readAddr,
                        dataNum = 1,
                        host = model1.ip,
                        port = model1.port
                    });
                    // Only a non-empty read result leads on to the status test.
                    if (elevatorState != null && elevatorState.result.Length != 0)
                    {
                        // An elevator is eligible when its status register reads 3, no task has it
                        // in Ext3, and any task starting at its paired point has track log step
                        // 1,4.
                        if (elevatorState.result[0] == 3)
                        {
                            // plc1 is the enabled point of type "12" paired with the first
                            // elevator.
                            Settings.PlcInfo plc1 = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "12").FirstOrDefault();
                            // Any task naming this elevator in Ext3 makes it ineligible.
                            TN_I_TASK_MST mst2 = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("Ext3", model1.location), "TN_I_TASK_MST");

                            bool judge = false;
                            // A task starting at the paired point blocks the elevator unless its
                            // track log has the 1,4 entry.
                            TN_I_TASK_MST mst3 = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_START_BIT", plc1.location), "TN_I_TASK_MST");
                            if (mst3 != null)
                            {
                                if (WorkFlowAction.ExistsTrackLogs(mst3.CN_S_TASK_NO, 1, 4))
                                    judge = true;
                            }
                            else
                                judge = true;
                            if (mst2 == null && judge)
                                eleBit = model1.location;
                        }
                    }
                }


                // The second elevator is tried only when the first was not chosen, so the first
                // wins when both qualify.
                if (string.IsNullOrEmpty(eleBit) && model11 != null)
                {
                    CMMLog.Info("进入三楼电梯2判断是否开启");
                    //判断该电梯是否可用
                    OITcpHelper.RegisterReadOutPutResult elevatorState = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                    {
                        addr = model11.readAddr,
                        dataNum = 1,
                        host = model11.ip,
                        port = model11.port
                    });
                    if (elevatorState != null && elevatorState.result.Length != 0)
                    {
                        if (elevatorState.result[0] == 3)
                        {
                            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "13").FirstOrDefault();
                            TN_I_TASK_MST mst2 = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("Ext3", model11.location), "TN_I_TASK_MST");
                            bool judge = false;
                            TN_I_TASK_MST mst3 = MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("CN_S_START_BIT", plc.location), "TN_I_TASK_MST");
                            if (mst3 != null)
                            {
                                if (WorkFlowAction.ExistsTrackLogs(mst3.CN_S_TASK_NO, 1, 4))
                                    judge = true;
                            }
                            else
                                judge = true;
                            if (mst2 == null && judge)
                                eleBit = model11.location;
                        }
                    }
                }
                // The string "0" tells the caller no elevator is available. It is the same value
                // returned when neither is configured.
                if (eleBit == "")
                {
                    Console.WriteLine("无电梯开启！");
                    CMMLog.Info("无电梯开启！");
                    eleBit = "0";
                }
            }
            else
            {
                CMMLog.Info("检查配置文件里面两部电梯是否有开启！");
                return "0";
            }
            Console.WriteLine("电梯选择判断结束！");
            CMMLog.Info("电梯选择判断结束！");
            return eleBit;
        }



        /// <summary>
        /// 阶段二任务生成电梯起点位置
        /// </summary>
        /// <param name="eleBit"></param>
        /// <returns></returns>
        internal static string ElevatorTaskBit02(string eleBit)
        {
            CMMLog.Info("赋值阶段2任务电梯起点");
            string locTent = "";
            // An empty eleBit returns an empty string. A non-empty one that matches none of the
            // four locations also returns empty.
            if (eleBit != "")
            {
                CMMLog.Info("两部电梯，四个配置均需要开启");
                // All four lookups ignore enable, unlike ElevatorTaskBit.
                Settings.PlcInfo BitOne = Settings.GetPlcInfo().Where(a => a.deviceType == "8").FirstOrDefault();
                Settings.PlcInfo BitOne1 = Settings.GetPlcInfo().Where(a => a.deviceType == "12").FirstOrDefault();
                Settings.PlcInfo BitTwo = Settings.GetPlcInfo().Where(a => a.deviceType == "11").FirstOrDefault();
                Settings.PlcInfo BitTwo1 = Settings.GetPlcInfo().Where(a => a.deviceType == "13").FirstOrDefault();
                //判断二段任务起点平台号
                if (eleBit == BitOne.location)
                    locTent = BitOne1.location;//对应的二段任务号
                else if (eleBit == BitOne1.location)
                    locTent = BitOne.location;//对应的二段任务号
                else if (eleBit == BitTwo.location)
                    locTent = BitTwo1.location;//对应的二段任务号
                else if (eleBit == BitTwo1.location)
                    locTent = BitTwo.location;//对应的二段任务号
            }
            else
                CMMLog.Info("EleBit is  null!");
            // The pairs are type 8 with 12 and type 11 with 13, in both directions. For example,
            // the type 8 location gives back the type 12 location, and the type 13 location gives
            // back the type 11 location.
            CMMLog.Info("获取电梯二段任务电梯点位：" + locTent);
            return locTent;
        }
        /// <summary>
        /// 电梯卸完货之后，去往的楼层
        /// </summary>
        /// <param name="startFloor"></param>
        /// <param name="bit"></param>
        internal static void ElevatorTaskFloor(int startFloor, string bit)
        {
            CMMLog.Info(string.Format("终点安全对接:电梯卸货:呼叫楼层:{0},当前电梯点位：{1}", startFloor, bit));
            // Only an enabled device at bit is used.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.location == bit).FirstOrDefault();
            if (plc != null)
            {
                // This writes four registers from writeAddr, starting with 4. startFloor is only
                // logged.
                int[] writeData = new int[4] { 4, 0, 1, 1 };
                // The write's result is neither used nor logged.
                OITcpHelper.BaseResponseModel t = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                {
                    host = plc.ip,
                    addr = plc.writeAddr,
                    data = writeData,
                    port = plc.port
                }, "");
            }
            else
                CMMLog.Info("终点安全对接:电梯卸货:未当前电梯点位的配置数据：" + bit);
        }

        /// <summary>
        /// Writes vehicle battery data at most once every ten minutes. Each call after the first
        /// checks how much time has passed since TenMin.
        /// </summary>
        internal static void WriteBattery()
        {
            CMMLog.Info("写入小车电量：进入写入电量信息流程！");
            //首次进入时记录当前时间；之后每隔10分钟写入一次
            if (TenMin == DateTime.MinValue)
            {
                TenMin = DateTime.Now;
            }
            else if (DateTime.Now.Subtract(TenMin).TotalMinutes >= 10)
            {
                Console.WriteLine("写入小车电量：写入所有开启的打包下线口MODBUS通道电量值,并重置时间为当前时间");
                CMMLog.Info("写入小车电量：写入所有开启的打包下线口MODBUS通道电量值,并重置时间为当前时间");
                // ProcessHelper.GetBatteryHang supplies the array, which is written as it is from
                // writeAddr+5.
                int[] batteryLevelIntArray = ProcessHelper.GetBatteryHang();
                CMMLog.Info("写入小车电量：写入数据：" + JsonConvert.SerializeObject(batteryLevelIntArray));
                Console.WriteLine("写入小车电量：写入数据：" + JsonConvert.SerializeObject(batteryLevelIntArray));
                // Only the first enabled device of type "4" receives the data.
                Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.enable == 1 && a.deviceType == "4").FirstOrDefault();
                if (plc != null)
                {
                    OITcpHelper.BaseResponseModel baseRes = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                    {
                        addr = plc.writeAddr + 5,
                        host = plc.ip,
                        data = batteryLevelIntArray,
                        port = plc.port
                    }, "");
                }
                // TenMin moves on even when no type "4" device is configured, so the next attempt
                // is again ten minutes away.
                TenMin = DateTime.Now;
            }
        }

        #region AMS数据处理
        /// <summary>
        /// Decodes a 90-register packing block into the machine's MachineInfo row and the tray's
        /// MachineInfoTwo row. withMes false first creates placeholder rows tagged with isOne. The
        /// block is then written onto a row still holding tray code "0", or else onto the row
        /// already carrying this tray code.
        /// </summary>
        private static void GetMachineData(int[] result, bool withMes = true, string isOne = "")
        {
            CMMLog.Info("数据处理流程：进入数据处理流程！");
            //获取托盘号与包装机号
            string trayCode = RegistersToAscii(result.Take(3).ToArray());
            // Register 3 holds the machine number as two characters. It is the machineNo used in
            // every lookup in this method.
            string location = RegistersToAscii(result.Skip(3).Take(1).ToArray());

            if (trayCode != null && location != null)
            {
                CMMLog.Info("数据处理流程：trayCode:" + trayCode + ",location:" + location);
                // json stays empty if no MachineInfo row exists for the machine.
                string json = "";
                // When withMes is false (mesOpen "1"), placeholder MachineInfo and MachineInfoTwo
                // rows are created or updated first, so the lookups below find a row to update.
                if (!withMes)
                {
                    //没有MES的情况下，给定值
                    CMMLog.Info("数据处理流程：包装机无MES情况下，自动生成以当前包装机号" + location + "为首的数据");
                    MESHelper.MachineInfo machineInfo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", location), "MachineInfo");
                    if (machineInfo == null)
                    {
                        // The placeholder carries only machineNo and isOne. Its other fields keep
                        // their defaults.
                        MongoDBSingleton.Instance.Insert<MESHelper.MachineInfo>(new MESHelper.MachineInfo { machineNo = location, isOne = isOne });
                    }
                    else
                        CMMLog.Info("数据处理流程：包装机无MES情况下，模拟MES数据，中间表<MachineInfo>中已有当前包装机号" + location + "为首的数据");
                    MESHelper.MachineInfoTwo mach = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode), "MachineInfoTwo");
                    if (mach != null)
                    {
                        //更新物料数据
                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode),
                            Update.Set("machineNo", location).Set("isOne", isOne), UpdateFlags.None);
                        CMMLog.Info("MachineInfoTwo中更新入数据，托盘号：" + trayCode);
                    }
                    else
                    {
                        // A new MachineInfoTwo row is keyed by the tray code, so a second tray
                        // from the same machine gets its own row.
                        if (MongoDBSingleton.Instance.Insert<MESHelper.MachineInfoTwo>(
                            new MESHelper.MachineInfoTwo { machineNo = location, trayCode = trayCode, isOne = isOne }))
                            CMMLog.Info("MachineInfoTwo中插入数据，包装机号：" + location);
                    }
                }
                // info is read after any insert above, so in the no-MES case it is either the new
                // placeholder or an older row for the machine.
                MESHelper.MachineInfo info = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("machineNo", location), "MachineInfo");
                if (info != null)
                {
                    CMMLog.Info($"数据处理流程：info:{info}");
                    // These fields change only the copy in memory. They reach the database through
                    // the update builders below.
                    info.location = location;
                    info.trayCode = trayCode;
                    // Each weight spans two registers, high word first. Both are padded to 16
                    // binary digits and joined, then parsed as a single 32-bit number. For
                    // example, registers 1 and 34464 give 1*65536+34464 = 100000.
                    info.productWeight = Convert.ToInt32((Completion(result[4]) + Completion(result[5])), 2).ToString();
                    // Registers 6–7 give oneTrayWeight1, and 8–9 give oneTrayWeight, each as
                    // decimal text. For example, registers 0 and 12345 give "12345", which
                    // CheckPackingMachine reports as 123.45.
                    info.oneTrayWeight1 = Convert.ToInt32((Completion(result[6]) + Completion(result[7])), 2).ToString();
                    info.oneTrayWeight = Convert.ToInt32((Completion(result[8]) + Completion(result[9])), 2).ToString();
                    // Register 10 is not read here. Registers 11 and 12 are single-register
                    // values: the stacking flag and the bag code.
                    info.addState = Convert.ToInt32(Completion(result[11]), 2);
                    // The bag code is a single register, stored as decimal text.
                    info.packageCode = Convert.ToInt32(Completion(result[12]), 2).ToString();
                    // An addState of 0 is only logged here. The callers drop the records for this
                    // machine when they see 0.
                    if (info.addState == 0)
                        CMMLog.Error("数据处理流程：获取MODBUS信息异常:是否叠包值为0.");
                    CMMLog.Info("数据处理流程：获取MODBUS转换后的数据信息：location:" + info.location + ",trayCode:" + info.trayCode + ",productWeight:" + info.productWeight +
                        ",oneTrayWeight1:" + info.oneTrayWeight1 + ",oneTrayWeight:" + info.oneTrayWeight + " " +
                        $"addState:{info.addState},packageCode:{info.packageCode}");
                    //原始数据更新到machine中
                    for (int i = 0; i <= 19; i++)
                    {
                        // Copies the first 20 registers into machinedown, which must already have
                        // at least 20 slots. CheckUpReqUnload later reads entries 0–15 back from
                        // the JSON.
                        info.machinedown[i] = result[i];
                    }
                    // This JSON is what is stored as jsonData.
                    json = JsonConvert.SerializeObject(info.machinedown);
                    CMMLog.Info("数据处理流程：获取MODBUS转换前的数据信息：" + json);
                }
                else
                    CMMLog.Info("数据处理流程：请查询<MachineInfo>表中machineNo字段是否为当前包装机号，并且trayCode是否为0");
                // A MachineInfo row whose trayCode is still "0" is one that has not yet been
                // filled from the PLC. Only that row gets the extra text fields. Otherwise the row
                // already tagged with this tray code is updated.
                MESHelper.MachineInfo update = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.And(Query.EQ("machineNo", location), Query.EQ("trayCode", "0")), "MachineInfo");
                // A row still holding tray code "0" takes the first path. Afterwards its trayCode
                // is the real code, so the next tray from this machine goes through the second
                // path.
                if (update != null)
                {
                    CMMLog.Info("数据处理流程：进入info判断01");
                    //包装机无MES控制条件，将MODBUS信息写入原MES字段
                    if (!withMes)
                    {
                        CMMLog.Info("数据处理流程：包装机无MES情况下，获取以往MES传输的数据，并原样写入原先MES字段中。");
                        // With no MES, the text fields come from fixed register ranges: lot 20–39,
                        // product type 40–49, material code 50–69, name 70–84, unit 85–89. This
                        // matches the 90 registers the callers read.
                        info.lotNo = ProcessHelper.RemoveNull(RegistersToAscii(result.Skip(20).Take(20).ToArray()).Trim());

                        // Each text field is trimmed and passed through ProcessHelper.RemoveNull.
                        // RegistersToAscii keeps NUL bytes, so unused registers arrive here as NUL
                        // characters.
                        info.productType = ProcessHelper.RemoveNull(RegistersToAscii(result.Skip(40).Take(10).ToArray()).Trim());

                        info.materialCode = ProcessHelper.RemoveNull(RegistersToAscii(result.Skip(50).Take(20).ToArray()).Trim());

                        info.materialName = ProcessHelper.RemoveNull(RegistersToAscii(result.Skip(70).Take(15).ToArray()).Trim());

                        info.measurementUnit = ProcessHelper.RemoveNull(RegistersToAscii(result.Skip(85).Take(5).ToArray()).Trim());

                        CMMLog.Info("数据处理流程：包装机无MES情况下，获取以往MES传输的数据，新获得数据，lotNo:" + info.lotNo + ",productType:" + info.productType +
                            ",materialCode:" + info.materialCode + ",materialName:" + info.materialName + ",measurementUnit:" + info.measurementUnit);

                        // palletLayers takes secondNg, and overlappingLayers takes addState.
                        // CheckUpReqUnload later writes overlappingLayers and bagNo into registers
                        // 14 and 15.
                        UpdateBuilder update1 = Update.Set("palletLayers", info.secondNg.ToString()).Set("overlappingLayers", info.addState.ToString()).Set("bagNo", info.packageCode)
                            .Set("lotNo", info.lotNo).Set("productType", info.productType).Set("materialCode", info.materialCode)
                            .Set("materialName", info.materialName).Set("measurementUnit", info.measurementUnit);
                        // The MachineInfo update matches on machineNo alone, so every row for the
                        // machine gets the text fields, not only the row holding trayCode "0".
                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfo>(
                            Query.EQ("machineNo", location), update1, "MachineInfo", UpdateFlags.None);
                        // The same builder is applied to the tray's MachineInfoTwo rows.
                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfoTwo>(
                            Query.EQ("trayCode", trayCode), update1, "MachineInfoTwo", UpdateFlags.None);
                    }

                    //更新机器相关信息
                    IMongoQuery mongo = Query.And(Query.EQ("machineNo", location), Query.EQ("trayCode", "0"));
                    // addWeight, packNg and secondNg come from the stored row, not from the
                    // registers, so their existing values are written back unchanged.
                    UpdateBuilder info1 = Update.Set("location", info.location).Set("trayCode", info.trayCode).Set("productWeight", info.productWeight)
                        .Set("oneTrayWeight", info.oneTrayWeight).Set("oneTrayWeight1", info.oneTrayWeight1).Set("addWeight", info.addWeight)
                        .Set("packNg", info.packNg).Set("secondNg", info.secondNg).Set("addState", info.addState)
                        .Set("packageCode", info.packageCode).Set("jsonData", json)
                        .Set("modify", DateTime.Now);
                    // Matching on trayCode "0" means only the unfilled row changes. After this it
                    // carries the real tray code.
                    MongoDBSingleton.Instance.Update<MESHelper.MachineInfo>(mongo, info1, "MachineInfo", UpdateFlags.None);

                    MongoDBSingleton.Instance.Update<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode), info1, "MachineInfoTwo", UpdateFlags.None);
                    CMMLog.Info("数据处理流程：更新MachineInfo中间表刚刚插入的MES数据!设备号为：" + location + ",托盘号为：" + trayCode);
                }
                else
                {
                    CMMLog.Info("数据处理流程：进入info判断02");
                    //更新机器相关信息
                    IMongoQuery mongo = Query.And(Query.EQ("machineNo", location), Query.EQ("trayCode", trayCode));
                    // A row already tagged with this machine and tray is refreshed with the newly
                    // decoded values. The text fields are not touched on this path.
                    MESHelper.MachineInfo infos = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(mongo, "MachineInfo");
                    if (infos != null)
                    {
                        UpdateBuilder info1 = Update.Set("location", info.location).Set("trayCode", info.trayCode).Set("productWeight", info.productWeight)
                            .Set("oneTrayWeight", info.oneTrayWeight).Set("oneTrayWeight1", info.oneTrayWeight1).Set("addWeight", info.addWeight)
                            .Set("packNg", info.packNg).Set("secondNg", info.secondNg).Set("addState", info.addState)
                            .Set("packageCode", info.packageCode).Set("jsonData", json)
                            .Set("modify", DateTime.Now);
                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfo>(mongo, info1, "MachineInfo", UpdateFlags.None);

                        MongoDBSingleton.Instance.Update<MESHelper.MachineInfoTwo>(Query.EQ("trayCode", trayCode), info1, "MachineInfoTwo", UpdateFlags.None);
                        CMMLog.Info("数据处理流程：更新MachineInfo中间表其他设备的数据!设备号为：" + location + ",托盘号为：" + trayCode);
                    }
                    else
                        CMMLog.Info("数据处理流程：无法在MachineInfo中间表中找到当前设备编号的数据！当前设备编号为：" + location + "，托盘码为：" + trayCode);
                }
            }
            else
                CMMLog.Error("数据处理流程：数据流程处理托盘号或包装机号为空值！");
            CMMLog.Info("数据处理流程：数据处理流程结束！");
        }
        #endregion

        #region 复称平台状态处理
        /// <summary>
        /// 获取复称平台当前状态信息
        /// </summary>
        /// <param name="location">请求来源的包装机点位</param>
        /// <param name="devicetype">复称平台设备类型</param>
        /// <returns></returns>
        public static SecondWeighState GetSecondWeighState(string location, string devicetype)
        {
            // The platform is the first configured device of the given type. The packing location
            // is only stored as from.
            string loc = Settings.GetPlcInfo().Where(a => a.deviceType == devicetype).FirstOrDefault().location;

            IMongoQuery quy = Query.EQ("location", loc);
            SecondWeighState record = MongoDBSingleton.Instance.FindOne<SecondWeighState>(quy, "SecondWeighState");
            // If there is no row yet, a default row (empty, ng 1) is inserted but null is still
            // returned. Otherwise the requesting machine is recorded in "from".
            if (record == null)
            {
                // The seeded row has full 0, so the next call's check passes for a fresh platform.
                // ng starts at 1.
                MongoDBSingleton.Instance.Insert<SecondWeighState>(new SecondWeighState { location = loc, @from = location, full = 0, ng = 1 });

                CMMLog.Debug("判断复称状态信息服务，复称中间表数据为空，开始插入默认值！");
            }
            else
                MongoDBSingleton.Instance.Update<SecondWeighState>(quy, Update.Set("from", location), "SecondWeighState", UpdateFlags.None);
            // record is the row as it was before the from update, so its from field shows the
            // previous requester.
            return record;
        }

        /// <summary>
        /// Returns the location of the first device of type "2", the platform CheckPackingMachine
        /// sends trays to.
        /// </summary>
        public static string GetSecondWeighBit()
        {
            Settings.PlcInfo BitOne = Settings.GetPlcInfo().Where(a => a.deviceType == "2").FirstOrDefault();
            return BitOne.location;
        }

        /// <summary>
        /// One row per empty-tray buffer point, keyed by Bit. PickUpBlank only uses a point whose
        /// Quantity is above 0. PickUpBlankComplete lowers Quantity by one, or removes the row
        /// after unbinding when it was 1.
        /// </summary>
        public class BZEmptyPoint
        {
            public ObjectId _id { get; set; }
            public string Bit { get; set; }
            public int Quantity { get; set; }
        }
        /// <summary>
        /// State row for one platform, keyed by location. full must be 0 for a packing flow to send
        /// a tray. ng holds the latest re-weigh result code from SecondWeightActionOne, and from
        /// names the packing machine that asked last.
        /// </summary>
        public class SecondWeighState
        {
            public ObjectId _id { get; set; }
            public string location { get; set; }
            public int ng { get; set; }
            public string from { get; set; }
            public string batchNo { get; set; }
            public int weight { get; set; }
            public int full { get; set; }
            public string mesInfo { get; set; }
        }

        public class Z_ChaiPanEmptyOrFull
        {
            public ObjectId _id { get; set; }
            public string ChaiPanBit { get; set; }
            public string ChaiPanState { get; set; }
        }

        /// <summary>
        /// A row is created once per action, IP and tray. It is deleted by _id once WMS has
        /// accepted the task for it.
        /// </summary>
        public class ActionControlModel
        {
            public ObjectId _id { get; set; }
            /// <summary>
            /// ActionControlModel is the queue row between the unload callback and
            /// SecondWeightActionOne.
            /// </summary>
            public string actionNo { get; set; } = "0";
            public string ext1 { get; set; } = "";
            public string ext2 { get; set; } = "";
            public int ext3 { get; set; } = 0;
            public string machince { get; set; } = "";
        }
        /// <summary>
        /// 对权称类的MODBUS数据预处理
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string RegistersToAscii(int[] data)
        {
            // Builds the text register by register, two characters from each.
            StringBuilder sb = new StringBuilder();
            data.ToList().ForEach(a =>
            {
                // Each 16-bit register carries two ASCII characters, high byte first; the bytes
                // are reversed because BitConverter on a little-endian host puts the low byte
                // first. For example, register 0x4142 gives "AB". Only the low 16 bits of each
                // value are kept, because of the cast to short.
                byte[] bs = BitConverter.GetBytes((short)a).Reverse().ToArray();
                sb.Append(Encoding.ASCII.GetString(bs));
            });
            // Three registers give six characters, NUL bytes included. Nothing is trimmed here.
            return sb.ToString();
        }
        /// <summary>
        /// MODBUS值转化为2进制，并补齐16位
        /// </summary>
        /// <param name="data">modbus 数据</param>
        /// <returns>二进制bit0，bit1数据</returns>
        public static string Completion(int data)
        {
            // For example, 5 becomes "0000000000000101". Values above 65535 give more than 16
            // digits and would shift a joined 32-bit value.
            return Convert.ToString(data, 2).PadLeft(16, '0');
        }
        /// <summary>
        /// ASCLL码值转化为10进制
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string AsciiToTen(string data)
        {
            // Encoding.Default is the platform's default encoding. For plain ASCII characters,
            // each byte equals the character code.
            var vs = System.Text.Encoding.Default.GetBytes(data);
            StringBuilder sb = new StringBuilder();
            foreach (var item in vs)
            {
                // Each byte is appended as lowercase hex without padding. Bytes from 0x10 up give
                // two digits, and smaller ones give one.
                sb.Append(item.ToString("x"));
            }
            // The joined hex is read as one number. For example, "0A" gives "3041", which is
            // 12353, and a single "A" gives 65.
            return Convert.ToInt32(sb.ToString(), 16).ToString();
        }

        /// <summary>
        /// 处理叠盘机的数据
        /// </summary>
        /// <param name="machine"></param>
        /// <returns></returns>
        public static int[] DiePan(ProcessHelper.WMSInfo machine)
        {
            CMMLog.Info("叠盘机数据处理.");
            // A 50-register block: tray code 0–2, location 3, weights 4–9, zeros 10–12, pallet
            // layers 13, stacking flag 14, bag code 15, timestamp 16–17, zeros 18–19, product code
            // 20–39 and item code 40–49.
            int[] data = new int[50];
            int count = 0;

            //托盘码,值和长度为2，2不变
            for (int i = 0; i <= 2; i++)
            {
                // The tray code is taken two characters at a time, and each pair goes into one
                // register. For example, "AB" becomes 0x4142 = 16706. The code must have at least
                // 6 characters.
                data[i] = int.Parse(AsciiToTen(machine.trayCode.Substring(count, 2)));
                count += 2;
            }

            //包装位置号值和长度为：1
            data[3] = int.Parse(AsciiToTen(machine.location));

            //托盘重量，长度1不变
            for (int i = 4; i <= 5; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                // productWeight is split the same way as Ext2 in CheckUpReqUnload, with the high
                // word in 4 and the low word in 5.
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.productWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //单据重量，长度：1不变
            for (int i = 6; i <= 7; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                // The document-weight slots 6–7 always carry the constant 1, split as high word 0
                // and low word 1.
                data[i] = Convert.ToInt32(Convert.ToString(1, 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //总重量，长度：1不变
            for (int i = 8; i <= 9; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                // oneTrayWeight goes into 8–9, high word first.
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.oneTrayWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //空位
            for (int i = 10; i <= 12; i++)
                data[i] = 0;

            // Empty pallet layers write 0. Otherwise the text must parse as an integer.
            data[13] = string.IsNullOrEmpty(machine.palletLayers) == true ? 0 : int.Parse(machine.palletLayers);

            data[14] = machine.addState;

            //包装条码
            data[15] = int.Parse(machine.packageCode);

            // GetTimeStamp(32, 1, 1) must return an integer string. Its high and low words go to
            // 16 and 17.
            string resm = ProcessHelper.GetTimeStamp(32, 1, 1);
            for (int i = 16; i <= 17; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(resm), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            for (int i = 18; i <= 19; i++)
                data[i] = 0;
            //产品型号
            string itemp = "";//产品型号首位
            string temp = "";//批次号首位
            string itemPCode = machine.itemPCode;
            CMMLog.Info("31~50data1_1:" + itemPCode);
            // An odd-length code gets a leading "0" so it splits into pairs. Register 20 is then
            // rewritten at the end with only the first real character. For example, "ABC" gives
            // "0ABC", so register 20 holds "0A" first and "A" at the end.
            if (machine.itemPCode.Length % 2 != 0)
            {
                itemPCode = "0" + machine.itemPCode;
                itemp = machine.itemPCode.Substring(0, 1);
            }
            CMMLog.Info("31~50data1_2:" + itemPCode);
            // This is the last register used by the code: 19 plus the number of pairs. For
            // example, 6 characters fill registers 20–22. Registers from there up to 39 are
            // zeroed.
            int temp2 = 19 + itemPCode.Length / 2;

            int count1 = 0;
            // A product code of up to 40 characters fits 20–39. A code of even length L fills L/2
            // registers.
            for (int i = 20; i <= temp2; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemPCode.Substring(count1, 2)));
                count1 += 2;
            }
            for (int i = temp2 + 1; i <= 39; i++)
                data[i] = 0;
            //批次号，长度：10
            string itemCode = machine.itemCode;
            CMMLog.Info("51~60data2_1:" + itemCode);
            if (machine.itemCode.Length % 2 != 0)
            {
                itemCode = "0" + machine.itemCode;
                temp = machine.itemCode.Substring(0, 1);
            }
            CMMLog.Info("51~60data2_2:" + itemCode);
            // Item code registers start at 40. Up to 20 characters fit 40–49.
            temp2 = 39 + itemCode.Length / 2;

            int count4 = 0;
            for (int i = 40; i <= temp2; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemCode.Substring(count4, 2)));
                count4 += 2;
            }
            // Pads the rest of 40–49 with zeros.
            for (int i = temp2 + 1; i <= 49; i++)
                data[i] = 0;

            // The lone first character is written last, so it replaces the pair that began with
            // the "0" prefix.
            if (itemp != "")
                data[20] = int.Parse(AsciiToTen(itemp));

            if (temp != "")
                data[40] = int.Parse(AsciiToTen(temp));
            if (itemp != "" || temp != "")
                CMMLog.Info($"产品型号或批次号数量为奇数，特将首位取出单独处理，以下为批次号和产品型号的十进制数值{data[20]},{data[40]}");
            CMMLog.Info("叠盘机数据处理完毕：" + JsonConvert.SerializeObject(data));
            return data;
        }
        /// <summary>
        /// 数据格式填写
        /// </summary>
        /// <param name="machine"></param>
        /// <returns></returns>
        public static int[] DiePanTwo(ProcessHelper.WMSInfo machine, MESHelper.MachineInfoTwo machineInfoTwo)
        {
            // The ERPItemTable row found by material code supplies the material name and unit for
            // 70–89. It must exist for this block to be built.
            ERPService.ERPItemTable erpItemTable = MongoDBSingleton.Instance.
                FindOne<ERPService.ERPItemTable>(Query.EQ("item_code", machineInfoTwo.materialCode), "ERPItemTable");
            CMMLog.Info("缓存架入叠托:收到信号5，查询MachineInfoTwo表信息：" + JsonConvert.SerializeObject(erpItemTable) + "。");
            CMMLog.Info("叠盘机数据处理.");
            // A 90-register block: tray code 0–2, location 3, weights 4–9, pallet layers 10,
            // stacking flag 11, bag code 12, raw registers 13–17, timestamp 18–19, lot number
            // 20–39, item code 40–49, material code 50–69, name 70–84 and unit 85–89.
            int[] data = new int[90];
            int count = 0;
            //托盘码,值和长度为2，2不变
            for (int i = 0; i <= 2; i++)
            {
                data[i] = int.Parse(AsciiToTen(machine.trayCode.Substring(count, 2)));
                count += 2;
            }

            //包装位置号值和长度为：1
            data[3] = int.Parse(AsciiToTen(machine.location));

            //托盘重量，长度1不变

            for (int i = 4; i <= 5; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.productWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //单据重量，长度：1不变
            for (int i = 6; i <= 7; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                // The middle weight pair comes from MachineInfoTwo's oneTrayWeight1, not from
                // WMSInfo.
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machineInfoTwo.oneTrayWeight1), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //总重量，长度：1不变
            for (int i = 8; i <= 9; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.oneTrayWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            data[10] = string.IsNullOrEmpty(machine.palletLayers) == true ? 0 : int.Parse(machine.palletLayers);

            data[11] = machine.addState;

            //包装条码
            data[12] = int.Parse(machine.packageCode);

            //写叠盘机原始数据信息
            for (int i = 13; i <= 17; i++)
            {
                // jsonData is the serialized int list "[a,b,...]". The brackets are stripped and
                // entries 13–17 are copied into the same register positions.
                List<string> productinfo = machineInfoTwo.jsonData.Substring(1, machineInfoTwo.jsonData.Length - 2).Split(',').ToList();
                // productinfo must have at least 18 entries. The list is rebuilt on every pass of
                // the loop.
                data[i] = int.Parse(productinfo[i]);

            }

            // The timestamp goes to 18–19 here, two registers later than in DiePan.
            string resm = ProcessHelper.GetTimeStamp(32, 1, 1);
            for (int i = 18; i <= 19; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(resm), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            string temp1 = "";//批次号首位
            string temp3 = "";//物料编码首位
            string itemCode0 = machineInfoTwo.lotNo;
            CMMLog.Info("31~50data1_1:" + itemCode0);
            // lotNo must not be null. An odd length gets the same "0" prefix treatment as in
            // DiePan.
            if (itemCode0.Length % 2 != 0)
            {
                itemCode0 = "0" + machineInfoTwo.lotNo;
                temp1 = machineInfoTwo.lotNo.Substring(0, 1);
            }
            CMMLog.Info("31~50data1_2:" + itemCode0);
            // The lot number fills registers 20 up to 39 and the material code fills 50 up to 69.
            // Each uses the same odd-length rule, with the first real character rewritten into the
            // first register at the end.
            int temp4 = 19 + itemCode0.Length / 2;

            int count1 = 0;
            // Up to 40 characters of lot number fit 20–39.
            for (int i = 20; i <= temp4; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemCode0.Substring(count1, 2)));
                count1 += 2;
            }
            for (int i = temp4 + 1; i <= 39; i++)
                data[i] = 0;

            // Registers 40–49 and 70–89 are filled by ERPService helpers. The loops around them
            // must not write into those ranges.
            ERPService.HandleItemInfoChina(machine.itemCode, 40, 49, data);

            // A material code of up to 40 characters fits 50–69.
            string itemCode1 = machineInfoTwo.materialCode;
            CMMLog.Info("61~80data3_1:" + itemCode1);
            if (itemCode1.Length % 2 != 0)
            {
                itemCode1 = "0" + machineInfoTwo.materialCode;
                temp3 = machineInfoTwo.materialCode.Substring(0, 1);
            }
            CMMLog.Info("61~80data3_2:" + itemCode1);
            temp4 = 49 + itemCode1.Length / 2;

            int count3 = 0;
            for (int i = 50; i <= temp4; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemCode1.Substring(count3, 2)));
                count3 += 2;
            }
            for (int i = temp4 + 1; i <= 69; i++)
                data[i] = 0;


            //物料名称，长度2,15
            ERPService.HandleItemInfoChina(erpItemTable.item_name, 70, 84, data);

            //物料单位，长度5,01
            ERPService.HandleItemInfo(erpItemTable.item_uom, 85, 89, data);



            // The first-character rewrites run after the ERPService calls, so they are the last
            // writes to 20 and 50.
            if (temp1 != "")
                data[20] = int.Parse(AsciiToTen(temp1));

            if (temp3 != "")
                data[50] = int.Parse(AsciiToTen(temp3));
            // This log line checks only the lot number, not the material code.
            if (temp1 != "")
                CMMLog.Info($"产品型号或批次号数量为奇数，特将首位取出单独处理，以下为批次号和产品型号的十进制数值{data[20]},{data[50]}");
            CMMLog.Info("叠盘机数据处理完毕：" + JsonConvert.SerializeObject(data));
            return data;
        }
        /// <summary>
        /// This has the same layout as DiePan, except that slots 6–7 carry trayCodeWeight, product
        /// type runs from 20 to 49, the item code from 50 to 59, and the material code from 60 to
        /// 79.
        /// </summary>
        public static int[] DiePanThree(ProcessHelper.WMSInfo machine, MESHelper.MachineInfoTwo machineInfoTwo)
        {
            CMMLog.Info("叠盘机数据处理.");
            // 80 registers. The product code takes up to 60 characters, the item code up to 20 and
            // the material code up to 40.
            int[] data = new int[80];
            int count = 0;
            //托盘码,值和长度为2，2不变
            for (int i = 0; i <= 2; i++)
            {
                data[i] = int.Parse(AsciiToTen(machine.trayCode.Substring(count, 2)));
                count += 2;
            }

            //包装位置号值和长度为：1
            data[3] = int.Parse(AsciiToTen(machine.location));

            //托盘重量，长度1不变

            for (int i = 4; i <= 5; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.productWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //单据重量，长度：1不变
            for (int i = 6; i <= 7; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                // trayCodeWeight from WMSInfo fills 6–7.
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.trayCodeWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //总重量，长度：1不变
            for (int i = 8; i <= 9; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(machine.oneTrayWeight), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            //空位

            for (int i = 10; i <= 12; i++)
                data[i] = 0;

            data[13] = string.IsNullOrEmpty(machine.palletLayers) == true ? 0 : int.Parse(machine.palletLayers);

            data[14] = machine.addState;

            //包装条码
            data[15] = int.Parse(machine.packageCode);

            string resm = ProcessHelper.GetTimeStamp(32, 1, 1);
            for (int i = 16; i <= 17; i++)
            {
                int index = (i % 2 == 0) ? 0 : 16;
                data[i] = Convert.ToInt32(Convert.ToString(int.Parse(resm), 2).PadLeft(32, '0').Substring(index, 16), 2);
            }

            for (int i = 18; i <= 19; i++)
                data[i] = 0;

            //产品型号
            string itemp = "";//产品型号首位
            string temp = "";//批次号首位
            string temp1 = "";//物料编码首位
            string itemPCode = machine.itemPCode;
            CMMLog.Info("31~60data1_1:" + itemPCode);
            if (machine.itemPCode.Length % 2 != 0)
            {
                itemPCode = "0" + machine.itemPCode;
                itemp = machine.itemPCode.Substring(0, 1);
            }
            CMMLog.Info("31~60data1_2:" + itemPCode);
            int temp2 = 19 + itemPCode.Length / 2;

            int count1 = 0;
            for (int i = 20; i <= temp2; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemPCode.Substring(count1, 2)));
                count1 += 2;
            }
            for (int i = temp2 + 1; i <= 49; i++)
                data[i] = 0;



            //批次号，长度：10
            string itemCode = machine.itemCode;
            CMMLog.Info("61~70data2_1:" + itemCode);
            if (machine.itemCode.Length % 2 != 0)
            {
                itemCode = "0" + machine.itemCode;
                temp = machine.itemCode.Substring(0, 1);
            }
            CMMLog.Info("61~70data2_2:" + itemCode);
            temp2 = 49 + itemCode.Length / 2;

            int count4 = 0;
            for (int i = 50; i <= temp2; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemCode.Substring(count4, 2)));
                count4 += 2;
            }
            for (int i = temp2 + 1; i <= 59; i++)
                data[i] = 0;

            string itemCode3 = machineInfoTwo.materialCode;
            CMMLog.Info("71~90data3_1:" + itemCode3);
            if (itemCode3.Length % 2 != 0)
            {
                itemCode3 = "0" + machineInfoTwo.materialCode;
                temp1 = machineInfoTwo.materialCode.Substring(0, 1);
            }
            CMMLog.Info("71~90data3_2:" + itemCode3);
            temp2 = 59 + itemCode3.Length / 2;

            int count3 = 0;
            for (int i = 60; i <= temp2; i++)
            {
                data[i] = int.Parse(AsciiToTen(itemCode3.Substring(count3, 2)));
                count3 += 2;
            }
            for (int i = temp2 + 1; i <= 79; i++)
                data[i] = 0;
            if (itemp != "")
                data[20] = int.Parse(AsciiToTen(itemp));

            if (temp != "")
                data[50] = int.Parse(AsciiToTen(temp));
            // The material code's lone first character goes to 60, in addition to the two rewrites
            // DiePan does.
            if (temp1 != "")
                data[60] = int.Parse(AsciiToTen(temp1));
            // This log mentions only the product and item codes.
            if (itemp != "" || temp != "")
                CMMLog.Info($"产品型号或批次号数量为奇数，特将首位取出单独处理，以下为批次号和产品型号的十进制数值{data[20]},{data[50]}");
            CMMLog.Info("叠盘机数据处理完毕：" + JsonConvert.SerializeObject(data));
            return data;
        }
        #endregion

        /// <summary>
        /// 车辆状态处理服务。
        /// </summary>
        internal static void changeSignal()
        {
            CMMLog.Info("车辆状态处理：执行开始！");
            try
            {
                // Every vehicle is handled in one pass, and each configured vehicle gets its own
                // write.
                List<ApiHelper.AGV_STATE> aGV_STATEs = MongoDBSingleton.Instance.FindAll<ApiHelper.AGV_STATE>();
                if (aGV_STATEs.Count > 0)
                {
                    aGV_STATEs.ForEach(a =>
                    {
                        // The AGVState configuration is matched by vehicle number. A vehicle with
                        // no configuration is logged and skipped.
                        Settings.AGVState state = Settings.GetAGVStateList().Where(it => it.AgvNo == a.forkliftNo).FirstOrDefault();
                        if (state != null)
                        {
                            // Six registers per vehicle: x high, x low, y high, y low, heading and
                            // error flag.
                            int[] data = new int[6];
                            int wordBase = 65536;
                            // Coordinates are multiplied by 10 before the split. For example, 7000
                            // becomes 70000, which gives 1 and 4464.
                            int x = int.Parse(a.xPos) * 10;
                            int y = int.Parse(a.yPos) * 10;
                            int high = x / wordBase;
                            int low = x % wordBase;
                            data[0] = high;
                            data[1] = low;
                            int high1 = y / wordBase;
                            int low1 = y % wordBase;
                            data[2] = high1;
                            data[3] = low1;
                            data[4] = string.IsNullOrEmpty(a.Degree) ? 0 : int.Parse(a.Degree);
                            // The status register is 2 if any of the three error codes is not "0",
                            // and 0 otherwise.
                            data[5] = ((a.errCode != "0") || (a.errCode2 != "0") || (a.faildCode != "0")) ? 2 : 0;
                            CMMLog.Info($"车辆状态处理：写入车辆数据：车号：{a.forkliftNo},ip:{state.ip},port:{state.port},data:{JsonConvert.SerializeObject(data)}");
                            // Each vehicle is written to its own configured IP, port and address,
                            // unlike writeAGVInfo, which writes one shared block.
                            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                            {
                                addr = state.writeAddr,
                                host = state.ip,
                                port = state.port,
                                data = data
                            }, "");
                        }
                        else
                            CMMLog.Info("车辆状态处理：小车" + a.forkliftNo + "未配置");
                    });
                }
                else
                    CMMLog.Info("车辆状态处理：AGV_STATE 车辆状态表未获取到车辆状态数据！");
            }
            catch (Exception e)
            {
                CMMLog.Info("车辆状态处理-异常：" + e.Message + "！");
            }
            CMMLog.Info("车辆状态处理：执行结束！");
            // This pause after each pass limits how often every vehicle's registers are rewritten.
            System.Threading.Thread.Sleep(1000);
        }













        /// <summary>
        /// 包装线针对空托上下线业务
        /// </summary>
        /// <param name="IP"></param>
        internal static void PackingLine(string ip, string taskNo)
        {
            // Found by IP only, taking the first match.
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            // The empty-tray line uses register offset 2 (writeAddr+2 and readAddr+2), where the
            // other flows use 1.
            int[] WriteResult = new int[] { 1 };
            // A one-element array sets only writeAddr+2.
            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
            {
                host = ip,
                addr = plc.writeAddr + 2,
                data = WriteResult,
                port = plc.port
            }, "");
            CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为1.", plc.location, plc.writeAddr + 2));
            OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
            {
                dataNum = 1,
                host = plc.ip,
                addr = plc.readAddr + 2,
                port = plc.port
            });
            CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 2, readRes.result[0]));
            if (readRes != null && readRes.errCode == 0)
            {
                // Value 2 is echoed, then step 1013 is logged, then parameter 10 is set to 3, in
                // that order.
                if (readRes.result[0] == 2)
                {
                    write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        host = ip,
                        addr = plc.writeAddr + 2,
                        data = 2,
                        port = plc.port
                    }, "PackingLine");
                    CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为2.", plc.location, plc.writeAddr + 2));
                    WorkFlowAction.TrackLog(taskNo, 10, 1013, "success", "", "", "", 0, 0, 0);
                    TSHelper.GoToAGV(taskNo, 10, 3);    //通知小车离开
                }

            }
        }

        /// <summary>
        /// 小车离开
        /// </summary>
        /// <param name="IP"></param>
        internal static void PackingLineComplete(string ip)
        {
            Settings.PlcInfo plc = Settings.GetPlcInfo().Where(a => a.ip == ip).FirstOrDefault();
            if (plc != null)
            {
                // Writes 3 without reading first.
                OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                {
                    host = ip,
                    addr = plc.writeAddr + 2,
                    data = 3,
                    port = plc.port
                }, "");
                CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为3.", plc.location, plc.writeAddr + 2));
            }
            else
                CMMLog.Debug("包装线空托上线，3，ip=null!");
        }

        /// <summary>
        /// 三楼叠盘机取料流程状态2，小车托举成功
        /// </summary>
        /// <param name="plc"></param>
        /// <param name="taskNo"></param>
        internal static void PalletStacker1024(Settings.PlcInfo plc, string taskNo)
        {
            CMMLog.Debug("三楼叠盘机：小车托举成功！");
            // 2 is written before the device is read. If the device already reports 3, the answer
            // and the AGV release follow in the same call.
            OITcpHelper.BaseResponseModel write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
            {
                host = plc.ip,
                port = plc.port,
                addr = plc.writeAddr + 1,
                data = 2
            }, "PalletStacker1024");
            CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为2.", plc.location, plc.writeAddr + 1));
            OITcpHelper.RegisterReadOutPutResult readRes = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
            {
                dataNum = 1,
                host = plc.ip,
                addr = plc.readAddr + 1,
                port = plc.port
            });
            CMMLog.Debug(string.Format("读取设备{0}通道{1}里面数据为{2}.", plc.location, plc.readAddr + 1, readRes.result[0]));
            if (readRes != null && readRes.errCode == 0)
            {
                // A value of 3 is acknowledged with 3, the step is logged as 1024, and the AGV is
                // released with parameter 10 set to 1.
                if (readRes.result[0] == 3)
                {
                    write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel()
                    {
                        host = plc.ip,
                        addr = plc.writeAddr + 1,
                        data = 3,
                        port = plc.port
                    }, "PalletStacker1024");
                    CMMLog.Debug(string.Format("写入设备{0}通道{1}里面数据为3.", plc.location, plc.writeAddr + 1));

                    WorkFlowAction.TrackLog(taskNo, 10, 1024, "success", "", "", "", 0, 0, 0);
                    TSHelper.GoToAGV(taskNo, 10, 1);    //通知小车离开
                }
            }
        }
    }
}
