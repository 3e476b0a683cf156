/*
 * Tests action codes 10012, 10013 and 10014. The ERP material and employee rows in the PostgreSQL
 * sync tables are mirrored into the MongoDB collections ERPItemTable and ERPEmployeeTable. They
 * are pushed as one 6000-byte frame to info controllers listening on port 3001, and the WMS slot
 * states are written to Modbus registers. The constructor empties the sync tables and both mirror
 * collections before each test. In a frame, the first 1000 bytes hold 100 ten-byte employee
 * fields, and from byte 1000 on come 100-byte item slots placed by item_no.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.JalbeTix;
using Bridedex.obroMex.MData;
using Bridedex.obroMex.Model;
using MongoDB.Driver.Builders;
using Npgsql;
using Xunit;

namespace amswcs.Tests
{
    /// <summary>ERP/MES middle tables to the info controllers and WMS slot states: 10012, 10013, 10014 (issue 9).</summary>
    public class MiddleTableTests
    {
        private static readonly MongoDBSingleton Mongo = MongoDBSingleton.Instance;
        private static readonly Encoding Gb2312 = Encoding.GetEncoding("GB2312");

        public MiddleTableTests()
        {
            Plant.Ready();
            Sql("delete from T_JY_MATERIALSync; delete from T_JY_EMPINFOSync");
            Mongo.RemoveAll<ERPService.ERPItemTable>("ERPItemTable");
            Mongo.RemoveAll<ERPService.ERPEmployeeTable>("ERPEmployeeTable");
        }

        private static void Listen(int code)
        {
            new EnentListen().MonitorProcess(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = code });
        }

        private static void Sql(string sql, params object[] values)
        {
            // Opens a fresh connection for each statement. The values are bound as p0, p1 and so
            // on, to match the @p0 placeholders in the SQL text.
            using (var connection = new NpgsqlConnection(Settings.SqlServer1))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static void Material(string number, string name, string spec, string unit, string dep, string org = "02")
        {
            // FID is 1 for every inserted row. org defaults to "02", and the "03" row is meant to
            // be skipped.
            Sql("insert into T_JY_MATERIALSync (FID, FNumber, FName, FSpecification, FStoreUnit, FWorkShopNumber, FUseOrgNumber) values (1, @p0, @p1, @p2, @p3, @p4, @p5)", number, name, spec, unit, dep, org);
        }

        /// <summary>The frame the program sent to this controller since the last one (and then closed); null when none.</summary>
        private static byte[] Frame(TcpListener controller)
        {
            // Pending does not block, so when no connection is queued Frame returns null and the
            // test can assert that nothing was sent.
            if (!controller.Pending())
                return null;
            using (var client = controller.AcceptTcpClient())
            {
                var frame = new byte[6000];
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                // Loops because Read may return part of the frame. The 10-second ReadTimeout turns
                // a short frame into a failure instead of a hang.
                for (int read = 0; read < frame.Length; )
                    read += stream.Read(frame, read, frame.Length - read);
                // After 6000 bytes the next read must return 0, meaning the sender closed without
                // sending more.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                return frame;
            }
        }

        /// <summary>
        /// Encodes the value, then truncates or zero-pads it to size. For example "工01" in GB2312
        /// is 2 + 2 bytes followed by 6 zeros.
        /// </summary>
        private static byte[] Field(Encoding encoding, string value, int size)
        {
            var field = new byte[size];
            var bytes = encoding.GetBytes(value);
            Array.Copy(bytes, field, Math.Min(size, bytes.Length));
            return field;
        }

        private static byte[] ItemSlot(string spec, string code, string name, string unit)
        {
            // One 100-byte slot: spec in 20 bytes of UTF-16BE, code in 40 bytes of GB2312, name in
            // 30 bytes of UTF-16BE, unit in 10 bytes of GB2312. For example "50kg" takes 8 of its
            // 20 bytes.
            return Field(Encoding.BigEndianUnicode, spec, 20).Concat(Field(Gb2312, code, 40)).Concat(Field(Encoding.BigEndianUnicode, name, 30)).Concat(Field(Gb2312, unit, 10)).ToArray();
        }

        private static byte[] Slot(byte[] frame, int itemNo)
        {
            // Item n starts at 1000 + (n − 1) × 100, so item 4 covers bytes 1300 to 1399.
            return frame.Skip(1000 + (itemNo - 1) * 100).Take(100).ToArray();
        }

        private static ERPService.ERPItemTable Item(string code, string dep)
        {
            return Mongo.FindOne<ERPService.ERPItemTable>(Query.And(Query.EQ("item_code", code), Query.EQ("s_dep", dep)), "ERPItemTable");
        }

        private static int ItemNo(string code)
        {
            // Item numbers of the first workshop, G02000501.
            return Item(code, "G02000501").item_no;
        }

        private static string[] Items()
        {
            return Mongo.FindAll<ERPService.ERPItemTable>("ERPItemTable").Select(i => i.s_dep + ":" + i.item_code).OrderBy(c => c).ToArray();
        }

        private static TcpListener Controller(string ip)
        {
            var listener = new TcpListener(IPAddress.Parse(ip), 3001);
            listener.Start();
            return listener;
        }

        [Fact]
        public void MaterialsOfTheFirstWorkshopGoToItsControllerWhenTheyChange()
        {
            // The same code in the other workshop, and three items this workshop no longer has.
            Mongo.Insert(new ERPService.ERPItemTable { item_no = 3, item_code = "M1", item_name = "x", item_spec = "x", item_uom = "x", s_dep = "G02001106" }, "ERPItemTable");
            // item_no 3 is taken by the other workshop's M1, and 1, 2 and 4 by stale items of this
            // workshop.
            foreach (int no in new[] { 1, 2, 4 })
                Mongo.Insert(new ERPService.ERPItemTable { item_no = no, item_code = "OLD" + no, item_name = "x", item_spec = "x", item_uom = "x", s_dep = "G02000501" }, "ERPItemTable");
            Mongo.Insert(new ERPService.ERPEmployeeTable { item_no = 1, item_code = "E1", employee_id = "工01" }, "ERPEmployeeTable");
            Material("M1", "尿素", "50kg", "袋", "G02000501");
            Material("M2", "硫酸铵", "25kg", "kg", "G02000501");
            Material("M3", "other dep", "", "", "G02001106");
            Material("M4", "other org", "", "", "G02000501", "03");
            var controller = Controller("127.0.0.40");
            try
            {
                Listen(10012);
                var frame = Frame(controller);
                // The test expects the new items to get 4 and 5, not the freed numbers 1 and 2.
                Assert.Equal(new[] { 4, 5 }, new[] { ItemNo("M1"), ItemNo("M2") }.OrderBy(n => n));
                // The stale items are gone. M3 of the other workshop and M4 of org "03" are not
                // added, and the other workshop's M1 is kept.
                Assert.Equal(new[] { "G02000501:M1", "G02000501:M2", "G02001106:M1" }, Items());
                // Employee item 1 fills the first ten bytes with its employee_id.
                Assert.Equal(Field(Gb2312, "工01", 10), frame.Take(10));
                Assert.Equal(ItemSlot("50kg", "M1", "尿素", "袋"), Slot(frame, ItemNo("M1")));
                Assert.Equal(ItemSlot("25kg", "M2", "硫酸铵", "kg"), Slot(frame, ItemNo("M2")));
                // Slot 3 belongs to the other workshop's item, so this frame leaves it zero.
                Assert.Equal(new byte[100], Slot(frame, 3));

                Listen(10012);
                // Unchanged data gives a pass with no connection at all.
                Assert.Null(Frame(controller));

                Sql("update T_JY_MATERIALSync set FName = @p0 where FNumber = 'M1'", "尿素N");
                Listen(10012);
                frame = Frame(controller);
                Assert.Equal(ItemSlot("50kg", "M1", "尿素N", "袋"), Slot(frame, ItemNo("M1")));
                // The name change is sent, and the same code's row in the other workshop keeps its
                // name.
                Assert.Equal("x", Item("M1", "G02001106").item_name);
            }
            finally
            {
                controller.Stop();
            }

            // The controller is gone: the workshop's items are dropped so the next pass sends them all.
            Sql("update T_JY_MATERIALSync set FSpecification = @p0 where FNumber = 'M2'", "20kg");
            Listen(10012);
            // Only the other workshop's row is left.
            Assert.Equal(new[] { "G02001106:M1" }, Items());
        }

        [Fact]
        public void SecondWorkshopAndEmployeesGoToTheControllersTheyConcern()
        {
            Material("N1", "复合肥", "40kg", "袋", "G02001106");
            // A row with the same code in the first workshop, which the second-workshop pass must
            // not touch.
            Mongo.Insert(new ERPService.ERPItemTable { item_no = 1, item_code = "N1", item_name = "x", item_spec = "x", item_uom = "x", s_dep = "G02000501" }, "ERPItemTable");
            Sql("insert into T_JY_EMPINFOSync (FID, FNumber, FName, FStaffNumber) values (1, 'E1', @p0, '0101'), (2, 'E2', @p1, '0102')", "张三", "李四");
            var first = Controller("127.0.0.40");
            var second = Controller("127.0.0.41");
            try
            {
                Listen(10013);
                var frame = Frame(second);
                foreach (var staff in new[] { "0101", "0102" })
                {
                    int no = Mongo.FindOne<ERPService.ERPEmployeeTable>(Query.EQ("employee_id", staff), "ERPEmployeeTable").item_no;
                    // Each employee's staff number sits in the ten-byte field for its item_no.
                    Assert.Equal(Field(Gb2312, staff, 10), frame.Skip((no - 1) * 10).Take(10));
                }
                Assert.Equal(ItemSlot("40kg", "N1", "复合肥", "袋"), Slot(frame, Item("N1", "G02001106").item_no));
                // The first controller gets a frame with the same employee part, since employees
                // go to both controllers.
                Assert.Equal(frame.Take(1000), Frame(first).Take(1000));

                Sql("update T_JY_MATERIALSync set FName = @p0 where FNumber = 'N1'", "复合肥2");
                Listen(10013);
                Assert.Equal(ItemSlot("40kg", "N1", "复合肥2", "袋"), Slot(Frame(second), Item("N1", "G02001106").item_no));
                Assert.Equal("x", Item("N1", "G02000501").item_name);
                // A change to a second-workshop material resends only to the second controller.
                Assert.Null(Frame(first));
            }
            finally
            {
                first.Stop();
                second.Stop();
            }
        }

        [Fact]
        public void WarehouseSlotStatesGoToTheWorkshopControllerUnlessTheWmsFails()
        {
            Plant.Peers.Wms.Reset();
            Plant.Peers.Wms.SetSlot("CK001", "SLOT-1", "满", 1);
            Plant.Peers.Wms.SetSlot("CK001", "SLOT-2", "空", 2);
            Plant.Peers.Wms.SetSlot("CK001", "SLOT-66", "满", 66);
            Plant.Peers.Wms.SetSlot("CK002", "SLOT-B3", "满", 3);
            // Registers 270 to 335 are prefilled with 7, so untouched registers can be told apart
            // from written zeros.
            Plant.Peers.Modbus.Set("127.0.0.32", 502, 270, Enumerable.Repeat(7, 66).ToArray());
            Func<int[]> slots = () => Enumerable.Range(270, 66).Select(a => Plant.Peers.Modbus.Get("127.0.0.32", 502, a)).ToArray();
            // The URL is changed on the returned object and restored in finally, even when the
            // assertion fails.
            var wms = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            string url = wms.WebUrl;
            try
            {
                wms.WebUrl = "http://127.0.0.1:8803/wms-down/";
                Listen(10014);
                // While the WMS call fails, the pass leaves every register as it was.
                Assert.Equal(Enumerable.Repeat(7, 66), slots());
            }
            finally
            {
                wms.WebUrl = url;
            }

            Listen(10014);
            var expected = new int[66];
            // Slot n of CK001 maps to register 269 + n: slots 1 and 66 are full and give 1. Slot 2
            // is empty, CK002's slot 3 is ignored, and all other registers are cleared to 0.
            expected[0] = expected[65] = 1;
            Assert.Equal(expected, slots());
        }
    }
}
