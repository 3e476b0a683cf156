/*
 * Tests EnentListen.MonitorProcess for action codes 1000, 2000, 2001 and 1027. Results are read
 * back from MongoDB collections and from the records kept by Plant.Peers: AMS tasks, AGV charge
 * calls and Modbus registers. Each test first empties the collections it reads, then seeds rows
 * and runs one or more passes. The static ProcessHelper.battery and PLCControl.TenMin are set
 * directly to place each pass inside or outside its time window.
 */
using System;
using System.Linq;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.Model.AMS;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>Listeners 1000, 2000, 2001 and the AGV info block (issue 8).</summary>
    public class ElevatorBatteryTests
    {
        private static readonly MongoDBSingleton Mongo = MongoDBSingleton.Instance;

        public ElevatorBatteryTests()
        {
            Plant.Ready();
        }

        private static void Listen(int code)
        {
            // Builds an action row with only the code set, which is all the tests pass to
            // MonitorProcess.
            new EnentListen().MonitorProcess(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = code });
        }

        private static int[] Registers(string host, int addr, int count)
        {
            // Reads count consecutive registers at port 502, starting at addr.
            return Enumerable.Range(addr, count).Select(a => Plant.Peers.Modbus.Get(host, 502, a)).ToArray();
        }

        [Fact]
        public void ElevatorQueueSendsOneUnloadPerPassOnceTheElevatorIsFree()
        {
            Mongo.RemoveAll<ProcessHelper.ElevatorTask>("ElevatorTask");
            Mongo.RemoveAll<TN_I_TASK_MST>("TN_I_TASK_MST");
            Mongo.RemoveAll<WorkFlowAction.TaskTrackLog>(null);
            Mongo.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "EQ-U0", CN_S_BUSS_TYPE = "电梯卸货" }, "TN_I_TASK_MST");
            Mongo.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "EQ-M1", CN_S_BUSS_TYPE = "满托转运" }, "TN_I_TASK_MST");
            Mongo.Insert(new ProcessHelper.ElevatorTask { taskNo = "EQ-M1", wmsTaskNo = "EQ-M1", startBit = "S31", sendFlag = 0, timeStramp = "71" }, "ElevatorTask");
            Func<int> added = () => Plant.Peers.Received("/ams/HHAms/AddTask").Count;
            // AddTask calls made before this test are counted, so the assertions only look at
            // calls made by these passes.
            int before = added();

            Listen(1000);
            // While the unloading task EQ-U0 has no track log, the pass sends nothing.
            Assert.Equal(before, added());

            WorkFlowAction.TrackLog("EQ-U0", 1, 6, "", "", "", "", 0, 0, 0);
            Listen(1000);
            // The sent task number gets the suffix "_1". The full-pallet transfer goes to DTW2,
            // and batchNo carries the row's timeStramp "71".
            var full = Plant.Peers.Ams.Task("EQ-M1_1");
            Assert.Equal(new[] { "S31", "DTW2", "电梯卸货", "71" }, new[] { (string)full["locationFrom"], (string)full["locationTo"], (string)full["businessType"], (string)full["batchNo"] });
            var row = Mongo.FindAll<ProcessHelper.ElevatorTask>("ElevatorTask").Single();
            // The queue row is marked sent and its taskNo is rewritten to the number sent.
            Assert.Equal(1, row.sendFlag);
            Assert.Equal("EQ-M1_1", row.taskNo);

            // EQ-E2 has no TN_I_TASK_MST row, and the test expects it to go to DTW1.
            Mongo.Insert(new ProcessHelper.ElevatorTask { taskNo = "EQ-E2", wmsTaskNo = "EQ-E2", startBit = "S32", sendFlag = 0 }, "ElevatorTask");
            Listen(1000);
            Assert.Equal("DTW1", (string)Plant.Peers.Ams.Task("EQ-E2_1")["locationTo"]);
            Listen(1000);
            // The last pass sends nothing more: two AddTask calls in all, one per pass that found
            // a free elevator.
            Assert.Equal(before + 2, added());
        }

        [Fact]
        public void ChargingSendsTheWeakestVehicleOncePerWindowAndClearsAfterIt()
        {
            Mongo.RemoveAll<ProcessHelper.MarginAGV>("MarginAGV");
            Mongo.RemoveAll<HangChaAGV>("HangChaAGV");
            Mongo.Insert(new HangChaAGV { agvNo = "1", agvBattery = "40" }, "HangChaAGV");
            Mongo.Insert(new HangChaAGV { agvNo = "2", agvBattery = "25" }, "HangChaAGV");
            int before = Plant.Peers.Agv.Charges.Count;
            // BatteryTime is read once into ProcessHelper.battery: five minutes ago is inside the window.
            var now = DateTime.Now;
            // Sets the window start five minutes back. Within five minutes after midnight it uses
            // midnight instead: at 00:03, now minus five minutes gives 23:58, which as a time of
            // day lies after now.
            ProcessHelper.battery = (now.TimeOfDay.TotalMinutes < 5 ? now.Date : now.AddMinutes(-5)).ToString("HH:mm:ss");

            Listen(2000);
            Listen(2000);
            // Two passes in one window give one charge call, for vehicle 2, whose battery of 25 is
            // below vehicle 1's 40.
            Assert.Equal(new[] { "2,True,False" }, Plant.Peers.Agv.Charges.Skip(before));
            var margin = Mongo.FindAll<ProcessHelper.MarginAGV>("MarginAGV").Single();
            // The MarginAGV row records vehicle 2 in group 1 and stays there while the window is
            // open.
            Assert.Equal(new[] { 2, 1 }, new[] { margin.agvNo, margin.marginGroup });

            // A start 30 minutes ahead puts now outside the window. The pass then deletes the
            // MarginAGV row and sends no further charge.
            ProcessHelper.battery = now.AddMinutes(30).ToString("HH:mm:ss");
            Listen(2000);
            Assert.Empty(Mongo.FindAll<ProcessHelper.MarginAGV>("MarginAGV"));
            Assert.Equal(before + 1, Plant.Peers.Agv.Charges.Count);
        }

        [Fact]
        public void BatteriesGoToThePackingLineEveryTenMinutes()
        {
            Mongo.RemoveAll<HangChaAGV>("HangChaAGV");
            Mongo.Insert(new HangChaAGV { agvNo = "1", agvBattery = "81" }, "HangChaAGV");
            Mongo.Insert(new HangChaAGV { agvNo = "3", agvBattery = "63" }, "HangChaAGV");
            Plant.Peers.Modbus.Set("127.0.0.10", 502, 205, 9, 9, 9, 9, 9);
            // With TenMin at MinValue the test expects no write, so the preset 9s stay.
            PLCControl.TenMin = DateTime.MinValue;

            Listen(2001);
            Assert.Equal(new[] { 9, 9, 9, 9, 9 }, Registers("127.0.0.10", 205, 5));

            PLCControl.TenMin = DateTime.Now.AddMinutes(-10);
            Listen(2001);
            // With TenMin ten minutes back, vehicle n's battery goes to register 204 + n, so
            // vehicles 1 and 3 land at 205 and 207. The registers of vehicles not in the
            // collection are set to 0.
            Assert.Equal(new[] { 81, 0, 63, 0, 0 }, Registers("127.0.0.10", 205, 5));
        }

        [Fact]
        public void VehicleStatesGoToTheirWorkshopControllerSevenRegistersEach()
        {
            Mongo.RemoveAll<ApiHelper.AGV_STATE>("AGV_STATE");
            Mongo.RemoveAll<EnentListen.Mongo_AGV_TASK_STATE>(null);
            Mongo.RemoveAll<TN_I_TASK_MST>("TN_I_TASK_MST");
            Mongo.Insert(new ApiHelper.AGV_STATE { forkliftNo = "6", xPos = "70000", yPos = "5", Degree = "90", haveItem = 1 }, "AGV_STATE");
            Mongo.Insert(new ApiHelper.AGV_STATE { forkliftNo = "8", xPos = "1", yPos = "2" }, "AGV_STATE");
            Mongo.Insert(new ApiHelper.AGV_STATE { forkliftNo = "2", xPos = "3", yPos = "65540", Degree = "180" }, "AGV_STATE");
            foreach (var agv in new[] { "8", "2" })
            {
                Mongo.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "AI-" + agv, CN_S_BUSS_TYPE = "测试" }, "TN_I_TASK_MST");
                Mongo.Insert(new EnentListen.Mongo_AGV_TASK_STATE { TaskNo = "AI-" + agv, State = 1, ForkliftNo = agv });
            }
            Plant.Peers.Modbus.Set("127.0.0.33", 502, 200, new int[35]);
            Plant.Peers.Modbus.Set("127.0.0.32", 502, 200, new int[35]);

            Listen(1027);
            // Blocks of seven registers: x high word, x low, y high, y low, degree, a state value,
            // haveItem. Vehicle 6's x of 70000 is 1 × 65536 + 4464, giving 1, 4464. Vehicle 6 has
            // no task-state row and shows 0. Vehicle 8 is in the third block with its state 1 and
            // haveItem 0. The middle block stays zero.
            Assert.Equal(new[] { 1, 4464, 0, 5, 90, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 2, 0, 1, 0 }, Registers("127.0.0.33", 200, 21));
            // Vehicle 2 goes to the other controller: its y of 65540 splits into 1 and 4, and the
            // block starts at 207.
            Assert.Equal(new[] { 0, 3, 1, 4, 180, 1, 0 }, Registers("127.0.0.32", 207, 7));
        }
    }
}
