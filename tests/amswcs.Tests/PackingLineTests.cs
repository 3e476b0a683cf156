/*
 * Exercises the packing-line listener codes end to end. Each test seeds the Mongo collections, the
 * peers' Modbus registers and the MES records, then runs one or two passes of
 * EnentListen.MonitorProcess. It then checks what reached the AMS, WMS and MES endpoints, what was
 * stored, and which register writes went out. The constructor gives every test empty collections
 * and reset peers. Passes with the MES in use run in a second application domain built by
 * RunWithMes, which shares the peers and the data folder with this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>
    /// The packing-line listeners 10001-10009, one pass each through MonitorProcess; the
    /// controllers (Settings.xml plcInfo, port 502, readAddr 100, writeAddr 200) are played by
    /// setting their registers at the Modbus stand-in.
    /// </summary>
    public class PackingLineTests
    {
        private const int Port = 502;

        /// <summary>
        /// Plant.Ready does its setup once per process. The Reset and RemoveAll calls run for every
        /// test, so rows and requests left by an earlier test cannot satisfy or break a later
        /// test's Single and Empty checks.
        /// </summary>
        public PackingLineTests()
        {
            Plant.Ready();
            Plant.Peers.Reset();
            MongoDBSingleton.Instance.RemoveAll<TN_I_TASK_MST>(null);
            MongoDBSingleton.Instance.RemoveAll<MESHelper.MachineInfo>(null);
            MongoDBSingleton.Instance.RemoveAll<MESHelper.MachineInfoTwo>(null);
            MongoDBSingleton.Instance.RemoveAll<MESHelper.TimeCuoInfoCom>(null);
            MongoDBSingleton.Instance.RemoveAll<PLCControl.SecondWeighState>(null);
            MongoDBSingleton.Instance.RemoveAll<PLCControl.BZEmptyPoint>(null);
            MongoDBSingleton.Instance.RemoveAll<PLCControl.ActionControlModel>(null);
            MongoDBSingleton.Instance.RemoveAll<ProtocolAnalysis.ConnectingBits>(null);
            MongoDBSingleton.Instance.RemoveAll<ERPService.packageInfoModel>(null);
        }

        /// <summary>
        /// One listener pass for the given action code; every test drives the listeners only
        /// through this call, so it controls exactly how many passes run.
        /// </summary>
        private static void Run(int code)
        {
            new EnentListen().MonitorProcess(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = code });
        }

        /// <summary>
        /// Settings keeps the mesOpen it first reads for the life of the application domain, so a
        /// pass with the MES in use ("0") runs in a second domain whose Settings.xml says so and
        /// points at this domain's data folder (and, when amsDown, at an AMS that is not there).
        /// </summary>
        private static void RunWithMes(int code, bool amsDown = false)
        {
            // The second domain's base folder is mesOpen0 under this one; it is reused, and its
            // files are overwritten on each call.
            string home = AppDomain.CurrentDomain.BaseDirectory, dir = Path.Combine(home, "mesOpen0");
            Directory.CreateDirectory(dir);
            // Only .dll and .exe files are copied, so the Settings.xml the second domain reads is
            // the rewritten one saved below.
            foreach (var file in Directory.GetFiles(home).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            var settings = XDocument.Load(Path.Combine(home, "Settings.xml"));
            settings.Root.Element("mesOpen").Value = "0";
            // Path.Combine leaves an absolute folder unchanged and anchors a relative one at this
            // domain's base. Both domains therefore use the same Mongo data, and the assertions
            // here see the rows the second domain writes.
            settings.Root.Element("MongoDBFolder").Value = Path.Combine(home, settings.Root.Element("MongoDBFolder").Value);
            // With amsDown the HardwareAccess address has /ams/ replaced by /ams-down/, so the
            // AddTask calls are recorded under that path, where the test counts them.
            if (amsDown)
                settings.Root.Element("HardwareAccess").Value = settings.Root.Element("HardwareAccess").Value.Replace("/ams/", "/ams-down/");
            settings.Save(Path.Combine(dir, "Settings.xml"));
            // A new domain loads its own Settings and every other static afresh, so mesOpen is
            // read again from the rewritten file.
            var domain = AppDomain.CreateDomain("mesOpen0", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // DoCallBack is given a static method with no captured state, so the action code
                // travels through the domain's data slot and PassInDomain reads it back.
                domain.SetData("code", code);
                domain.DoCallBack(PassInDomain);
            }
            finally
            {
                // Unloading in finally drops the domain even when the pass throws, so each call
                // starts with a new domain and a new reading of the settings.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Repeats the hardware-access setup that Plant.Ready does, because those objects are
        /// per-domain statics; no peer servers start here, and the first domain's servers answer
        /// both domains.
        /// </summary>
        private static void PassInDomain()
        {
            HardwareAccessHelper.Instance.Initialize();
            HardwareAccessHelper.Instance.ProgramDataInit();
            HardwareAccessHelper.Instance.ArchivesInit();
            Run((int)AppDomain.CurrentDomain.GetData("code"));
        }

        /// <summary>Two ASCII characters per register, high byte first.</summary>
        private static int[] Ascii(string text)
        {
            // The register count rounds up. "B1" gives one word, 0x4231 ('B' 0x42 high, '1' 0x31
            // low), and "TR0001" gives three; an odd-length text leaves the last low byte 0.
            var words = new int[(text.Length + 1) / 2];
            for (int i = 0; i < text.Length; i++)
                words[i / 2] |= text[i] << (i % 2 == 0 ? 8 : 0);
            return words;
        }

        private static List<JObject> AmsTasks()
        {
            // Each AddTask body is a JSON array of tasks, so the tasks of all calls are flattened
            // into one list.
            return Plant.Peers.Received("/ams/HHAms/AddTask").SelectMany(r => JArray.Parse(r.Body)).Cast<JObject>().ToList();
        }

        private static List<JObject> Wms(string name)
        {
            // Each WMS call body is a single JSON object.
            return Plant.Peers.Received("/wms/" + name).Select(r => JObject.Parse(r.Body)).ToList();
        }

        /// <summary>The register writes the gateway received, as "host:addr=value,…".</summary>
        private static List<string> Writes()
        {
            // Single-register and multi-register writes are merged, single ones first. Data is
            // either one number or an array, and both come out as "host:addr=v1,v2"; tests that
            // compare several writes sort them.
            return Plant.Peers.Received("/api/modbus/register/writeoutput").Concat(Plant.Peers.Received("/api/modbus/register/writeoutputmulti"))
                .Select(r => JObject.Parse(r.Body)).Select(w => w["host"] + ":" + w["addr"] + "=" + string.Join(",", w["data"].Type == JTokenType.Array ? w["data"].Values<int>() : new[] { (int)w["data"] })).ToList();
        }

        private static List<T> All<T>()
        {
            return MongoDBSingleton.Instance.FindAll<T>();
        }

        /// <summary>
        /// Each of the three packing machines runs once with the shipped mesOpen "1" in this domain
        /// and once with "0" in a second domain.
        /// </summary>
        [Theory]
        [InlineData(10001, "127.0.0.2", "B1", "FC1", "3楼包装取料", "1", true)]
        [InlineData(10002, "127.0.0.3", "B2", "FC2", "3楼包装取料", "1", true)]
        [InlineData(10003, "127.0.0.4", "C1", "FC3", "一号厂房包装取料", "2", true)]
        [InlineData(10001, "127.0.0.2", "B1", "FC1", "3楼包装取料", "1", false)]
        [InlineData(10002, "127.0.0.3", "B2", "FC2", "3楼包装取料", "1", false)]
        [InlineData(10003, "127.0.0.4", "C1", "FC3", "一号厂房包装取料", "2", false)]
        public void FullPackingMachineSendsItsTrayToTheReweighPlatform(int code, string ip, string machine, string platform, string type, string ware, bool shippedMesOpen)
        {
            // The reweigh platform starts neither full nor NG.
            MongoDBSingleton.Instance.Insert(new PLCControl.SecondWeighState { location = platform, full = 0, ng = 0 });
            // With the MES in use, the stored lot comes from this record (MESLOT) and the package
            // row's batch stays empty; with mesOpen "1", the lot is read from the registers
            // instead.
            Plant.Peers.Mes.AddMachine(new { machineNo = machine, lotNo = "MESLOT", bagNo = "9", productType = "P", palletLayers = "4", materialCode = "M1", overlappingLayers = "2" });
            // Registers from readAddr+10 (110): [0..2] hold the tray code, [3] the machine name,
            // [7] and [9] hold 12345, and [20..21] the lot "L001". The 12345 reads back as the
            // weight 123.45.
            var block = new int[90];
            Ascii("TR0001").CopyTo(block, 0);
            block[3] = Ascii(machine)[0];
            block[5] = 50000;
            block[7] = block[9] = 12345;
            block[11] = 2;
            block[12] = 7;
            Ascii("L001").CopyTo(block, 20);
            Plant.Peers.Modbus.Set(ip, Port, 110, block);
            if (shippedMesOpen)
            {
                Assert.Equal("1", Settings.mesOpen);
                // 3 at readAddr is not a request: it yields no task and no machine record.
                Plant.Peers.Modbus.Set(ip, Port, 100, 3);
                Run(code);
                Assert.Empty(AmsTasks());
                Assert.Empty(All<MESHelper.MachineInfo>());
            }
            else
            {
                // No answer from the AMS: one attempt in this pass, the next pass tries again.
                Plant.Peers.Modbus.Set(ip, Port, 100, 1);
                // Task.Run with a 60-second Wait bounds the pass while the AMS call goes
                // unanswered; on timeout Wait returns false and the test fails instead of hanging.
                Assert.True(System.Threading.Tasks.Task.Run(() => RunWithMes(code, true)).Wait(60000));
                Assert.Single(Plant.Peers.Received("/ams-down/HHAms/AddTask"));
                // Nothing is stored when the AMS call fails.
                Assert.Empty(All<ERPService.packageInfoModel>());
            }

            // 1 at readAddr is the request; in both modes this pass has the AMS answering.
            Plant.Peers.Modbus.Set(ip, Port, 100, 1);
            if (shippedMesOpen)
                Run(code);
            else
                RunWithMes(code);

            // The business type follows the machine (3楼包装取料 for B1 and B2, 一号厂房包装取料 for C1), and
            // the task runs from the machine to its reweigh platform.
            var task = Assert.Single(AmsTasks());
            Assert.Equal(new[] { type, machine, platform, "TR0001" }, new[] { (string)task["businessType"], (string)task["locationFrom"], (string)task["locationTo"], (string)task["batchNo"] });
            var row = Assert.Single(All<ERPService.packageInfoModel>());
            // wareCode is "1" for the B machines and "2" for C1; batchNo keeps the register lot
            // only with mesOpen "1".
            Assert.Equal(new[] { machine, "TR0001", ware, "123.45", shippedMesOpen ? "L001" : "" },
                new[] { row.machineNo, row.trayCode, row.wareCode, row.weight, row.batchNo });
            Assert.Equal(shippedMesOpen ? "L001" : "MESLOT", Assert.Single(All<MESHelper.MachineInfo>()).lotNo);
            // With the MES in use, machineinfo is called once per pass, which is two calls here.
            Assert.Equal(shippedMesOpen ? 0 : 2, Plant.Peers.Received("/mes/machineinfo").Count);
            // The listener only reads these controllers and writes none of their registers.
            Assert.Empty(Writes());
        }

        [Fact]
        public void CacheStackerAskingForATrayGetsAnOutboundTask()
        {
            // HC1 (.8) asks with 1 at readAddr+1; HC3 (.9) holds 2, which raises no request.
            Plant.Peers.Modbus.Set("127.0.0.8", Port, 101, 1);
            Plant.Peers.Modbus.Set("127.0.0.9", Port, 101, 2);
            Run(10004);
            var request = Assert.Single(Wms("GlmOutSendAmsTask"));
            Assert.Equal("HC1", (string)request["endBit"]);
            Assert.Empty(Writes());
        }

        [Fact]
        public void PackingMachineAskingForAnEmptyTrayGetsOneFromItsBufferPoint()
        {
            // Two buffer points with two trays each; only KB1 ends up as a source.
            MongoDBSingleton.Instance.Insert(new PLCControl.BZEmptyPoint { Bit = "KB1", Quantity = 2 });
            MongoDBSingleton.Instance.Insert(new PLCControl.BZEmptyPoint { Bit = "KBA1", Quantity = 2 });
            // B1 (.2) holds 3, B2 (.3) holds 1 and C1 (.4) holds 2; of these, only B1 gets a 包装线补空
            // task.
            Plant.Peers.Modbus.Set("127.0.0.2", Port, 100, 3);
            Plant.Peers.Modbus.Set("127.0.0.3", Port, 100, 1);
            Plant.Peers.Modbus.Set("127.0.0.4", Port, 100, 2);
            Run(10005);
            var task = Assert.Single(AmsTasks());
            Assert.Equal(new[] { "包装线补空", "KB1", "B1" }, new[] { (string)task["businessType"], (string)task["locationFrom"], (string)task["locationTo"] });
            Assert.Empty(Writes());
        }

        [Theory]
        [InlineData(10006, "127.0.0.12", "TrayOutCallTask", "endBit", "CP1")]
        [InlineData(10007, "127.0.0.14", "GlmInSendTask", "startBit", "DP1")]
        public void EmptyLineCallsTheWms(int code, string ip, string call, string bitName, string bit)
        {
            // 2 at readAddr+1 calls nothing; the same line holding 1 calls the WMS once, naming
            // its own point.
            Plant.Peers.Modbus.Set(ip, Port, 101, 2);
            Run(code);
            Assert.Empty(Wms(call));

            Plant.Peers.Modbus.Set(ip, Port, 101, 1);
            Run(code);
            var request = Assert.Single(Wms(call));
            Assert.Equal(bit, (string)request[bitName]);
            Assert.Empty(Writes());
        }

        [Fact]
        public void FullPackingLineSendsItsTimeStampedPalletIn()
        {
            // 1700000 = 25 * 65536 + 61600, high word first at readAddr+10.
            Plant.Peers.Mes.AddTimeStamp(new { timeStamp = 1700000, isFold = 2, packingMachineNumber_1 = "B1", bagNumber_1 = "BAG1", bagNumber_2 = "BAG2", batchNumber = "LOT8", productModel = "PM8", materialCode = "M8", isNeedTray = 1 });
            Plant.Peers.Mes.AddTimeStamp(new { timeStamp = 1700000, isFold = 2, packingMachineNumber_1 = "B2", bagNumber_1 = "BAG3", bagNumber_2 = "BAG4", batchNumber = "LOT9", productModel = "PM9", materialCode = "M9", isNeedTray = 1 }, true);
            // Line .10 asks with 1 and line .11 holds 2; both carry the timestamp 1700000 as 25,
            // 61600.
            Plant.Peers.Modbus.Set("127.0.0.10", Port, 101, 1);
            Plant.Peers.Modbus.Set("127.0.0.10", Port, 110, 25, 61600);
            Plant.Peers.Modbus.Set("127.0.0.11", Port, 101, 2);
            Plant.Peers.Modbus.Set("127.0.0.11", Port, 110, 25, 61600);
            // A task from the line whose load the vehicle has already taken does not hold it.
            MongoDBSingleton.Instance.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "PL-OLD", CN_S_START_BIT = "XX1", CN_S_END_BIT = "KB2" });
            Bridedex.obroMex.Business.WorkFlowAction.TrackLog("PL-OLD", 1, 4, "", "", "", "", 0, 0, 0);
            Run(10008);

            var request = Assert.Single(Wms("GlmInSendTask"));
            // The two bags of the folded pallet are joined into packageCode, and the send starts
            // at XX1, the point of the earlier task.
            var item = (JObject)Assert.Single(request["data"]);
            Assert.Equal(new[] { "XX1", "1700000", "BAG1,BAG2", "LOT8", "B1" },
                new[] { (string)request["startBit"], (string)item["timeStamp"], (string)item["packageCode"], (string)item["lotNo"], (string)item["machineNo"] });
            var stored = Assert.Single(All<MESHelper.TimeCuoInfoCom>());
            Assert.Equal(new object[] { 1700000, "B1", "BAG1,BAG2" }, new object[] { stored.timeStamp, stored.packingMachineNumber, stored.bagNumber });
            // The link ties point XX1 to the timestamp as text; the 打包下线 handling reads such a
            // link and clears its timeCuo.
            var link = Assert.Single(All<ProtocolAnalysis.ConnectingBits>());
            Assert.Equal(new[] { "XX1", "1700000" }, new[] { link.Bit, link.timeCuo });
            Assert.Empty(Plant.Peers.Received("/mes/timecuo1"));
            Assert.Empty(Writes());

            // The next pallet of the machine, not folded: its weight is kept in hundreds.
            Plant.Peers.Mes.AddTimeStamp(new { timeStamp = 1700001, isFold = 1, packingMachineNumber_1 = "B1", bagNumber_1 = "BAG5", realWeight_1 = 12345, batchNumber = "LOT8", productModel = "PM8", materialCode = "M8", isNeedTray = 1 });
            // 61601 makes the timestamp 1700001, so this pass reads the new MES record.
            Plant.Peers.Modbus.Set("127.0.0.10", Port, 110, 25, 61601);
            Run(10008);
            // There is still one row: the new pallet replaces the earlier one, and realWeight
            // 12345 is stored as 123, with the hundredths dropped.
            stored = Assert.Single(All<MESHelper.TimeCuoInfoCom>());
            Assert.Equal(new object[] { 1700001, "BAG5", 123 }, new object[] { stored.timeStamp, stored.bagNumber, stored.realWeight });
        }

        [Fact]
        public void ReweighAnswersSendTheTrayOnAndRecordTheWeight()
        {
            // Rows as code 6 of a 包装取料 task leaves them, one per platform: accepted, NG, not finished.
            var rows = new[] { new[] { "127.0.0.5", "TR0001", "B1" }, new[] { "127.0.0.6", "TR0002", "B2" }, new[] { "127.0.0.7", "TR0003", "C1" } };
            foreach (var r in rows)
            {
                // Rows with actionNo "1", platform address, tray and port, the shape that state
                // 1213 of a 包装取料 task stores.
                MongoDBSingleton.Instance.Insert(new PLCControl.ActionControlModel { actionNo = "1", ext1 = r[0], ext2 = r[1], ext3 = Port, machince = r[2] });
                MongoDBSingleton.Instance.Insert(new MESHelper.MachineInfo { machineNo = r[2], trayCode = r[1] });
                MongoDBSingleton.Instance.Insert(new MESHelper.MachineInfoTwo { machineNo = r[2], trayCode = r[1] });
                MongoDBSingleton.Instance.Insert(new ERPService.packageInfoModel { machineNo = r[2], trayCode = r[1], time = "2026-01-01 08:00:00", weight = "123.45", wareCode = "1" });
            }
            // FC1 starts flagged both full and NG.
            MongoDBSingleton.Instance.Insert(new PLCControl.SecondWeighState { location = "FC1", full = 1, ng = 1 });
            // Registers from readAddr+1: [0] 3 = weighed, [2] 1 = OK / 2 = NG, [4]:[5] the weight.
            Plant.Peers.Modbus.Set("127.0.0.5", Port, 101, 3, 0, 1, 0, 0, 12300, 5);
            // FC2 (.6) reports NG while [0] is still 0; .7 holds 2 at [0] and is not yet weighed.
            Plant.Peers.Modbus.Set("127.0.0.6", Port, 101, 0, 0, 2, 0, 0, 12000, 0);
            Plant.Peers.Modbus.Set("127.0.0.7", Port, 101, 2, 0, 0, 0, 0, 12000, 0);
            Run(10009);

            var sent = Wms("GlmInSendTask");
            // locationGear carries the OK/NG answer: 1 for FC1 and 2 for FC2. The platform still
            // weighing sends nothing.
            Assert.Equal(new[] { "FC1:TR0001:1", "FC2:TR0002:2" }, sent.Select(s => s["startBit"] + ":" + s["trayCode"] + ":" + s["locationGear"]));
            // FC1 gets 0 at writeAddr+1, and both answered platforms get 1 at writeAddr+3; .7 gets
            // no write.
            Assert.Equal(new[] { "127.0.0.5:201=0", "127.0.0.5:203=1", "127.0.0.6:203=1" }, Writes().OrderBy(w => w));
            // The answered rows are removed, and .7's row stays for the next pass.
            Assert.Equal("127.0.0.7", Assert.Single(All<PLCControl.ActionControlModel>()).ext1);
            // weight2 is the new weight 12300 in hundredths, 123.00, and weightDifference is the
            // stored 123.45 minus it, 0.45.
            var weighed = All<ERPService.packageInfoModel>().ToDictionary(p => p.trayCode, p => p.weight2 + "/" + p.weightDifference);
            Assert.Equal("123.00/0.45", weighed["TR0001"]);
            // oneTrayWeightFC keeps the two raw weight registers as text.
            Assert.Equal("12300,5", All<MESHelper.MachineInfoTwo>().Single(m => m.trayCode == "TR0001").oneTrayWeightFC);
        }
    }
}
