/*
 * Integration tests drive the program's data paths against live stores: PostgreSQL task rows
 * through Npgsql, MongoDB collections through the shared MongoDBSingleton, and TCP sessions
 * through a local server. xUnit builds a new DataTests for each test, so Plant.Ready runs before
 * every one. Each test clears the collections it reads before seeding them, so its asserts depend
 * only on the data it writes itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.CalsaLor;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Npgsql;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using Xunit;

namespace amswcs.Tests
{
    public class DataTests
    {
        private static readonly MongoDBSingleton Store = MongoDBSingleton.Instance;

        public DataTests()
        {
            Plant.Ready();
        }

        /// <summary>
        /// Returns the SELECT's three columns in order: index 0 is the AGV number, index 1 the
        /// status and index 2 the end time, with a NULL column arriving as DBNull.Value.
        /// </summary>
        private static object[] TaskRow(string taskNo)
        {
            using (var connection = new NpgsqlConnection(Settings.SqlServer))
            using (var command = new NpgsqlCommand("SELECT CN_N_AGV_NO, CN_S_STATUS, CN_T_END_WORKING FROM dbo.tn_am_task_mst WHERE CN_S_TASK_NO = @t", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("t", taskNo);
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    var row = new object[3];
                    reader.GetValues(row);
                    return row;
                }
            }
        }

        [Fact]
        public void AmsVehicleProgressChangesTheTaskRow()
        {
            // Both statements run in one command, so the task starts with status 执行 and no AGV
            // number or end time on every run.
            using (var connection = new NpgsqlConnection(Settings.SqlServer))
            using (var command = new NpgsqlCommand("DELETE FROM dbo.tn_am_task_mst WHERE CN_S_TASK_NO = @t; INSERT INTO dbo.tn_am_task_mst (CN_S_TASK_NO, CN_S_STATUS) VALUES (@t, '执行')", connection))
            {
                connection.Open();
                // The task number contains a single quote, so the assertions below also check that
                // the helpers keep it intact in their SQL.
                command.Parameters.AddWithValue("t", "DT'1");
                command.ExecuteNonQuery();
            }
            Assert.True(MoboxHelper.UpdateAgvNo("DT'1", "7"));
            // Progress code 4 must become status 取货完成 while the end time stays NULL, as the next
            // assert checks.
            Assert.True(MoboxHelper.UpdateTaskState("DT'1", 4));
            Assert.Equal(new object[] { "7", "取货完成", DBNull.Value }, TaskRow("DT'1"));
            // Code 9 is refused, and the status from the earlier update is left as it was.
            Assert.False(MoboxHelper.UpdateTaskState("DT'1", 9));
            Assert.Equal("取货完成", TaskRow("DT'1")[1]);
            // SetStatusTwo must both set 完成 and fill the end time, as the two asserts after it
            // check.
            AMSHelper.SetStatusTwo("DT'1");
            var row = TaskRow("DT'1");
            Assert.Equal("完成", row[1]);
            Assert.NotEqual(DBNull.Value, row[2]);
        }

        [Fact]
        public void TaskRecordsAreFoundDeletedAndHoldTheirEndBit()
        {
            Store.RemoveAll<TN_I_TASK_MST>("TN_I_TASK_MST");
            Store.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "DT2", CN_S_END_BIT = "DE2" }, "TN_I_TASK_MST");
            var calls = new ICallTaskProcessing();
            Assert.Equal("DE2", calls.FindTask("DT2").CN_S_END_BIT);
            // The end bit DE2 counts as busy while a stored task names it, and as free again once
            // that task is deleted.
            Assert.False(ProcessHelper.CheckEndFree("DE2"));
            calls.DeleteTask("DT2");
            Assert.Null(calls.FindTask("DT2"));
            Assert.True(ProcessHelper.CheckEndFree("DE2"));
        }

        [Fact]
        public void CommandsGoToConnectedDevicesAndTheEchoIsRecorded()
        {
            SessionInstance.Instance.Initialize();
            var server = new AppServer<WCSSession, BinaryRequestInfo>(new WCSServer.MsgPackReceiveFilterFactory());
            server.Setup(8811);
            server.Start();
            try
            {
                // The stored command names the device by this socket's address and local port,
                // which is how the server sees that session.
                using (var device = DeviceLinkTests.Connect("127.0.0.40", 8811))
                {
                    // The device introduces itself with A$$ and reads a three-byte reply before
                    // any command is stored.
                    device.Send(Encoding.ASCII.GetBytes("A$$"));
                    DeviceLinkTests.Receive(device, 3);
                    Store.RemoveAll<EquipmentCommandEQ>(null);
                    var sent = new EquipmentCommandEQ { EquipmentIP = "127.0.0.40", EquipmentPort = ((IPEndPoint)device.LocalEndPoint).Port.ToString(), CommandText = "GO1$$" };
                    var lost = new EquipmentCommandEQ { EquipmentIP = "127.0.0.41", EquipmentPort = "9", CommandText = "GO2$$" };
                    Store.Insert(sent);
                    Store.Insert(lost);
                    new PLCControl().SendMessage(sent);
                    new PLCControl().SendMessage(lost);
                    Assert.Equal("GO1$$", DeviceLinkTests.Receive(device, 5));
                    new ProtocolAnalysis().UpdateHandshakeFeedbackCode("GO1");
                    // Each record collapses to Status, isHandshake and FeedbackCode joined as
                    // text; a null FeedbackCode adds nothing, so the unsent command reads 发送失败0.
                    var stored = Store.FindAll<EquipmentCommandEQ>().OrderBy(c => c.CommandText).Select(c => c.Status + c.isHandshake + c.FeedbackCode);
                    Assert.Equal(new[] { "已发送1GO1", "发送失败0" }, stored);
                }
            }
            finally
            {
                // Stopping in finally frees port 8811 even when an assert fails, so a later run
                // can bind it again.
                server.Stop();
            }
        }

        [Fact]
        public void QueuedVehicleStatesWrittenByHandAreReplayedThenRemoved()
        {
            Store.RemoveAll<TN_I_TASK_MST>("TN_I_TASK_MST");
            Store.RemoveAll<WorkFlowAction.TaskTrackLog>(null);
            Store.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = "DQ1", CN_S_BUSS_TYPE = "测试" }, "TN_I_TASK_MST");
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "amswcs");
            Directory.CreateDirectory(folder);
            // Two queued states are written by hand: state 7 for the seeded task DQ1, and state
            // 1027 for DQ2, which has no task record.
            File.WriteAllText(Path.Combine(folder, "Mongo_AGV_TASK_STATE.json"),
                "[{\"State\": 7, \"TaskNo\": \"DQ1\", \"ForkliftNo\": \"1\", \"Note\": \"by hand\"}, {\"State\": 1027, \"TaskNo\": \"DQ2\"}]");
            // Action code 1027 makes MonitorProcess replay the queue; afterwards DQ1 has a track
            // log for state 7, its task is gone and the queue collection is empty.
            new EnentListen().MonitorProcess(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 1027 });
            Assert.True(WorkFlowAction.ExistsTrackLogs("DQ1", 0, 7));
            Assert.Null(new ICallTaskProcessing().FindTask("DQ1"));
            Assert.Empty(Store.FindAll<EnentListen.Mongo_AGV_TASK_STATE>());
        }

        [Fact]
        public void StoreKeepsTheLegacyDriverRules()
        {
            Store.RemoveAll<EquipmentCommandEQ>(null);
            for (int i = 0; i < 3; i++)
                Store.Insert(new EquipmentCommandEQ { CommandText = "R", SendCount = 2 });
            Func<IMongoQuery, long> count = q => Store.FindCount<EquipmentCommandEQ>(q, null);
            // The inserted SendCount of 2 must match both the long 2 and the double 2.0, while 2.5
            // matches no record.
            Assert.Equal(3, count(Query.And(Query.EQ("SendCount", 2L), Query.In("SendCount", new BsonValue[] { 2.0 }))));
            Assert.Equal(0, count(Query.EQ("SendCount", 2.5)));
            // UpdateFlags.None changes only the first of the three matches, so one record has
            // status x; RemoveFlags.Single then removes one, leaving two, and RemoveFlags.None
            // removes the rest.
            Assert.True(Store.Update<EquipmentCommandEQ>(Query.EQ("CommandText", "R"), Update.Set("Status", "x"), UpdateFlags.None));
            Assert.Equal(1, count(Query.EQ("Status", "x")));
            Assert.True(Store.Remove<EquipmentCommandEQ>(Query.EQ("CommandText", "R"), RemoveFlags.Single));
            Assert.Equal(2, count(Query.EQ("CommandText", "R")));
            Store.Remove<EquipmentCommandEQ>(Query.EQ("CommandText", "R"), RemoveFlags.None);
            Assert.Empty(Store.FindAll<EquipmentCommandEQ>());
        }
    }
}
