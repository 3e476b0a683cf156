/*
 * Tests the helpers that call outside systems: AMSHelper.CreateTask, ProcessHelper.SendTask, the
 * OITcpHelper register calls, WMSHelper.WMSEmptyUnbind, MESHelper.GetPackingMachineInfo and
 * ERPService.ERPApiFuncTwo. Each call's effect is checked on the matching object in Plant.Peers,
 * through its recorded requests, tasks, orders, slots or saved forms, and on the MongoDB rows the
 * helper keeps.
 */
using System.Linq;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using Newtonsoft.Json.Linq;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>
    /// The calls to the outside systems (issue 4), each answered by its stand-in in Plant.Peers.
    /// </summary>
    public class OutboundCallTests
    {
        public OutboundCallTests()
        {
            Plant.Ready();
        }

        [Fact]
        public void CreateTaskReachesTheAmsAndReturnsItsAnswer()
        {
            var first = AMSHelper.CreateTask("OUT-AMS-1", "B1", "HC1", "1", 2, "batch", "77");
            var task = Plant.Peers.Ams.Task("OUT-AMS-1");
            Assert.True(first.success);
            Assert.Equal("HC1", (string)task["locationTo"]);
            // The last argument "77" arrives in ext2.
            Assert.Equal("77", (string)task["ext2"]);

            var again = AMSHelper.CreateTask("OUT-AMS-1", "B1", "HC1", "1", 2);
            // A second task with the same number is refused, and failList names it.
            Assert.False(again.success);
            Assert.Equal("OUT-AMS-1", again.failList.Single().taskNo);

            int calls = Plant.Peers.Received("/ams/HHAms/AddTask").Count;
            // After Initialize the test expects CreateTask to fail without sending any request.
            // ProgramDataInit and then ArchivesInit run in finally, so the helper is set up again
            // for later tests even if an assertion fails.
            HardwareAccessHelper.Instance.Initialize();
            try
            {
                Assert.False(AMSHelper.CreateTask("OUT-AMS-2", "B1", "HC1", "1", 2).success);
                Assert.Equal(calls, Plant.Peers.Received("/ams/HHAms/AddTask").Count);
            }
            finally
            {
                HardwareAccessHelper.Instance.ProgramDataInit();
                HardwareAccessHelper.Instance.ArchivesInit();
            }
        }

        [Fact]
        public void SendTaskPushesTheOrderAndTakesItBackWhenRefused()
        {
            MongoDBSingleton.Instance.RemoveAll<MongoTN_AB_STOCK_LOCATION>("MongoTN_AB_STOCK_LOCATION");
            MongoDBSingleton.Instance.RemoveAll<TN_I_TASK_MST>("TN_I_TASK_MST");
            MongoDBSingleton.Instance.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = "OUT-S", CN_N_AGV_LOCATION = 101 });
            MongoDBSingleton.Instance.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = "OUT-E", CN_N_AGV_LOCATION = 102 });
            // Runs after both locations are inserted, so the codes OUT-S and OUT-E are known when
            // the task is sent.
            StockInstance.Instance.Initialize();
            var mst = new TN_I_TASK_MST { _id = ObjectId.GenerateNewId(), CN_S_TASK_NO = "OUT-AGV-1", CN_S_BUSS_TYPE = "搬运", CN_S_START_BIT = "OUT-S", CN_S_END_BIT = "OUT-E", CN_S_STATUS = "未执行", CN_N_PRIORITY = 3 };
            MongoDBSingleton.Instance.Insert(mst);
            string Status() => MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(Query.EQ("_id", mst._id), "TN_I_TASK_MST").CN_S_STATUS;

            ProcessHelper.SendTask(mst);
            var order = Plant.Peers.Agv.Get("OUT-AGV-1_1");
            // The order is numbered with the suffix "_1". From and To are the AGV location numbers
            // 101 and 102 of the start and end codes, and Pri is the task priority.
            Assert.Equal(new[] { "101", "102", "3" }, new[] { order.From, order.To, order.Pri });
            Assert.Equal("已推送", Status());

            ProcessHelper.SendTask(mst);
            // A second send of the same order is refused: the status goes back to 未执行 and the
            // refusal is logged at the AMS.
            Assert.Equal("未执行", Status());
            Assert.Equal("AGV任务拦截推送失败", (string)Plant.Peers.Ams.TrackLogs("OUT-AGV-1").Last()["CN_S_TASK_STATUS"]);
        }

        [Fact]
        public void ControllerRegistersReadBackWhatWasWrittenPerHostAndPort()
        {
            var write = OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel { host = "127.0.0.40", port = 502, addr = 10, data = 5 });
            var read = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel { host = "127.0.0.40", port = 502, addr = 9, dataNum = 2 });
            var other = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel { host = "127.0.0.40", port = 503, addr = 10, dataNum = 1 });
            Assert.Equal(0, write.errCode);
            // Writes are kept per host and port. Reading two registers from address 9 gives 0 and
            // then the 5 written at 10, while port 503 on the same host still reads 0.
            Assert.Equal(new[] { 0, 5 }, read.result);
            Assert.Equal(new[] { 0 }, other.result);

            // A controller that does not answer: each write is tried three more times, then its error is returned.
            Plant.Peers.Modbus.Offline("127.0.0.42");
            // Runs on a separate task with a 30-second wait, so a hang fails the test instead of
            // blocking it. The controller is switched back online before any result is checked.
            var offline = System.Threading.Tasks.Task.Run(() => new[]
            {
                OITcpHelper.RegisterWriteOutPut(new OITcpHelper.RegisterWriteOutPutModel { host = "127.0.0.42", port = 502, addr = 10, data = 5 }),
                OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti { host = "127.0.0.42", port = 502, addr = 10, data = new[] { 5 } })
            });
            Assert.True(offline.Wait(30000));
            Plant.Peers.Modbus.Offline("127.0.0.42", false);
            Assert.Equal(new[] { 1125, 1125 }, offline.Result.Select(r => r.errCode));
            foreach (var path in new[] { "/api/modbus/register/writeoutput", "/api/modbus/register/writeoutputmulti" })
                Assert.Equal(4, Plant.Peers.Received(path).Count(r => r.Body.Contains("127.0.0.42")));
        }

        [Fact]
        public void WmsUnbindFreesAKnownSlotOnly()
        {
            Plant.Peers.Wms.SetSlot("CK001", "OUT-HC-1", "满", 1);
            Assert.True(WMSHelper.WMSEmptyUnbind("OUT-HC-1"));
            Assert.Equal("空", Plant.Peers.Wms.GetSlot("OUT-HC-1").UseState);
            // An unknown slot gives false.
            Assert.False(WMSHelper.WMSEmptyUnbind("OUT-HC-9"));
        }

        [Fact]
        public void MesMachineInfoIsKeptOnlyForTheAskedMachine()
        {
            MongoDBSingleton.Instance.RemoveAll<MESHelper.MachineInfo>("MachineInfo");
            Plant.Peers.Mes.AddMachine(new { machineNo = "OUT-B1", lotNo = "L7", bagNo = "G1", materialCode = "M1" });

            Assert.Equal("L7", MESHelper.GetPackingMachineInfo("OUT-B1").lotNo);
            // An unknown machine gives an object whose machineNo is null, not a null result.
            Assert.Null(MESHelper.GetPackingMachineInfo("OUT-B2").machineNo);
            // Only the asked machine's row is saved.
            Assert.Equal("M1", MongoDBSingleton.Instance.FindAll<MESHelper.MachineInfo>("MachineInfo").Single().materialCode);
        }

        [Fact]
        public void ErpLoginThenBarcodeUploadIsSaved()
        {
            MongoDBSingleton.Instance.RemoveAll<MESHelper.TimeCuoInfoCom>("TimeCuoInfoCom");
            MongoDBSingleton.Instance.Insert(new MESHelper.TimeCuoInfoCom { _id = ObjectId.GenerateNewId(), timeStamp = 4711, barcode = "OUT-BC", batchNumber = "LOT1", count = 2 }, "TimeCuoInfoCom");

            // The string "4711" is matched against the numeric timeStamp of the seeded row, whose
            // barcode is saved in the BD_BarCodeMainFile form. "4712" matches no row and gives
            // false.
            Assert.True(ERPService.ERPApiFuncTwo("4711"));
            var saved = Plant.Peers.Erp.Saved.Last();
            Assert.Equal("BD_BarCodeMainFile", saved.Key);
            Assert.Equal("OUT-BC", (string)saved.Value["Model"]["FBarCode"]);
            Assert.False(ERPService.ERPApiFuncTwo("4712"));
        }
    }
}
