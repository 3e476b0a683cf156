/*
 * Receives API request models and turns each into MongoDB reads and writes through
 * MongoDBSingleton, with side calls to AMSHelper to create tasks, WMSHelper to unbind shelves and
 * PLCControl to push AGV data and second-weigh results. Most methods follow one pattern: look up a
 * record by a key field (bzBit or fcBit, machineNo, order, Bit, site or forkliftNo), update it if
 * found and insert it if not. The nested classes are the request, response and stored shapes, and
 * the stored ones carry an ObjectId _id as the MongoDB key. NgTask and SecondResult both write
 * fields of the PLCControl.SecondWeighState record at GetSecondWeighBit(). The static machinedown
 * array is shared state that Json overwrites on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Bridedex.obroMex.Common;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Bridedex.obroMex.Interface;
using Bridedex.obroMex.JalbeTix;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using Bridedex.obroMex.MData;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Entry points behind the API that record pallet tasks, NG and re-weighing results, MES batch
    /// lookups, camera shelf checks and AGV status in MongoDB.
    /// </summary>
    public class ApiHelper
    {
        static Bridedex.obroMex.Business.ICallTaskProcessing callTaskProcessing = new Bridedex.obroMex.Business.ICallTaskProcessing();
        /// <summary>
        /// Sixteen slots, indices 0 to 15, shared by all callers; Json sets every slot to its own
        /// index before serializing, so the JSON stored for a new order is [0,1,2,...,15].
        /// </summary>
        public static int[] machinedown = new int[16];

        /// <summary>
        /// taskType values 1, 2 and 3 each create one task with a different type label; any other
        /// value creates nothing and returns success = false.
        /// </summary>
        internal static SimpleResult SendTask(AddTaskModel model)
        {
            // Only success is set by this method; errCode and errMsg keep their defaults whatever
            // AMSHelper returns.
            SimpleResult result = new SimpleResult();

            //空托出库
            if (model.taskType == 1)
            {
                // The current time as a string is used as the task number, so two requests in the
                // same second get the same value.
                result.success = AMSHelper.CreateTask(DateTime.Now.ToString(), model.startBit, model.endBit, "空托出库", 1, "", "").success;
            }

            //成品出库
            if (model.taskType == 2)
            {
                // This is the same call as type 1 except for the type label; the fifth argument 1
                // and the two empty strings are the same for all three types.
                result.success = AMSHelper.CreateTask(DateTime.Now.ToString(), model.startBit, model.endBit, "成品出库", 1, "", "").success;
            }
            //空托线边
            if (model.taskType == 3)
            {
                result.success = AMSHelper.CreateTask(DateTime.Now.ToString(), model.startBit, model.endBit, "空托线边", 1, "", "").success;
            }
            return result;
        }

        /// <summary>
        /// A record is found by bzBit when fcBit is 0 and by fcBit otherwise, so a fcBit of 0 means
        /// the result belongs to the packing position only.
        /// </summary>
        internal static SimpleResult NgTask(NgTaskModel model)
        {
            SimpleResult result = new SimpleResult();
            // Packing-only results never touch the second-weigh state; only results with a fcBit
            // write its ng field.
            if (model.fcBit == 0)
            {
                // With fcBit 0, every packing-only result for the same bzBit shares one document
                // in the NgTaskModel collection.
                var ngTaskModel = MongoDBSingleton.Instance.FindOne<NgTaskModel>(Query.EQ("bzBit", model.bzBit), "NgTaskModel");

                if (ngTaskModel == null)
                {
                    // All four fields are copied as sent, so fcBit is stored as 0 in this record.
                    MongoDBSingleton.Instance.Insert<NgTaskModel>(new NgTaskModel()
                    {
                        fcBit = model.fcBit,
                        fcSetus = model.fcSetus,
                        bzBit = model.bzBit,
                        bzSetus = model.bzSetus,
                    });
                }
                else
                {
                    // bzBit is rewritten with the value it was matched by, so only fcSetus and
                    // bzSetus really change; a later result for the same bzBit replaces the
                    // earlier statuses.
                    var upDataStat = Update.Set("fcBit", model.fcBit).Set("fcSetus", model.fcSetus).Set("bzBit", model.bzBit).Set("bzSetus", model.bzSetus);
                    MongoDBSingleton.Instance.Update<NgTaskModel>(Query.EQ("bzBit", model.bzBit), upDataStat);
                }

            }
            else
            {
                // Keyed by fcBit, so one bzBit can appear in several documents: one per fcBit plus
                // one packing-only record with fcBit 0.
                var ngTaskModel = MongoDBSingleton.Instance.FindOne<NgTaskModel>(Query.EQ("fcBit", model.fcBit), "NgTaskModel");
                if (ngTaskModel == null)
                {
                    MongoDBSingleton.Instance.Insert<NgTaskModel>(new NgTaskModel()
                    {
                        fcBit = model.fcBit,
                        fcSetus = model.fcSetus,
                        bzBit = model.bzBit,
                        bzSetus = model.bzSetus,
                    });

                    //复称NG或者复称状态NG都算是复称不合格,记录下产品状态和复称状态保证WCS和MES通讯一致
                    MongoDBSingleton.Instance.Update<PLCControl.SecondWeighState>(Query.EQ("location", PLCControl.GetSecondWeighBit()), Update.Set("ng", model.fcSetus));
                }
                else
                {
                    var upDataStat = Update.Set("fcBit", model.fcBit).Set("fcSetus", model.fcSetus).Set("bzBit", model.bzBit).Set("bzSetus", model.bzSetus);
                    MongoDBSingleton.Instance.Update<NgTaskModel>(Query.EQ("fcBit", model.fcBit), upDataStat);

                    //复称NG或者复称状态NG都算是复称不合格,记录下产品状态和复称状态保证WCS和MES通讯一致
                    MongoDBSingleton.Instance.Update<PLCControl.SecondWeighState>(Query.EQ("location", PLCControl.GetSecondWeighBit()), Update.Set("ng", model.fcSetus));
                }

            }

            return result;
        }
        //MES 取批次号
        internal static MESData MESTest(MESSendData model)
        {
            // Fields that are not copied stay null, so a machine with no stored record gets a
            // MESData whose properties are all null, machineNo included.
            MESData data = new MESData();
            // FindOne returns a single match, so if several records share a machineNo, only one of
            // them is reported.
            var obj = MongoDBSingleton.Instance.FindOne<MESReSult>(Query.EQ("machineNo", model.machineNo), "MESReSult");
            if (obj != null)
            {

                // Values are copied field by field, and _id is left behind because MESData has no
                // such property.
                data.machineNo = obj.machineNo;
                data.lotNo = obj.lotNo;
                data.bagNo = obj.bagNo;
                data.productType = obj.productType;
                data.materialCode = obj.materialCode;
                data.overlappingLayers = obj.overlappingLayers;
            }
            else
            {
                // When nothing is found, an empty record for the requested machine is stored.
                MongoDBSingleton.Instance.Insert<MESReSult>(new MESReSult() { machineNo = model.machineNo });
            }
            return data;
        }

        /// <summary>
        /// Request body for SendTask; startBit and endBit are passed unchanged as the second and
        /// third arguments of AMSHelper.CreateTask.
        /// </summary>
        public class AddTaskModel
        {
            public string startBit { get; set; }
            public string endBit { get; set; }
            /// <summary>
            /// 任务类型：1 空托库出库任务 2 成品库出库任务 3 空托线边
            /// </summary>
            public int taskType { get; set; }
        }
        /// <summary>
        /// Response shape for SendTask, NgTask, SecondResult and CameraInfo; none of these methods
        /// sets errMsg.
        /// </summary>
        public class SimpleResult
        {
            public bool success { get; set; }
            public int errCode { get; set; }
            public string errMsg { get; set; }
        }


        /// <summary>
        /// NG任务
        /// </summary>
        public class NgTaskModel
        {
            /// <summary>
            /// _id maps to the MongoDB document key; NgTask never filters on it and always matches
            /// on bzBit or fcBit.
            /// </summary>
            public ObjectId _id { get; set; }
            /// <summary>
            /// fcBit and bzBit are the lookup keys in NgTask; fcSetus is also copied into the
            /// second-weigh ng field whenever fcBit is nonzero.
            /// </summary>
            public int fcBit { get; set; }
            public int fcSetus { get; set; }
            public int bzBit { get; set; }
            public int bzSetus { get; set; }

        }

        //MES存储结构体
        public class MESSendData
        {
            public string machineNo { get; set; }
        }
        /// <summary>
        /// MESTest reads this record by machineNo; a record it creates for an unknown machine holds
        /// only machineNo, with the other fields null.
        /// </summary>
        public class MESReSult
        {
            public ObjectId _id { get; set; }
            public string machineNo { get; set; }
            public string lotNo { get; set; }
            public string bagNo { get; set; }
            public string productType { get; set; }
            public string materialCode { get; set; }
            public string overlappingLayers { get; set; }
        }
        /// <summary>
        /// The response copy of MESReSult, without the _id key.
        /// </summary>
        public class MESData
        {
            public string machineNo { get; set; }
            public string lotNo { get; set; }
            public string bagNo { get; set; }
            public string productType { get; set; }
            public string materialCode { get; set; }
            public string overlappingLayers { get; set; }
        }

        //Json序列化和反序列化
        public class JsonData
        {
            /// <summary>
            /// order is the lookup key in JsonDataMod; jsonThree has the same type as its owner, so
            /// a JSON body can nest a chain of these objects.
            /// </summary>
            public int order { get; set; }
            public string jsonOne { get; set; }
            public JsonConverter jsonTwo { get; set; }
            public JsonData jsonThree { get; set; }
        }
        /// <summary>
        /// Stored form of JsonData; Json inserts it with only order and jsonOne set, leaving
        /// jsonTwo and jsonThree null.
        /// </summary>
        public class JsonDataMod
        {
            public ObjectId _id { get; set; }
            public int order { get; set; }
            public string jsonOne { get; set; }
            public JsonConverter jsonTwo { get; set; }
            public JsonData jsonThree { get; set; }
        }
        /// <summary>
        /// Fills machinedown with 0..15 and stores its JSON under the given order the first time;
        /// later calls read back the stored jsonOne.
        /// </summary>
        internal static JsonData Json(JsonData model)
        {
            JsonData data = new JsonData();
            for (int i = 0; i <= 15; i++)
            {
                machinedown[i] = i;

            }
            string serializeObject = JsonConvert.SerializeObject(machinedown);
            Console.WriteLine("json数据" + serializeObject);
            var obj = MongoDBSingleton.Instance.FindOne<JsonDataMod>(Query.EQ("order", model.order), "JsonDataMod");
            // Once a record exists for an order, its stored jsonOne is parsed and returned, and
            // the freshly built machinedown JSON only goes to the console.
            var jsonText = obj != null ? obj.jsonOne : serializeObject;

            // This untyped parse only feeds the console line, but stored text that is not valid
            // JSON throws here and the method exits without a result.
            var data2 = JsonConvert.DeserializeObject(jsonText);
            Console.WriteLine("var数据" + data2);
            if (obj != null)
            {
                // A found record returns its three stored fields, while data.order stays 0 because
                // it is never copied.
                data.jsonOne = obj.jsonOne;
                data.jsonTwo = obj.jsonTwo;
                data.jsonThree = obj.jsonThree;
            }
            else
            {
                // On a first call the record is written but the returned data has every field null
                // or 0.
                MongoDBSingleton.Instance.Insert<JsonDataMod>(new JsonDataMod()
                {
                    order = model.order,
                    jsonOne = serializeObject,
                });

            }
            // jsonText must be a JSON array of integers; for a new order this gives the list 0
            // through 15.
            List<int> list = JsonConvert.DeserializeObject<List<int>>(jsonText);
            Console.WriteLine("数组数据：" + list);
            // The loop expects at least 16 entries in the stored JSON; a shorter array throws
            // ArgumentOutOfRangeException.
            for (int i = 0; i <= 15; i++)
            {
                Console.WriteLine($"循环打印数组单个数据{list[i]}");
            }
            return data;
        }

        //二次称重返回，二次称重系统回调WCS相关状态
        internal static SimpleResult SecondResult(secondResultCache model)
        {
            // success is true on both the update path and the insert path, so the reply does not
            // show whether the Bit was new.
            var result = new SimpleResult();
            // One document per Bit in the secondResult collection holds the latest Status reported
            // for that Bit.
            var stateMod = MongoDBSingleton.Instance.FindOne<secondResult>(Query.EQ("Bit", model.Bit), "secondResult");
            if (stateMod != null)
            {
                // Setting Bit to the value it was matched by leaves it as it was; only Status
                // really changes.
                MongoDBSingleton.Instance.Update<secondResult>(Query.EQ("Bit", model.Bit), Update.Set("Bit", model.Bit).Set("Status", model.Status));
                result.success = true;
                CMMLog.Info("返回状态接口调用成功，当前点位：" + model.Bit + ",点位状态：" + model.Status);
                Console.WriteLine("返回状态接口调用成功，当前点位：" + model.Bit + ",点位状态：" + model.Status);
            }
            else
            {
                MongoDBSingleton.Instance.Insert<secondResult>(new secondResult()
                {
                    Bit = model.Bit,
                    Status = model.Status
                });
                result.success = true;
                CMMLog.Info("返回状态接口调用成功，当前点位：" + model.Bit + ",点位状态：" + model.Status);
                Console.WriteLine("返回状态接口调用成功，当前点位：" + model.Bit + ",点位状态：" + model.Status);
            }
            // Only the second-weigh position updates secondNg: "OK" gives 1, any other text,
            // including a different case, gives 2.
            if (model.Bit == PLCControl.GetSecondWeighBit())
            {
                // For example, "OK" stores secondNg = 1, while "NG", "ok" or a null Status each
                // store 2.
                var state = model.Status == "OK" ? 1 : 2;
                MongoDBSingleton.Instance.Update<PLCControl.SecondWeighState>(Query.EQ("location", PLCControl.GetSecondWeighBit()), Update.Set("secondNg", state));
            }
            return result;
        }
        /// <summary>
        /// Request body; Bit is both the record key and the value compared with the second-weigh
        /// location.
        /// </summary>
        public class secondResultCache
        {
            public string Bit { get; set; }
            public string Status { get; set; }
        }
        public class secondResult
        {
            public ObjectId _id { get; set; }
            public string Bit { get; set; }
            public string Status { get; set; }
        }

        //新增相机相关的API
        internal static SimpleResult CameraInfo(cameraModel a)
        {
            // success stays false unless an unbind is attempted; when several sites are over 10,
            // it ends up holding the outcome of the last one tried.
            var result = new SimpleResult();
            var cameraInfo = MongoDBSingleton.Instance.FindOne<CameraTable>(Query.EQ("site", a.site), "CameraTable");
            if (cameraInfo != null)
            {
                // site always equals a.site here because the query matched on it, so only state
                // decides. For example, state 0 reported five times gives time 5; a report with
                // state 1 then deletes the record, and the next state-0 report starts again at 1.
                if (cameraInfo.site == a.site && cameraInfo.state == a.state)
                {
                    cameraInfo.time = cameraInfo.time + 1;
                    // The increment is read, changed and written back without a lock, so two
                    // reports at the same time can count once.
                    MongoDBSingleton.Instance.Update<CameraTable>(Query.EQ("site", a.site), Update.Set("time", cameraInfo.time));
                }
                else
                {
                    //删除该条信息
                    MongoDBSingleton.Instance.Remove<CameraTable>(Query.EQ("site", a.site), RemoveFlags.Single);
                }
            }
            else
            {
                //新增货位信息
                if (a.state == 0)
                {
                    // Only state 0 opens a record, so a site first reported with any other state
                    // is not tracked, and every record written here starts with state 0 and time
                    // 1.
                    MongoDBSingleton.Instance.Insert<CameraTable>(new CameraTable()
                    {
                        site = a.site,
                        state = a.state,
                        time = 1
                    }, "CameraTable");
                }
            }
            // The try covers only the sweep; an exception from the lookup, update, remove or
            // insert above is not caught here and reaches the caller.
            try
            {
                // After recording, every stored site reported more than 10 times is sent for
                // unbinding.
                var cameraInfoList = MongoDBSingleton.Instance.FindAll<CameraTable>("CameraTable");

                // The sweep covers every stored site, not only a.site, so one report can trigger
                // unbinds for other sites as well.
                if (cameraInfoList.Count > 0)
                {
                    cameraInfoList.ForEach(it =>
                    {
                        // Because records start at 1 and gain 1 per repeat, the unbind first fires
                        // on the eleventh matching report for a site.
                        if (it.time > 10)
                        {
                            // The whole list is logged each time a site qualifies, so two
                            // qualifying sites log it twice.
                            CMMLog.Info($"CameraTable表大于10次的数据：{JsonConvert.SerializeObject(cameraInfoList)}");
                            //调用WMS空货架解绑
                            result.success = WMSHelper.WMSEmptyUnbind(it.site);
                            if (result.success)
                            {
                                //删除该条信息
                                MongoDBSingleton.Instance.Remove<CameraTable>(Query.EQ("site", it.site), RemoveFlags.Single);
                                result.errCode = 0;
                            }
                            // This line is logged even when the unbind failed; the record is
                            // removed only on success, so a failed site is tried again on the next
                            // call.
                            CMMLog.Info("发货货架解绑成功，货位号：" + it.site);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception in one site's unbind or remove ends the ForEach, so later sites in
                // the list wait for the next call, and success keeps the last value assigned to
                // it.
                CMMLog.Error(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Request body for CameraInfo; a state of 0 is the only value that creates a tracking
        /// record.
        /// </summary>
        public class cameraModel
        {
            public string site { get; set; }

            public int state { get; set; }
        }

        /// <summary>
        /// time counts how many times in a row a site has been reported with its stored state,
        /// because a different state deletes the record.
        /// </summary>
        public class CameraTable
        {
            public ObjectId _id { get; set; }

            public string site { get; set; }

            public int state { get; set; }

            public int time { get; set; }
        }


        //标准VDA5050中AGV信息收集
        public class AGV_STATE
        {
            /// <summary>
            /// AGVDeviceReceiveSet never writes agvState or haveItem: an insert stores 0 for both
            /// and updates leave them as they are.
            /// </summary>
            public ObjectId _id { get; set; }

            /// <summary>
            /// 车辆编号
            /// </summary>
            public string forkliftNo { get; set; }
            public string errCode { get; set; } = "";
            public string errCode2 { get; set; } = "";
            public string faildCode { get; set; } = "";
            public string xPos { get; set; } = "0";
            public string yPos { get; set; } = "0";
            public string battery { get; set; } = "";
            public string detail { get; set; } = "";
            public string goods_visible { get; set; } = "";
            public string Degree { get; set; } = "";
            public int agvState { get; set; }
            public int haveItem { get; set; }
        }

        /// <summary>
        /// AGVDeviceReceiveSet copies only forkliftNo and the fields this class shares with
        /// AGV_STATE into storage.
        /// </summary>
        public class AgvDeviceStatus
        {
            /// <summary> 
            /// vda5050 存储
            /// </summary>
            public string infoType { get; set; } = "";
            public string inMapRoute { get; set; } = "";
            public string CumInfo { get; set; } = "";

          
            public string forkliftNo { get; set; } = "";
            public string errCode { get; set; } = "";
            public string errCode2 { get; set; } = "";
            public string faildCode { get; set; } = "";
            public string xPos { get; set; } = "0";
            public string yPos { get; set; } = "0";
            public string battery { get; set; } = "";
            public string detail { get; set; } = "";
            public string goods_visible { get; set; } = "";
            public string Degree { get; set; } = "0";

        }
        public class ReturnResult
        {
            public int ResultCode { get; set; }
            public string ResultMsg { get; set; }
        }

        //AGV 下发任务 收集信息
        internal static void AGVDeviceReceiveSet(AgvDeviceStatus a)
        {
            try
            {

                // Without forkliftNo there is no key to match on, so the report is dropped without
                // any log line.
                if (!string.IsNullOrEmpty(a.forkliftNo))
                {
                    // Null or empty position and heading become "0" before the comparison, so a
                    // report that leaves them out matches a stored "0" and is not treated as a
                    // change; error and battery fields are compared as sent, and there null and ""
                    // count as different.
                    a.xPos = string.IsNullOrEmpty(a.xPos) ? "0" : a.xPos;
                    a.yPos = string.IsNullOrEmpty(a.yPos) ? "0" : a.yPos;
                    a.Degree = string.IsNullOrEmpty(a.Degree) ? "0" : a.Degree;

                    // One document per forkliftNo in the AGV_STATE collection holds the last saved
                    // report for that vehicle.
                    var aGV_STATE = MongoDBSingleton.Instance.FindOne<AGV_STATE>(Query.EQ("forkliftNo", a.forkliftNo), "AGV_STATE");
                    if (aGV_STATE != null)
                    {

                        // The stored record is rewritten and pushed to the PLC only when position,
                        // heading, battery, goods visibility or an error code changes; a detail
                        // change alone is not saved.
                        if (aGV_STATE.xPos != a.xPos || aGV_STATE.yPos != a.yPos || aGV_STATE.errCode != a.errCode || aGV_STATE.errCode2 != a.errCode2 || aGV_STATE.faildCode != a.faildCode || aGV_STATE.Degree != a.Degree
                            || aGV_STATE.battery != a.battery || aGV_STATE.goods_visible != a.goods_visible)//改动
                        {
                            var query = Query.EQ("forkliftNo", a.forkliftNo);
                            // detail is written together with the other fields whenever an update
                            // happens, even though a change in detail alone does not cause one.
                            var upDataStat = Update.Set("forkliftNo", a.forkliftNo).Set("errCode", a.errCode)
                                .Set("errCode2", a.errCode2).Set("faildCode", a.faildCode)
                                .Set("xPos", a.xPos).Set("yPos", a.yPos).Set("battery", a.battery)
                                .Set("detail", a.detail).Set("goods_visible", a.goods_visible).Set("Degree", a.Degree);
                            MongoDBSingleton.Instance.Update<AGV_STATE>(query, upDataStat, "AGV_STATE");
                            // writeAGVInfo is called after the store write so that it sees the new
                            // values.
                            PLCControl.writeAGVInfo(a.forkliftNo);
                        }

                    }
                    else
                    {
                        // A vehicle seen for the first time is stored and sent to the PLC straight
                        // away, with nothing to compare against.
                        MongoDBSingleton.Instance.Insert<AGV_STATE>(new AGV_STATE()
                        {
                            forkliftNo = a.forkliftNo,
                            errCode = a.errCode,
                            errCode2 = a.errCode2,
                            faildCode = a.faildCode,
                            xPos = a.xPos,
                            yPos = a.yPos,
                            battery = a.battery,
                            detail = a.detail,
                            goods_visible = a.goods_visible,
                            Degree = a.Degree,
                        }, "AGV_STATE");
                        PLCControl.writeAGVInfo(a.forkliftNo);

                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the PLC write, is only logged and the caller is not
                // told.
                CMMLog.Info("AGVDeviceReceiveSet err :" + ex.Message);

            }
        }
    }
}
