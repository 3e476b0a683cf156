/*
 * Drives AMS vehicle-state codes through listener 1027. Each test inserts TN_I_TASK_MST rows with
 * Task, queues states with State, seeds controller registers and side records, and runs Drain once
 * or twice. The assertions read the peers' recorded AMS statuses, WMS ExecuteState reports,
 * GoToAGV calls and registers, plus the Mongo collections and PostgreSQL rows. The constructor
 * empties every collection in Collections and resets the peers, so a test sees only what it
 * inserts. Locations must run after the stock-location inserts and before Drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>
    /// AMS task actions as the plant gives them: vehicle task states in Mongo_AGV_TASK_STATE,
    /// replayed by listener 1027 into ProtocolAnalysis.workflowToDeviceDriver.
    /// Controllers: B1 .2, B2 .3, FC1 .5, FC2 .6, HC1 .8, HC3 .9, DP3 .15, elevators .16/.17,
    /// DT1W/DT3W .18/.19, door 1 .20, AGV 1 .31, 三元车间 .32 (all 127.0.0.x:502, readAddr 100, writeAddr 200).
    /// </summary>
    public class TaskActionTests
    {
        private static readonly MongoDBSingleton Db = MongoDBSingleton.Instance;
        /// <summary>
        /// Every collection the tests write or check; a test using another collection needs its
        /// name here, or rows carry over between tests.
        /// </summary>
        private static readonly string[] Collections =
        {
            "Mongo_AGV_TASK_STATE", "TN_I_TASK_MST", "TaskTrackLog", "MongoTN_AB_STOCK_LOCATION", "ElevatorTask", "WMSInfo",
            "MachineInfo", "MachineInfoTwo", "ActionControlModel", "BZEmptyPoint", "ConnectingBits", "TimeCuoInfoCom",
            "AGV_STATE", "ERPItemTable"
        };

        public TaskActionTests()
        {
            Plant.Ready();
            Plant.Peers.Reset();
            foreach (var name in Collections)
                Db.RemoveAll<BsonDocument>(name);
        }

        /// <summary>
        /// Defaults: source "S"+no, batch "TP"+no left-padded to four ("C1" gives TP00C1, "B" gives
        /// TP000B), status 未执行 and vehicle "1". The with callback runs before the insert, so it can
        /// change any field.
        /// </summary>
        private static void Task(string no, string type, string start, string end, Action<TN_I_TASK_MST> with = null)
        {
            var task = new TN_I_TASK_MST
            {
                CN_S_TASK_NO = no, CN_S_BUSS_TYPE = type, CN_S_START_BIT = start, CN_S_END_BIT = end, CN_S_SOURCE_NO = "S" + no,
                CN_S_BATCH_NO = "TP" + no.PadLeft(4, '0'), CN_S_STATUS = "未执行", CN_S_ForkliftNo = "1", Ext1 = ""
            };
            with?.Invoke(task);
            Db.Insert(task, "TN_I_TASK_MST");
        }

        private static TN_I_TASK_MST Find(string no)
        {
            // Returns null once the task is deleted, which the 电梯取货 check relies on.
            return new ICallTaskProcessing().FindTask(no);
        }

        private static void State(int code, string taskNo, string lockNo = null)
        {
            // ForkliftNo is always "1", so every state concerns vehicle 1; LockNo is set only for
            // the door states.
            Db.Insert(new EnentListen.Mongo_AGV_TASK_STATE { State = code, TaskNo = taskNo, ForkliftNo = "1", LockNo = lockNo });
        }

        private static void Locations(params object[] codeAndAgv)
        {
            // Takes code/location pairs such as ("KB1", 11); a value of the wrong type fails the
            // casts, and an odd count runs past the array.
            for (int i = 0; i < codeAndAgv.Length; i += 2)
                Db.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = (string)codeAndAgv[i], CN_N_AGV_LOCATION = (int)codeAndAgv[i + 1] });
            // Called after the inserts so that StockInstance is initialised with the new
            // locations.
            StockInstance.Instance.Initialize();
        }

        /// <summary>One pass of listener 1027; every state is used up.</summary>
        private static void Drain()
        {
            // The following assertion shows that a pass consumes every state, including those
            // whose task number matches no task.
            new EnentListen().MonitorProcess(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 1027 });
            Assert.Empty(Db.FindAll<EnentListen.Mongo_AGV_TASK_STATE>());
        }

        private static int[] Reg(string host, int addr, int count = 1)
        {
            // Reads count consecutive registers from addr on 127.0.0.host port 502, one Get per
            // register.
            return Enumerable.Range(addr, count).Select(a => Plant.Peers.Modbus.Get("127.0.0." + host, 502, a)).ToArray();
        }

        private static void Play(string host, int addr, params int[] values)
        {
            Plant.Peers.Modbus.Set("127.0.0." + host, 502, addr, values);
        }

        /// <summary>The WMS ExecuteState reports as "taskNo:status".</summary>
        private static List<string> WmsStates()
        {
            return Plant.Peers.Received("/wms/ExecuteState").Select(r => JObject.Parse(r.Body)).Select(j => j["taskNo"] + ":" + j["status"]).ToList();
        }

        /// <summary>The dispatcher's GoToAGV calls as "order,param,value".</summary>
        private static List<string> GoTo()
        {
            // Each GoToAGV body is a JSON array of order, param and value, so a call reads as
            // "T1_1,10,1".
            return Plant.Peers.Received("/agv/GoToAGV").Select(r => string.Join(",", JArray.Parse(r.Body))).ToList();
        }

        private static List<string> AmsStatuses(string taskNo)
        {
            // The statuses the AMS received for one task.
            return Plant.Peers.Ams.Statuses(taskNo).Select(s => (string)s["TaskStatus"]).ToList();
        }

        private static object Sql(string sql, params object[] values)
        {
            // Each call opens and disposes its own connection.
            using (var connection = new NpgsqlConnection(Settings.SqlServer))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    // Parameters are named p0, p1 … by position, and the SQL refers to them as
                    // @p0, @p1 ….
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("p" + i, values[i]);
                    // ExecuteScalar gives the first column of the first row, or null when the
                    // query returns no row.
                    return command.ExecuteScalar();
                }
            }
        }

        private static ProcessHelper.WMSInfo Tray(string trayCode)
        {
            // A WMSInfo row with fixed item and weight fields; only trayCode varies.
            return new ProcessHelper.WMSInfo { trayCode = trayCode, itemCode = "I1", itemPCode = "P1", location = "1", productWeight = "10", trayCodeWeight = "20", oneTrayWeight = "30", palletLayers = "4", addState = 1, packageCode = "5" };
        }

        /// <summary>A packing-machine record as the packing flows leave it (jsonData = registers 0-19).</summary>
        private static MESHelper.MachineInfo Machine(string trayCode)
        {
            // jsonData is the list 100..119, so register i holds 100+i; oneTrayWeight 70000 is 1 *
            // 65536 + 4464.
            return new MESHelper.MachineInfo { machineNo = "B1", trayCode = trayCode, jsonData = "[" + string.Join(",", Enumerable.Range(100, 20)) + "]", overlappingLayers = "3", bagNo = "4", oneTrayWeight = "70000" };
        }

        /// <summary>What CheckUpReqUnload writes at the re-weigh platform's writeAddr+10 for Machine() and Ext2 100000.</summary>
        private static readonly int[] TrayData = { 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 0, 0, 112, 113, 3, 4, 1, 34464 };

        [Fact]
        public void PushSendsAFreeTaskToTheDispatcherAndHoldsTransfersAndStorageTasks()
        {
            // KB1 and KB2 map to dispatcher locations 11 and 12, which P1's order must show as
            // From and To.
            Locations("KB1", 11, "KB2", 12);
            Task("P1", "空托出库", "KB1", "KB2", t => t.CN_N_PRIORITY = 5);
            Task("P2", "满托转运", "KB1", "KB2");
            Task("P3", "复称入缓存架", "KB1", "KB2", t =>
            {
                t.Ext1 = "HW1";
                t.transportInfo = new List<TransportInfo> { new TransportInfo { itemCode = "I1", itemPCode = "P1", itemName = "1", itemWeight = "10,20,30,4", itemFeatures = "1", trayCode = "5" } };
            });
            // P0 has no task, yet its state is still consumed.
            State(1027, "P1"); State(1027, "P2"); State(1027, "P3"); State(1027, "P0");
            Drain();

            // Orders are named task number + "_1", and P1's priority 5 travels as Pri.
            var order = Plant.Peers.Agv.Get("P1_1");
            Assert.Equal(new[] { "11", "12", "5" }, new[] { order.From, order.To, order.Pri });
            Assert.Equal("已推送", Find("P1").CN_S_STATUS);
            // Only P1 reaches the dispatcher; P2 and P3 are held.
            Assert.Single(Plant.Peers.Received("/agv/AddNewOrder"));
            // 满托转运 becomes an elevator record carrying the WMS source SP2 with sendFlag 0, and the
            // task's Ext1 takes its type.
            var lift = Db.FindAll<ProcessHelper.ElevatorTask>("ElevatorTask").Single();
            Assert.Equal(new object[] { "P2", "P2", "SP2", "KB1", "KB2", 0 }, new object[] { lift.taskNo, lift.wmsTaskNo, lift.wmsSourceNo, lift.startBit, lift.wmsEndBit, lift.sendFlag });
            Assert.Equal(new[] { "满托转运", "执行中" }, new[] { Find("P2").Ext1, Find("P2").CN_S_STATUS });
            // 复称入缓存架 gets an NG suffix, and Ext1 becomes its old value followed by the new type.
            // The second itemWeight field ("10,20,30,4" gives "20") is stored as the tray weight
            // under the batch TP00P3.
            Assert.Equal(new[] { "复称入缓存架NG", "HW1复称入缓存架NG" }, new[] { Find("P3").CN_S_BUSS_TYPE, Find("P3").Ext1 });
            Assert.Equal("20", Db.FindOne<ProcessHelper.WMSInfo>(Query.EQ("trayCode", "TP00P3"), "WMSInfo").trayCodeWeight);
        }

        [Fact]
        public void CancelAndForcedCompleteReportAndDeleteTheTaskAndCleanUpByType()
        {
            // C1 is a packing task cancelled with 7; its MachineInfo and MachineInfoTwo rows must
            // go with it.
            Task("C1", "3楼包装取料", "B1", "FC1");
            Db.Insert(Machine("TP00C1"));
            Db.Insert(new MESHelper.MachineInfoTwo { machineNo = "B1", trayCode = "TP00C1" }, "MachineInfoTwo");
            Task("C2", "满托转运", "KB1", "KB2");
            // C2 is a 满托转运 cancelled with 7; its elevator record is removed too.
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "C2", wmsTaskNo = "C2", wmsSourceNo = "SC2" }, "ElevatorTask");
            Task("C3", "缓存架入叠托", "KB1", "HC1");
            Db.Insert(Tray("TP00C3"), "WMSInfo");
            // C4 and W4 are linked by the elevator record whose taskNo SC4 is C4's source number.
            // Forcing C4 to complete with 1022 finishes W4, which reports 2 under its own numbers.
            Task("C4", "电梯取货", "DTW1", "KB2");
            Task("W4", "电梯卸货", "KB1", "DTW1");
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "SC4", wmsTaskNo = "W4", wmsSourceNo = "SW4" }, "ElevatorTask");
            // C0 has no task: one cancel and one forced complete that must report nothing.
            State(7, "C1"); State(7, "C2"); State(1022, "C3"); State(1022, "C4"); State(7, "C0"); State(1022, "C0");
            Drain();

            // All five tasks are deleted, W4 included.
            Assert.Empty(Db.FindAll<TN_I_TASK_MST>("TN_I_TASK_MST"));
            foreach (var name in new[] { "MachineInfo", "MachineInfoTwo", "ElevatorTask", "WMSInfo" })
                Assert.Empty(Db.FindAll<BsonDocument>(name));
            Assert.True(WorkFlowAction.ExistsTrackLogs("C1", 0, 7));
            // C1's cancel goes to the AMS with the track log (0, 7), and no SC1 report reaches the
            // WMS.
            Assert.Equal(new[] { "7" }, AmsStatuses("C1"));
            Assert.Contains("7", AmsStatuses("C2"));
            Assert.Equal(new[] { "1022" }, AmsStatuses("C3"));
            Assert.Equal(new[] { "1022" }, AmsStatuses("C4"));
            Assert.Equal(new[] { "2" }, AmsStatuses("W4"));
            Assert.Empty(AmsStatuses("C0"));
            var wms = WmsStates();
            Assert.Contains("SC2:7", wms);
            Assert.Contains("SC3:1022", wms);
            Assert.Contains("SW4:2", wms);
            Assert.DoesNotContain(wms, s => s.StartsWith("SC1:") || s.StartsWith("SC4:") || s.StartsWith("SC0:"));
            // DiePan's first registers: the tray code two characters a register ("TP", "00", "C3").
            Assert.Equal(new[] { 0x5450, 0x3030, 0x4333 }, Reg("8", 210, 3));
        }

        [Fact]
        public void PriorityChangeIsReportedToTheAms()
        {
            Task("R1", "空托出库", "KB1", "KB2");
            // R0 has no task, yet it still gets one track log.
            State(13, "R1"); State(13, "R0");
            Drain();

            Assert.Equal("AGV调整任务优先级成功", (string)Plant.Peers.Ams.TrackLogs("R1").Single()["CN_S_TASK_STATUS"]);
            Assert.Single(Plant.Peers.Ams.TrackLogs("R0"));
        }

        [Fact]
        public void VehicleProgressIsReportedAndDrivesTheTypeWork()
        {
            foreach (var no in new[] { "A", "B", "D", "F" })
            {
                // The rows are recreated from the bare task number so each run starts alike; the
                // check at the end reads their vehicle number and status text.
                Sql("delete from tn_am_task_mst where CN_S_TASK_NO = @p0", no);
                Sql("insert into tn_am_task_mst (CN_S_TASK_NO) values (@p0)", no);
            }
            // Deleting BC-E first makes the single row read at the end this run's.
            Sql("delete from T_JY_BARCODESync where FBarCode = 'BC-E'");
            // xPos 70000 and yPos 5 match the 1, 4464 and 0, 5 read at .32, each as high and low
            // words.
            Db.Insert(new ApiHelper.AGV_STATE { forkliftNo = "1", xPos = "70000", yPos = "5" }, "AGV_STATE");
            Task("A", "空托出库", "KB1", "KB2");
            Task("B", "3楼包装取料", "B1", "FC1", t => t.Ext2 = "100000");
            Db.Insert(Machine("TP000B"));
            Task("C", "包装线补空", "KB1", "B1");
            // C takes the only tray at KB1, and C2 takes one of the two at KB2.
            Db.Insert(new PLCControl.BZEmptyPoint { Bit = "KB1", Quantity = 1 });
            // The WMS slot KB1 starts 满, so its unbinding shows as the change to 空.
            Plant.Peers.Wms.SetSlot("CK001", "KB1", "满", 1);
            Task("C2", "包装线补空", "KB2", "B1");
            Db.Insert(new PLCControl.BZEmptyPoint { Bit = "KB2", Quantity = 2 });
            Task("D", "缓存架入叠托", "KB2", "HC1");
            Db.Insert(Tray("TP000D"), "WMSInfo");
            // oneTrayWeightFC "7,8" is what the stacker receives at 207 and 208.
            Db.Insert(new MESHelper.MachineInfoTwo { trayCode = "TP000D", oneTrayWeightFC = "7,8", oneTrayWeight1 = "9", jsonData = "[" + string.Join(",", Enumerable.Range(0, 20)) + "]", lotNo = "L1", materialCode = "M1" }, "MachineInfoTwo");
            Db.Insert(new ERPService.ERPItemTable { item_code = "M1", item_name = "N", item_uom = "kg" });
            Task("E", "打包下线", "XX1", "KB2");
            Db.Insert(new ProtocolAnalysis.ConnectingBits { Bit = "XX1", timeCuo = "12345" });
            // totalWeight 1200 reaches the barcode row as FQty 12.
            Db.Insert(new MESHelper.TimeCuoInfoCom { timeStamp = 12345, barcode = "BC-E", materialCode = "M1", batchNumber = "L1", measurementUnit = "kg", totalWeight = 1200, BusinessDate = "20261214", employeeId = "E1" }, "TimeCuoInfoCom");
            Task("F", "电梯取货", "DTW1", "KB2");
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "SF", wmsTaskNo = "WF", wmsSourceNo = "SWF" }, "ElevatorTask");
            // States run in this order, and the WMS reports follow it: A's 5 reaches only the AMS,
            // and V0 has no task.
            State(1, "A"); State(6, "D"); State(6, "E"); State(4, "B"); State(4, "C"); State(4, "C2"); State(5, "A"); State(2, "F"); State(2, "V0");
            Drain();

            Assert.Equal(new[] { "SA:1", "SD:6", "SE:6", "SB:4", "SC:4", "SC2:4", "SWF:2" }, WmsStates());
            Assert.Equal(new[] { "1", "5" }, AmsStatuses("A"));
            // F reports to the AMS under the elevator record's wmsTaskNo WF, and to the WMS under
            // its wmsSourceNo SWF.
            Assert.Equal(new[] { "2" }, AmsStatuses("WF"));
            Assert.Equal(new[] { "2" }, AmsStatuses("V0"));
            Assert.True(WorkFlowAction.ExistsTrackLogs("V0", 1, 2));
            // Each row shows vehicle 1 and the status text of its task's last state.
            foreach (var row in new[] { "A:1:开始卸货", "B:1:取货完成", "D:1:卸货完成", "F:1:完成" })
                Assert.Equal(row, Sql("select CN_S_TASK_NO || ':' || CN_N_AGV_NO || ':' || CN_S_STATUS from tn_am_task_mst where CN_S_TASK_NO = @p0", row.Substring(0, 1)));
            var agv = Db.FindAll<ApiHelper.AGV_STATE>("AGV_STATE").Single();
            // Vehicle 1 ends with F's 2: its task is done (channel 205 back to 0), still loaded.
            Assert.Equal(new[] { 0, 1 }, new[] { agv.agvState, agv.haveItem });
            // 1, 4464 and 0, 5 are 70000 and 5 as high and low words.
            Assert.Equal(new[] { 1, 4464, 0, 5, 0, 0, 1 }, Reg("32", 200, 7));
            Assert.Equal(new[] { 0, 1 }, Reg("31", 205, 2));
            // 4 包装取料: tray data to the re-weigh platform, 3 to the packing machine.
            Assert.Equal(TrayData, Reg("5", 210, 18));
            // 1, 4464 is 70000 as two words.
            Assert.Equal(new[] { 1, 4464 }, Reg("5", 204, 2));
            // The platform .5 gets 2 and the packing machine .2 gets 3 at writeAddr+1.
            Assert.Equal(new[] { 2, 3 }, new[] { Reg("5", 201)[0], Reg("2", 201)[0] });
            // 4 包装线补空: a tray is taken from the buffer point; taking the last, the WMS unbinds it.
            Assert.Equal(1, Db.FindAll<PLCControl.BZEmptyPoint>().Single(p => p.Bit == "KB2").Quantity);
            Assert.Single(Db.FindAll<PLCControl.BZEmptyPoint>());
            Assert.Equal("空", Plant.Peers.Wms.GetSlot("KB1").UseState);
            // 6 缓存架入叠托: weights and stacking data to the stacker.
            Assert.Equal(new[] { 7, 8, 1 }, Reg("8", 207, 3));
            Assert.Equal(new[] { 0x5450, 0x3030, 0x3044 }, Reg("8", 210, 3));
            Assert.Equal(2, Reg("8", 201)[0]);
            Assert.Empty(Db.FindAll<BsonDocument>("MachineInfoTwo"));
            // 6 打包下线: the barcode row, the MES record used up and the link cleared.
            Assert.Equal("12:CK004:G02000501:2026-12-14:E1", Sql("select FQty || ':' || FStockNumber || ':' || FDept || ':' || FBillDate || ':' || F_JY_CZZ from T_JY_BARCODESync where FBarCode = 'BC-E'"));
            Assert.Empty(Db.FindAll<BsonDocument>("TimeCuoInfoCom"));
            // The link row is kept, with its timeCuo emptied, rather than being deleted.
            Assert.Equal("", Db.FindOne<ProtocolAnalysis.ConnectingBits>(Query.EQ("Bit", "XX1"), "ConnectingBits").timeCuo);
            // 2 电梯取货: the elevator record is finished and the task deleted.
            Assert.Empty(Db.FindAll<BsonDocument>("ElevatorTask"));
            Assert.Null(Find("F"));
        }

        [Fact]
        public void DockingAtPackingMachinesReWeighPlatformsAndElevatorsGoesOnOnlyWhenTheControllerAnswers()
        {
            // Only DT1W has a dispatcher location (41), and T9's GoTo uses it.
            Locations("DT1W", 41);
            Task("T1", "3楼包装取料", "B1", "FC1", t => t.Ext2 = "100000");
            Db.Insert(Machine("TP00T1"));
            Task("T2", "3楼包装取料", "B2", "FC2");
            // T3's elevator record starts at floor 3 with no elevator chosen; T4 already holds DT1
            // through its Ext3.
            Task("T3", "电梯卸货", "KB1", "DTW1");
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "ST3", wmsTaskNo = "W3", startFloor = 3 }, "ElevatorTask");
            Task("T4", "电梯卸货", "KB2", "DTW1", t => t.Ext3 = "DT1");
            Task("T9", "电梯取货", "DTW1", "KB2");
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "ST9", wmsTaskNo = "W9", endBit02 = "DT1W", occupy = "DT1" }, "ElevatorTask");
            Task("T8", "电梯取货", "DTW1", "KB2");
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "ST8", wmsTaskNo = "W8", endBit02 = "DT3W", occupy = "DT3" }, "ElevatorTask");
            // 电梯取货 whose elevator point has no controller, and one whose elevator record is gone.
            Task("T7", "电梯取货", "DTW1", "KB2");
            // T7's point DT9W has no controller, and T6 has no elevator record; neither moves the
            // vehicle.
            Db.Insert(new ProcessHelper.ElevatorTask { taskNo = "ST7", wmsTaskNo = "W7", endBit02 = "DT9W", occupy = "DT9" }, "ElevatorTask");
            Task("T6", "电梯取货", "DTW1", "KB2");
            foreach (var no in new[] { "T1", "T2", "T8", "T9" })
                Plant.Peers.Agv.Add(no + "_1");
            // B1 and FC1 answer 2, B2 and FC2 stay 0; both elevators are ready but T4 holds elevator 1.
            Play("2", 101, 2); Play("5", 101, 2);
            Play("16", 100, 3); Play("17", 100, 3);
            Play("18", 100, 0, 0, 2, 0, 1);
            // T1 gets 1012, 1013, 1112, 1113 and 1213 in that order, T2 the same codes with its
            // controllers silent, and T0 has no task.
            State(1012, "T1"); State(1012, "T2"); State(1013, "T1"); State(1013, "T2"); State(1112, "T1");
            State(1113, "T1"); State(1112, "T2"); State(1213, "T1"); State(1113, "T2"); State(1312, "T3"); State(1312, "T9"); State(1312, "T8"); State(1312, "T7"); State(1312, "T6"); State(1012, "T0");
            Drain();

            // Three GoTo calls for T1, all with param 10 and values 1, 3 and 2, and none for T2;
            // T9 is sent to location 41.
            Assert.Equal(new[] { "T1_1,10,1", "T1_1,10,3", "T1_1,10,2", "T9_1,1,41" }, GoTo());
            Assert.True(WorkFlowAction.ExistsTrackLogs("T1", 10, 1012));
            Assert.False(WorkFlowAction.ExistsTrackLogs("T2", 10, 1012));
            // B1 ends with 1, 2 at writeAddr, while B2 and FC2 end with 1, 1.
            Assert.Equal(new[] { 1, 2 }, Reg("2", 200, 2));
            Assert.Equal(new[] { 1, 1 }, Reg("3", 200, 2));
            Assert.Equal(new[] { 1, 1 }, Reg("6", 200, 2));
            // 1113 sends the tray data to the re-weigh platform, 1213 queues its follow-up.
            Assert.Equal(TrayData, Reg("5", 210, 18));
            // FC2 gets no tray data.
            Assert.Equal(0, Reg("6", 210)[0]);
            // The one follow-up row is T1's, in the shape the reweigh listener 10009 reads.
            var follow = Db.FindAll<PLCControl.ActionControlModel>("ActionControlModel").Single();
            Assert.Equal(new object[] { "1", "127.0.0.5", "TP00T1", 502, "B1" }, new object[] { follow.actionNo, follow.ext1, follow.ext2, follow.ext3, follow.machince });
            // 1312 电梯卸货 takes the free elevator 2 and calls it; 电梯取货 enters at its paired point.
            Assert.Equal("DT3", Find("T3").Ext3);
            // The new elevator record is keyed by W3's wmsTaskNo + "_1".
            var lift = Db.FindOne<ProcessHelper.ElevatorTask>(Query.EQ("taskNo", "W3_1"), "ElevatorTask");
            Assert.Equal(new[] { "DT3", "DT3", "DT3W" }, new[] { lift.occupy, lift.endBit, lift.endBit02 });
            // Elevator 2 (.17) gets 4, 0, 1, 1 from writeAddr, and elevator 1 stays 0.
            Assert.Equal(new[] { 4, 0, 1, 1 }, Reg("17", 200, 4));
            Assert.Equal(new[] { 0, 0 }, Reg("16", 200, 2));
            // Both elevator points get 3 at writeAddr+1.
            Assert.Equal(new[] { 3, 3 }, new[] { Reg("18", 201)[0], Reg("19", 201)[0] });
            Assert.Equal("起点申请进入", (string)Plant.Peers.Ams.TrackLogs("T0").Single()["CN_S_TASK_STATUS"]);
        }

        [Fact]
        public void StackersAndDoorsAreWrittenAndTheVehicleGoesOnOnlyWhenTheControllerAnswers()
        {
            // HC3 and KB9 have locations 51 and 59, which K7's rerouted order uses.
            Locations("HC3", 51, "KB9", 59);
            Task("K1", "空托出库", "HC3", "KB2");
            Task("K5", "缓存架入叠托", "HC3", "HC1");
            Task("K6", "缓存架入叠托", "KB2", "HC1");
            Db.Insert(Tray("TP00K6"), "WMSInfo");
            Task("K7", "缓存架入叠托", "KB1", "HC3");
            Task("K8", "一号厂房叠盘下线", "DP3", "KB2");
            foreach (var no in new[] { "K6", "K7", "K8" })
                Plant.Peers.Agv.Add(no + "_1");
            // The WMS route answer KB9 becomes K7's new end point.
            Plant.Peers.Wms.Route("", "KB9");
            // Not ready: stacker HC1 answers 0,0, the stacker line 0, door 1 only half open.
            Play("20", 100, 1, 0);
            // First pass with nothing answered; K0 has no task, and its door states carry locks 1
            // and 9.
            State(8, "K1"); State(1313, "K6"); State(1024, "K8"); State(1023, "K0", "1"); State(1023, "K0", "9");
            Drain();

            Assert.Empty(GoTo());
            Assert.Empty(Plant.Peers.Agv.Traffic);
            // Requests still go out: 2 at HC1 and DP3, 1 at the door, 0 at HC3. WMSInfo is kept
            // for the second pass.
            Assert.Equal(new[] { 0, 2, 2, 1 }, new[] { Reg("9", 201)[0], Reg("8", 201)[0], Reg("15", 201)[0], Reg("20", 200)[0] });
            Assert.Single(Db.FindAll<BsonDocument>("WMSInfo"));

            // Now HC1, HC3 and DP3 answer 3 at readAddr+1, and the door answers 1 at 101.
            Play("8", 101, 3, 1); Play("9", 101, 3, 2); Play("15", 101, 3); Play("20", 101, 1);
            State(1313, "K6"); State(1313, "K7"); State(1024, "K8"); State(8, "K5"); State(1023, "K0", "1"); State(1025, "K0", "1");
            Drain();

            // K6 and K8 go on with param 10, while K7 first gets param 3 and then param 10.
            Assert.Equal(new[] { "K6_1,10,7", "K7_1,3,1", "K7_1,10,8", "K8_1,10,1" }, GoTo());
            Assert.Empty(Db.FindAll<BsonDocument>("WMSInfo"));
            // K7's order now carries HC3 and KB9 as locations 51,59, and the task itself runs from
            // HC3 to KB9.
            Assert.Equal("51,59", Plant.Peers.Agv.Get("K7_1").Params[1]);
            Assert.Equal(new[] { "HC3", "KB9" }, new[] { Find("K7").CN_S_START_BIT, Find("K7").CN_S_END_BIT });
            Assert.True(WorkFlowAction.ExistsTrackLogs("K8", 10, 1024));
            // The answered controllers move on: 4 at both stackers, 3 at DP3 and 2 at door 1.
            Assert.Equal(new[] { 4, 4, 3, 2 }, new[] { Reg("8", 201)[0], Reg("9", 201)[0], Reg("15", 201)[0], Reg("20", 200)[0] });
            // Only lock 1 reaches the dispatcher's traffic.
            Assert.Equal(new[] { "1" }, Plant.Peers.Agv.Traffic);
        }
    }
}
