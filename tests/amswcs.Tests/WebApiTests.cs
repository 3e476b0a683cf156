/*
 * Drives the WCS Web API end to end. Each test clears or seeds MongoDB collections, posts JSON to
 * an action under /api/WCS/ on the loopback port, and then checks three things: the reply, the
 * stored documents, and the requests or state that Plant.Peers keeps for AMS, WMS and Modbus. Post
 * retries until the listener answers, so tests do not depend on startup timing. All tests share
 * one database and one static HttpClient. Each test therefore clears the collections it checks
 * with Single or Empty before posting.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>The Web API on port 8801 as ProtocolAnalysis hosts it, over HTTP.</summary>
    public class WebApiTests
    {
        /// <summary>
        /// Static because xUnit builds a new class instance for every test, and one client should
        /// serve them all.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Runs before every test, since xUnit constructs the class anew for each one.
        /// </summary>
        public WebApiTests()
        {
            Plant.Ready();
            new ProtocolAnalysis();
        }

        private static string Post(string action, object body)
        {
            var content = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            for (int i = 0; ; i++)
            {
                try
                {
                    // Result blocks, and a connection failure surfaces as an AggregateException,
                    // which is caught below. A failed Assert throws an xUnit exception instead,
                    // which is not caught and ends the test at once.
                    var reply = client.PostAsync("http://127.0.0.1:8801/api/WCS/" + action, new StringContent(content, Encoding.UTF8, "application/json")).Result;
                    Assert.True(reply.IsSuccessStatusCode, action + ": " + reply.StatusCode);
                    return reply.Content.ReadAsStringAsync().Result;
                }
                catch (AggregateException) when (i < 50)
                {
                    // Failed attempts with i from 0 to 49 are retried 200 ms apart, about ten
                    // seconds in all. When i reaches 50 the filter is false and that failure
                    // propagates.
                    Thread.Sleep(200);
                }
            }
        }

        private static JObject PostJ(string action, object body)
        {
            return JObject.Parse(Post(action, body));
        }

        /// <summary>
        /// Reads every document as raw BSON, so tests check field names exactly as stored.
        /// </summary>
        private static BsonDocument[] Docs(string collection)
        {
            return MongoDBSingleton.Instance.FindAll<BsonDocument>(collection).ToArray();
        }

        private static void Clear(params string[] collections)
        {
            foreach (var c in collections)
                MongoDBSingleton.Instance.RemoveAll<BsonDocument>(c);
        }

        /// <summary>
        /// Leaves exactly one record, placed at the bit PLCControl.GetSecondWeighBit returns, so
        /// later Single() calls find the record whose ng and secondNg the API changes.
        /// </summary>
        private static void SeedSecondWeighState()
        {
            Clear("SecondWeighState");
            MongoDBSingleton.Instance.Insert(new PLCControl.SecondWeighState { location = PLCControl.GetSecondWeighBit() });
        }

        [Fact]
        public void NgResultForPackingOnlyIsKeptByBzBit()
        {
            Clear("NgTaskModel");
            SeedSecondWeighState();
            // With fcBit 0 the record is matched by bzBit. The second report for bzBit 3 replaces
            // bzSetus 1 with 2 instead of adding a record, and ng stays 0.
            PostJ("NgTask", new { fcBit = 0, bzBit = 3, bzSetus = 1 });
            PostJ("NgTask", new { fcBit = 0, bzBit = 3, bzSetus = 2 });
            var stored = Docs("NgTaskModel").Single();
            Assert.Equal(3, stored["bzBit"].ToInt32());
            Assert.Equal(2, stored["bzSetus"].ToInt32());
            Assert.Equal(0, Docs("SecondWeighState").Single()["ng"].ToInt32());
        }

        [Fact]
        public void NgResultWithFcBitIsKeptByFcBitAndMarksTheSecondWeigh()
        {
            Clear("NgTaskModel");
            SeedSecondWeighState();
            // A non-zero fcBit makes fcBit the key. The later report with bzBit 5 overwrites the
            // same record, and ng follows fcSetus, 1 then 2.
            PostJ("NgTask", new { fcBit = 4, fcSetus = 1, bzBit = 3 });
            Assert.Equal(1, Docs("SecondWeighState").Single()["ng"].ToInt32());
            PostJ("NgTask", new { fcBit = 4, fcSetus = 2, bzBit = 5 });
            var stored = Docs("NgTaskModel").Single();
            Assert.Equal(5, stored["bzBit"].ToInt32());
            Assert.Equal(2, Docs("SecondWeighState").Single()["ng"].ToInt32());
        }

        [Fact]
        public void MesBatchIsAnsweredForAKnownMachineOnly()
        {
            Clear("MESReSult");
            MongoDBSingleton.Instance.Insert(new ApiHelper.MESReSult { machineNo = "M1", lotNo = "L7", bagNo = "B2", productType = "P", materialCode = "MC", overlappingLayers = "3" });
            var known = PostJ("MESTest", new { machineNo = "M1" });
            Assert.Equal("L7", (string)known["lotNo"]);
            Assert.Equal("3", (string)known["overlappingLayers"]);
            // An unknown machine gets an object whose properties are all null, and a record for it
            // is stored. The repeated request must not add a second M2 record, and the stored
            // order is M1 then M2.
            var unknown = PostJ("MESTest", new { machineNo = "M2" });
            Assert.True(unknown.Properties().All(p => p.Value.Type == JTokenType.Null));
            PostJ("MESTest", new { machineNo = "M2" });
            Assert.Equal(new[] { "M1", "M2" }, Docs("MESReSult").Select(d => d["machineNo"].AsString).ToArray());
        }

        [Fact]
        public void JsonIsStoredUnderItsOrderOnceAndReadBack()
        {
            Clear("JsonDataMod");
            // The first request for order 7 answers null. The second answers the string
            // "[0,1,...,15]" built below, and the collection still holds one record after both.
            Assert.Equal(JTokenType.Null, PostJ("Json", new { order = 7 })["jsonOne"].Type);
            var expected = "[" + string.Join(",", Enumerable.Range(0, 16)) + "]";
            Assert.Equal(expected, (string)PostJ("Json", new { order = 7 })["jsonOne"]);
            var stored = Docs("JsonDataMod").Single();
            Assert.Equal(7, stored["order"].ToInt32());
            Assert.Equal(expected, stored["jsonOne"].AsString);
        }

        [Fact]
        public void SecondWeighResultSetsSecondNgOneOnlyForOk()
        {
            Clear("secondResult");
            SeedSecondWeighState();
            var bit = PLCControl.GetSecondWeighBit();
            // Status "OK" sets secondNg to 1. Lowercase "ok" still succeeds but gives 2, so the
            // match is case-sensitive. Only one secondResult record remains, holding the latest
            // Status.
            Assert.True((bool)PostJ("SecondResult", new { Bit = bit, Status = "OK" })["success"]);
            Assert.Equal(1, Docs("SecondWeighState").Single()["secondNg"].ToInt32());
            Assert.True((bool)PostJ("SecondResult", new { Bit = bit, Status = "ok" })["success"]);
            Assert.Equal(2, Docs("SecondWeighState").Single()["secondNg"].ToInt32());
            Assert.Equal("ok", Docs("secondResult").Single()["Status"].AsString);
        }

        [Fact]
        public void SendTaskCreatesTheAmsTaskOfItsType()
        {
            // Indexed by type - 1 for task types 1 to 3.
            var labels = new[] { "空托出库", "成品出库", "空托线边" };
            for (int type = 1; type <= 3; type++)
            {
                Plant.Peers.Ams.Reset();
                Assert.True((bool)PostJ("SendTask", new { startBit = "S" + type, endBit = "E" + type, taskType = type })["success"]);
                // The AddTask body is a JSON array holding one task. Its taskNo looks up the task
                // the AMS peer now holds.
                var sent = JArray.Parse(Plant.Peers.Received("/ams/HHAms/AddTask").Last().Body).Single();
                Assert.Equal(labels[type - 1], (string)sent["businessType"]);
                var task = Plant.Peers.Ams.Task((string)sent["taskNo"]);
                Assert.Equal("S" + type, (string)task["locationFrom"]);
                Assert.Equal("E" + type, (string)task["locationTo"]);
            }
        }

        [Fact]
        public void SendTaskOfAnotherTypeFailsAndSendsNothing()
        {
            // Counts earlier AddTask calls because the recorder is shared with other tests. Type 9
            // is outside 1 to 3, so success is false and the count does not change.
            int before = Plant.Peers.Received("/ams/HHAms/AddTask").Count;
            Assert.False((bool)PostJ("SendTask", new { startBit = "S", endBit = "E", taskType = 9 })["success"]);
            Assert.Equal(before, Plant.Peers.Received("/ams/HHAms/AddTask").Count);
        }

        [Fact]
        public void EmptyShelfReportedMoreThanTenTimesIsUnboundAtTheWmsAndForgottenOnSuccess()
        {
            Clear("CameraTable");
            // An empty report (state 0) creates a CameraTable record with time 1 and fails.
            // Reports 2 to 10 fail as well and leave the WMS slot as SetSlot put it.
            Assert.False((bool)PostJ("CameraInfo", new { site = "CAM1", state = 0 })["success"]);
            Assert.Equal(1, Docs("CameraTable").Single()["time"].ToInt32());
            Plant.Peers.Wms.SetSlot("K1", "CAM1", "满", 1);
            for (int i = 2; i <= 10; i++)
                Assert.False((bool)PostJ("CameraInfo", new { site = "CAM1", state = 0 })["success"]);
            Assert.Equal("满", Plant.Peers.Wms.GetSlot("CAM1").UseState);
            // The eleventh report passes the limit. CAM1 is unbound through UnbindLocation, the
            // slot's UseState changes, success is true and the camera record is deleted.
            Assert.True((bool)PostJ("CameraInfo", new { site = "CAM1", state = 0 })["success"]);
            Assert.Equal("CAM1", Plant.Peers.Received("/wms/UnbindLocation").Last().Query["locationCode"]);
            Assert.Equal("空", Plant.Peers.Wms.GetSlot("CAM1").UseState);
            Assert.Empty(Docs("CameraTable"));
        }

        [Fact]
        public void AgvStatusIsStoredAndWrittenToTheWorkshopOnlyWhenItMoves()
        {
            Clear("AGV_STATE");
            // Reads holding registers 207 to 211. Unset fills them with -1 so a later read shows
            // whether a post wrote anything.
            Func<int[]> registers = () => Enumerable.Range(207, 5).Select(a => Plant.Peers.Modbus.Get("127.0.0.32", 502, a)).ToArray();
            Action unset = () => Plant.Peers.Modbus.Set("127.0.0.32", 502, 207, -1, -1, -1, -1, -1);
            unset();
            Post("AGVDeviceReceiveSet", new { forkliftNo = "2", xPos = "70000", yPos = "5", Degree = "90", battery = "80" });
            // xPos 70000 is split into high word 1 and low word 4464 (65536 + 4464), and yPos 5
            // into 0 and 5, followed by Degree 90.
            Assert.Equal(new[] { 1, 4464, 0, 5, 90 }, registers());
            unset();
            // Position and heading match the stored record. Detail is stored as an empty string
            // rather than "d", and the registers stay at -1.
            Post("AGVDeviceReceiveSet", new { forkliftNo = "2", xPos = "70000", yPos = "5", Degree = "90", battery = "80", detail = "d" });
            Assert.Equal("", Docs("AGV_STATE").Single()["detail"].AsString);
            Assert.Equal(new[] { -1, -1, -1, -1, -1 }, registers());
            // Only Degree differs from the stored record, and that alone triggers the write.
            // Battery 50 replaces 80.
            Post("AGVDeviceReceiveSet", new { forkliftNo = "2", xPos = "70000", yPos = "5", Degree = "180", battery = "50" });
            Assert.Equal("50", Docs("AGV_STATE").Single()["battery"].AsString);
            Assert.Equal(new[] { 1, 4464, 0, 5, 180 }, registers());
            // An empty forkliftNo keeps the stored forkliftNo "2". Here Post checks only for a
            // success status.
            Post("AGVDeviceReceiveSet", new { forkliftNo = "", xPos = "1" });
            Assert.Equal("2", Docs("AGV_STATE").Single()["forkliftNo"].AsString);
        }
    }
}
