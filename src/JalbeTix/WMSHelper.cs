/*
 * Sends JSON requests to a WMS web service and turns its replies into booleans or small result
 * objects for the calling code. Each call looks up the "WMS" hardware entry, appends an endpoint
 * name to its WebUrl, posts or gets over WebApiHelper, logs the outcome through CMMLog and returns
 * a failure value when the entry is missing, the reply is empty or anything throws. The nested
 * model classes are serialized with Json.NET using their property names as the JSON field names,
 * so renaming a property changes the wire format. No state is shared between calls apart from the
 * static WebApiHelper instance.
 */
namespace Bridedex.obroMex.JalbeTix
{
    using Common;
    using DeviceDriver;
    using MongoDB.Driver.Builders;
    using MData;
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class WMSHelper
    {
        /// <summary>
        /// Shared client used by WMSIn, WMSOut, WMSEmptyOut and WMSEmptyUnbind; WmsRequest and
        /// WmsWebPost create their own WebApiHelper for each call instead.
        /// </summary>
        private static WebApiHelper helper = new WebApiHelper();


        /// <summary>
        /// Minimal reply shape that WmsRequest requires of its type argument, so that it can read
        /// success and errMsg whatever the concrete reply type is.
        /// </summary>
        public class BaseResponse
        {
            public bool success { get; set; }

            public string errCode { get; set; }

            public string errMsg { get; set; }
        }

        /// <summary>
        /// Posts param to WebUrl + name and deserializes the reply into T. It returns default(T),
        /// which is null for these reference types, in three cases: no "WMS" hardware entry, an
        /// empty reply, or any exception (logged at Error level). Callers must therefore null-check
        /// the result before reading success.
        /// </summary>
        private static T WmsRequest<T>(string name, string param) where T : BaseResponse
        {
            string msg = "";
            string feedback = "";
            HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            T toRes = default(T);
            if (equipmentsHAO != null)
            {
                try
                {
                    string url = equipmentsHAO.WebUrl + name;
                    // Every backslash is removed before parsing. For example, a raw reply
                    // "{\"success\":true}" becomes "{"success":true}". The outer quote characters
                    // are still present at this point and are removed by the next step.
                    feedback = new WebApiHelper().WebPost(url, param).Replace("\\", "").Trim();
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        // Drops the first and last character, the quotes that wrap the JSON
                        // string. For example, "{"success":true}" becomes {"success":true}. A
                        // reply of a single character makes Substring throw, which the catch below
                        // logs, and the method then returns default(T).
                        feedback = feedback.Substring(1, feedback.Length - 2);
                        Console.WriteLine(feedback);
                        toRes = JsonConvert.DeserializeObject<T>(feedback);
                        // toRes is read without a null check. If Json.NET yields null here, the
                        // exception is caught below and the method returns null.
                        if (toRes.success)
                        {
                            msg = "【wms " + name + "】success！;WebUrl=" + url + ";param=" + param + ";feedback=" + feedback;
                        }
                        else
                        {
                            string errWMS = toRes.errMsg;
                            msg = "【wms " + name + "】fail！err=" + errWMS + ";WebUrl=" + url + ";param=" + param + ";feedback=" + feedback;
                        }
                    }
                    else
                    {
                        string errWMS = "can't find the address";
                        msg = "【wms " + name + "】fail！err=" + errWMS + ";WebUrl=" + url + ";param=" + param;
                    }
                    // Only the paths inside the hardware-entry branch reach this log. On an
                    // exception the catch writes its own Error entry instead.
                    CMMLog.Info(msg);

                }
                catch (Exception ex)
                {
                    CMMLog.Error("【wms " + name + "】fail！err=" + ex.Message, ex);
                }
            }
            else
            {
                msg = string.Format("wms " + name + " fail，ams workcenter not set！");
            }
            return toRes;
        }
        /// <summary>
        /// Reports a task's status to the WMS ExecuteState endpoint as {taskNo, status}. The reply
        /// from WmsRequest is discarded, so the caller gets no result and the outcome is visible
        /// only in the log.
        /// </summary>
        internal static void ExecuteState(string taskNo, int state, string bit = "")
        {
            var model = new { taskNo = taskNo, status = state };
            WmsRequest<BaseResponse>("ExecuteState", JsonConvert.SerializeObject(model));
        }

        /// <summary>
        /// Requests an inbound storage task from GlmInSendTask and returns the WMS Success flag.
        /// The item data sent depends on ItemCode. "time" and "拆盘变更" look up TimeCuoInfoCom using
        /// trayCode as an integer timestamp. Any other non-empty value is treated as a tray code
        /// and looked up in MachineInfo. An empty ItemCode still posts, with an empty data list.
        /// </summary>
        static public bool WMSIn(string startBit, string ItemCode, ref string taskNo, ref string trayCode, string timeStamp = "", string employee_id = "")
        {

            bool res = false;

            HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            string msg = "";

            if (equipmentsHAO != null)
            {
                // These fixed values go with every inbound request: not a transport task, create
                // an AMS task, project "glm". data starts empty so that each branch below can add
                // at most one item.
                var model = new WMSInModel()
                {
                    startBit = startBit,
                    isTransport = "N",
                    needCreateAMSTask = "Y",
                    projectCode = "glm",
                    data = new List<ItemData>() { }
                };
                CMMLog.Info("WMSIn-" + startBit + ":ItemCode类型为：" + ItemCode);
                if (!string.IsNullOrEmpty(ItemCode))
                {
                    if (ItemCode == "time" || ItemCode == "拆盘变更")
                    {
                        // int.Parse runs outside the try block below, so a trayCode that is not
                        // numeric throws FormatException out to the caller before any request is
                        // sent.
                        int parsedTrayCode = int.Parse(trayCode);
                        // The lookup runs for both "time" and "拆盘变更", but only the "time" branch
                        // uses the record it finds.
                        MESHelper.TimeCuoInfoCom timeCuoInfoCom = MongoDBSingleton.Instance.FindOne<MESHelper.TimeCuoInfoCom>(Query.EQ("timeStamp", parsedTrayCode), "TimeCuoInfoCom");
                        CMMLog.Info($"WMSIn-{startBit}:{ItemCode}：查询条件：timeStamp={parsedTrayCode},读出 TimeCuoInfoCom 表数据为：{JsonConvert.SerializeObject(timeCuoInfoCom)}");
                        // For "time" with no matching record, no item is added and the request
                        // goes out with an empty data list.
                        if (ItemCode == "time" && timeCuoInfoCom != null)
                        {
                            // A non-empty timeStamp argument takes precedence over the stored
                            // value. For example, timeStamp "" sends the record's timeStamp, while
                            // timeStamp "1700" sends 1700. A value that is not numeric throws
                            // outside the try block.
                            var thistimeStamp = string.IsNullOrEmpty(timeStamp) ? timeCuoInfoCom.timeStamp : int.Parse(timeStamp);
                            CMMLog.Info($"WMSIn-{startBit}:time获取时间戳数据为：{thistimeStamp}！");
                            model.data.Add(new ItemData()
                            {
                                itemCode = timeCuoInfoCom.productModel,
                                lotNo = timeCuoInfoCom.batchNumber,
                                machineNo = timeCuoInfoCom.packingMachineNumber.ToString(),
                                packageCode = timeCuoInfoCom.bagNumber,
                                palletLayers = timeCuoInfoCom.isNeedTray.ToString(),
                                foldingbag = timeCuoInfoCom.isFold.ToString(),
                                timeStamp = thistimeStamp,
                                photoURL = timeCuoInfoCom.photoURL,
                                realWeight = timeCuoInfoCom.realWeight,

                                Jm_Item_Code = timeCuoInfoCom.materialCode,
                                Jm_Item_Name = timeCuoInfoCom.materialName,
                                Jm_Item_Model = timeCuoInfoCom.productModel,
                                Jm_Item_Unit = timeCuoInfoCom.measurementUnit,
                                Jm_Item_Staff = employee_id,

                            });
                        }
                        else if (ItemCode == "拆盘变更")
                        {
                            // For "拆盘变更" this fixed item is added whether or not the
                            // TimeCuoInfoCom lookup found a record. Fields not set here serialize
                            // as null for strings and 0 for ints.
                            model.data.Add(new ItemData()
                            {
                                itemCode = "1",
                                lotNo = "1",
                                machineNo = "1",
                                packageCode = "1",
                                palletLayers = "1",
                                foldingbag = "1",
                                timeStamp = 1,
                                photoURL = "1",
                                realWeight = 1,

                            });
                        }
                    }
                    else
                    {
                        // ItemCode is used as the tray code key here. If no record is found,
                        // nothing is added and locationGear and trayCode stay null.
                        MESHelper.MachineInfo machineInfo = MongoDBSingleton.Instance.FindOne<MESHelper.MachineInfo>(Query.EQ("trayCode", ItemCode), "MachineInfo");
                        CMMLog.Info("WMSIn-" + startBit + ":查询条件：trayCode=" + ItemCode + ",读出 MachineInfo 表数据为：" + JsonConvert.SerializeObject(machineInfo));
                        if (machineInfo != null)
                        {
                            // locationGear is sent as the string form of the same secondNg value
                            // that also goes into the item's itemState.
                            model.locationGear = machineInfo.secondNg.ToString();
                            model.trayCode = machineInfo.trayCode;
                            model.data.Add(new ItemData()
                            {
                                itemCode = machineInfo.materialCode,//查询到的物料号
                                lotNo = machineInfo.lotNo,
                                machineNo = machineInfo.machineNo,
                                packageCode = machineInfo.packageCode,
                                palletLayers = machineInfo.palletLayers,
                                foldingbag = machineInfo.overlappingLayers,
                                itemState = machineInfo.secondNg,
                                productWeight = machineInfo.productWeight,
                                oneTrayWeight = machineInfo.oneTrayWeight,
                            });
                        }
                    }
                }
                string param = JsonConvert.SerializeObject(model);

                string feedback = "";
                // param is serialized a second time here, so the log shows it as an escaped JSON
                // string rather than as the raw object.
                CMMLog.Info("WMSIn-" + startBit + ":【调用wms获取入库货位】:发送数据：" + JsonConvert.SerializeObject(param) + "，物料条件：ItemCode：" + ItemCode + ",trayCode：" + trayCode);
                string url = equipmentsHAO.WebUrl + "GlmInSendTask";
                try
                {
                    // Unlike WmsRequest, this only removes backslashes and trims; it does not
                    // strip the outer characters. The reply must therefore already parse as a
                    // WMSResponseModel object after backslash removal.
                    feedback = helper.WebPost(url, param).Replace("\\", "").Trim();
                    Console.WriteLine(feedback);
                    CMMLog.Info("WMSIn-" + startBit + ":【调用wms获取入库货位】:接收数据：" + feedback);
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        WMSResponseModel responseModel = JsonConvert.DeserializeObject<WMSResponseModel>(feedback);

                        // A reply of JSON null makes responseModel null, and reading Success
                        // throws into the catch below, where res stays false.
                        if (responseModel.Success)
                        {
                            msg = "WMSIn-" + startBit + ":【调用wms获取入库货位】成功！返回结果=" + responseModel.Success + "" + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        else
                        {
                            string errWMS = responseModel.Code + "-" + responseModel.Msg;
                            msg = "WMSIn-" + startBit + ":【调用wms获取入库货位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        // res is set only here, so an empty reply, an exception or a missing
                        // hardware entry all return false.
                        res = responseModel.Success;
                    }
                    else
                    {
                        string errWMS = "参数反馈空值";
                        msg = "WMSIn-" + startBit + ":【调用wms获取入库货位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error($"WMSIn-{startBit}:【调用wms获取入库货位失败】异常{e.Message}", e);
                    // An earlier message is kept if one was already built. Otherwise the raw
                    // feedback is recorded so that the failed reply can be seen in the log.
                    if (string.IsNullOrEmpty(msg))
                        msg = "WMSIn-" + startBit + ":【调用wms获取入库货位】失败！解析返回值出错=" + feedback + ";调用WebUrl=" + url + ";输入参数=" + param;
                }
            }
            else
            {
                msg = string.Format("WMSIn-" + startBit + ":调用wms失败，ams工作中心没有设置！");
            }
            // Every path reaches this point, so exactly one summary line is logged and printed to
            // the console per call, in addition to the Error entry written on an exception.
            CMMLog.Info(msg);
            Console.WriteLine(msg);
            return res;
        }

        //托盘盖板
        static public bool WMSOut(string endBit, string ItemCode)
        {
            bool res = false;

            HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            string msg = "";

            if (equipmentsHAO != null)
            {
                var model = new WMSOutModel()
                {
                    endBit = endBit,
                    projectCode = "glm",
                    needCreateAMSTask = "Y"
                };

                string param = JsonConvert.SerializeObject(model);
                string feedback = "";

                string url = equipmentsHAO.WebUrl + "GlmOutSendAmsTask";
                try
                {
                    // Same reply handling as WMSIn: backslashes are removed and the result
                    // trimmed, with no stripping of outer characters.
                    feedback = helper.WebPost(url, param).Replace("\\", "").Trim();
                    CMMLog.Info("WMSOut-" + endBit + ":WMS出库接口回报数据：" + feedback);
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        WMSResponseModel responseModel = JsonConvert.DeserializeObject<WMSResponseModel>(feedback);
                        CMMLog.Info($"WMSOut-{endBit}:{responseModel.Success}");
                        if (responseModel.Success)
                        {
                            msg = "WMSOut-" + endBit + ":【调用wms获取出库货位】成功！返回结果=" + responseModel.Success + "" + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        else
                        {
                            msg = "WMSOut-" + endBit + ":【调用wms获取出库货位】失败！错误原因=" + responseModel.Code + "-" + responseModel.Msg + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        res = responseModel.Success;
                    }
                    else
                    {
                        msg = "WMSOut-" + endBit + ":【调用wms获取出库货位】失败！错误原因=参数反馈空值" + ";调用WebUrl=" + url + ";输入参数=" + param;
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error($"WMSOut-{endBit}:【调用wms获取出库货位失败】异常{e.Message}", e);
                    // Unlike WMSIn, this overwrites any message built before the exception with a
                    // message that includes the raw feedback.
                    msg = "WMSOut-" + endBit + ":【调用wms获取出库货位】失败！解析返回值出错=" + feedback + ";调用WebUrl=" + url + ";输入参数=" + param;
                }
            }
            else
            {
                msg = string.Format("WMSOut-" + endBit + ":调用wms失败，ams工作中心没有设置！");
            }
            CMMLog.Info(msg);
            Console.WriteLine(msg);
            return res;
        }

        /// <summary>
        /// Calls an empty tray to endBit through TrayOutCallTask. On success it writes the first
        /// returned task's taskNo and trayCode into the ref arguments. It returns true only when
        /// the WMS reports Success and that first entry could be read.
        /// </summary>
        static public bool WMSEmptyOut(string endBit, string ItemCode, ref string taskNo, ref string trayCode)
        {
            bool res = false;


            HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            string msg = "";

            if (equipmentsHAO != null)
            {
                var model = new WMSEmptyOutModel()
                {
                    endBit = endBit,
                    projectCode = "glm",
                    needCreateAMSTask = "Y"
                };

                string param = JsonConvert.SerializeObject(model);
                string feedback = "";

                string url = equipmentsHAO.WebUrl + "TrayOutCallTask";
                try
                {
                    feedback = helper.WebPost(url, param).Replace("\\", "").Trim();
                    CMMLog.Info("WMS回报数据:" + feedback);
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        WMSResponseModel responseModel = JsonConvert.DeserializeObject<WMSResponseModel>(feedback);
                        CMMLog.Info($"{responseModel.Success}");
                        if (responseModel.Success)
                        {
                            // If Data is null or empty, this indexing throws before res is
                            // assigned. The method then returns false and leaves taskNo and
                            // trayCode unchanged, even though the WMS reported Success.
                            var data = responseModel.Data[0];
                            taskNo = data.taskNo;
                            trayCode = data.trayCode;
                            msg = "【调用wms获取出库货位】成功！返回结果=" + responseModel.Success + "" + ";调用WebUrl=" + url + ";输入参数=" + param;

                        }
                        else
                        {
                            string errWMS = responseModel.Code + "-" + responseModel.Msg;
                            msg = "【调用wms获取出库货位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        // Reached only when the reply was parsed and, on success, Data[0] was
                        // read. Any Data entries after the first are ignored.
                        res = responseModel.Success;
                    }
                    else
                    {
                        string errWMS = "参数反馈空值";
                        msg = "【调用wms获取出库货位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error(string.Format("【调用wms获取出库货位失败】异常{0}", e.Message), e);
                    msg = "【调用wms获取出库货位】失败！解析返回值出错=" + feedback + ";调用WebUrl=" + url + ";输入参数=" + param;
                }
            }
            else
            {
                msg = "调用wms失败，ams工作中心没有设置！";
            }
            CMMLog.Info(msg);
            Console.WriteLine(msg);
            return res;
        }

        /// <summary>
        /// AMS修改各端点配置
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="changeArea"></param>
        internal static string WmsUpdateWay(string taskNo, string changeArea)
        {
            string result = "";
            var data = new { taskNo = taskNo, opType = "终点", location = changeArea };
            WmsResModel wmsResModel = WmsWebPost(JsonConvert.SerializeObject(data), "UpdateWay");
            if (wmsResModel != null && wmsResModel.success)
            {
                result = wmsResModel.location;
            }
            return result;
        }

        /// <summary>
        /// Posts param to WebUrl + postName and parses the reply as WmsResModel. It never returns
        /// null on failure paths: wm starts as a new object with success false and is replaced only
        /// by a successful deserialization. Exceptions are logged at Info level, not Error.
        /// </summary>
        private static WmsResModel WmsWebPost(string param, string postName, string Par1 = "")
        {
            string msg = "";
            string feedback = "";
            WmsResModel wm = new WmsResModel();
            wm.success = false;
            try
            {
                HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
                if (equipmentsHAO != null)
                {
                    string url = equipmentsHAO.WebUrl + postName;
                    // The reply is neither trimmed nor cleaned of backslashes before the empty
                    // check, unlike the other calls in this class.
                    feedback = new WebApiHelper().WebPost(url, param);
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        msg = "【WMS Post " + postName + "】WebUrl=" + url + " ;param=" + param + " ;return=" + feedback;
                        // The order of steps differs from WmsRequest: the outer characters are
                        // dropped first and backslashes are removed afterwards. Surrounding
                        // whitespace therefore shifts which characters are dropped. A reply
                        // shorter than two characters throws into the catch, and wm stays
                        // unsuccessful.
                        wm = JsonConvert.DeserializeObject<WmsResModel>(feedback.Substring(1, feedback.Length - 2).Replace("\\", ""));
                        if (wm.success)
                            msg = "【WMS Post " + postName + "】success！;WebUrl=" + url + ";param=" + param + " ;return=" + feedback;
                        else
                            msg = "【WMS Post " + postName + "】fail！WebUrl=" + url + " ;param=" + param + " ;return=" + feedback;
                    }
                    else
                    {
                        string errWMS = "can't find the address";
                        msg = "【WMS Post " + postName + "】fail！err=" + errWMS + ";WebUrl=" + url + " ;param=" + param;
                    }
                }
                else
                {
                    msg = "调用wms失败，ams工作中心没有设置！";
                }
                CMMLog.Info(msg);
            }
            catch (Exception ex)
            {
                CMMLog.Info("【WMS Post " + postName + "】fail！err=" + ex.Message);
            }
            return wm;
        }

        /// <summary>
        /// Asks the WMS to unbind the cache location extend through a GET to
        /// UnbindLocation?locationCode=extend, and returns the reply's Success flag.
        /// </summary>
        internal static bool WMSEmptyUnbind(string extend)
        {

            bool res = false;
            string feedback = "";
            HardwareAccessObject equipmentsHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");
            string msg = "";

            if (equipmentsHAO != null)
            {
                var model = new WMSEmptyUnbindModel()
                {
                    locationCode = extend,//需要解绑的缓存位编码
                };
                // param is built from the model but only appears in the log messages. The request
                // itself sends extend in the query string.
                string param = JsonConvert.SerializeObject(model);

                string url = equipmentsHAO.WebUrl + "UnbindLocation";
                try
                {
                    
                    
                    // extend is appended to the query string exactly as given.
                    feedback = helper.WebGet(url + "?locationCode=" + extend).Replace("\\", "").Trim();
                    CMMLog.Info("调用解绑接口WMS回报数据:" + feedback);
                    
                    if (!string.IsNullOrEmpty(feedback))
                    {
                        // WMSResponseModel1 has no Code field, so the failure message carries only
                        // Msg.
                        WMSResponseModel1 responseModel = JsonConvert.DeserializeObject<WMSResponseModel1>(feedback);
                        CMMLog.Info($"{responseModel.Success}");
                        if (responseModel.Success)
                        {
                            msg = "【调用wms解绑空托缓存位】成功！返回结果=" + responseModel.Success + "" + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        else
                        {
                            string errWMS = responseModel.Msg;
                            msg = "【调用wms解绑空托缓存位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                        }
                        // As in the other calls, res is set only after a successful parse. An
                        // empty reply, an exception or a missing hardware entry return false.
                        res = responseModel.Success;
                    }
                    else
                    {
                        string errWMS = "参数反馈空值";
                        msg = "【调用wms解绑空托缓存位】失败！错误原因=" + errWMS + ";调用WebUrl=" + url + ";输入参数=" + param;
                    }
                }
                catch (Exception e)
                {
                    CMMLog.Error(string.Format("【调用wms获取出库货位失败】异常{0}", e.Message), e);
                    msg = "【调用wms解绑空托缓存位】失败！解析返回值出错=" + feedback + ";调用WebUrl=" + url + ";输入参数=" + param;
                }
            }
            else
            {
                msg = "调用wms失败，ams工作中心没有设置！";
            }
            CMMLog.Info(msg);
            return res;
        }

        /// <summary>
        /// Body of the GlmInSendTask request built by WMSIn. taskNo is left null for inbound
        /// requests. Flag fields such as isTransport and needCreateAMSTask are sent as "Y"/"N"
        /// strings, not booleans.
        /// </summary>
        public class WMSInModel
        {
            public string taskNo { get; set; }
            //默认为null
            //入库任务编号,入库传null,AMS生成
            public string startStock { get; set; }
            /// <summary>
            /// 起始库位
            /// </summary>
            public string startArea { get; set; }
            /// <summary>
            ///起始货位
            /// </summary>
            public string startBit { get; set; }
            ///<summary>
            ///立体库地标编号 04-02 精密加油  04-01 入库缓存  04-03 逍遥加油
            /// </summary>
            public string trayDimension { get; set; }
            //托盘尺码代码,AMS根据尺码代码计算目标库位
            public string isTransport { get; set; }
            //是否AMS转运任务
            public string needCreateAMSTask { get; set; }

            //是否创建并通知AMS任务
            public int priority { get; set; }
            //优先级
            public int isFull { get; set; }
            //是否是满盘任务
            public string projectCode { get; set; }
            //项目编码
            public string trayCode { get; set; }
            //托盘编码
            public string locationGear { get; set; }
            //货位档代码
            public List<ItemData> data { get; set; }
        }

        /// <summary>
        /// Body of the GlmOutSendAmsTask request. WMSIn sets only endBit, projectCode and
        /// needCreateAMSTask, so trayDimension goes out as null and priority as 0.
        /// </summary>
        public class WMSOutModel
        {
            /// <summary>
            /// 目标货位
            /// </summary>
            public string endBit { get; set; }
            ///<summary>
            ///立体库地标编号 04-02 精密加油  04-01 入库缓存  04-03 逍遥加油
            /// </summary>
            public string trayDimension { get; set; }
            //托盘尺码代码,AMS根据尺码代码计算目标库位
            public string needCreateAMSTask { get; set; }

            //是否创建并通知AMS任务
            public int priority { get; set; }
            //优先级
            public string projectCode { get; set; }
            //项目编码
        }

        /// <summary>
        /// Body of the TrayOutCallTask request. It has the same fields as WMSOutModel but is kept
        /// as a separate type, so the two requests can be changed independently.
        /// </summary>
        public class WMSEmptyOutModel
        {
            /// <summary>
            /// 目标货位
            /// </summary>
            public string endBit { get; set; }
            ///<summary>
            ///立体库地标编号 04-02 精密加油  04-01 入库缓存  04-03 逍遥加油
            /// </summary>
            public string trayDimension { get; set; }
            //托盘尺码代码,AMS根据尺码代码计算目标库位
            public string needCreateAMSTask { get; set; }

            //是否创建并通知AMS任务
            public int priority { get; set; }
            //优先级
            public string projectCode { get; set; }
            //项目编码
        }

        /// <summary>
        /// Reply shape for the inbound and outbound calls. Success alone decides the boolean those
        /// methods return, and Code and Msg are combined as "Code-Msg" in failure logs.
        /// </summary>
        public class WMSResponseModel
        {
            public int Status { get; set; }
            public string Code { get; set; }
            public string Msg { get; set; }
            /// <summary>
            /// Only WMSEmptyOut reads this list, and only its first element.
            /// </summary>
            public List<TaskInfo> Data { get; set; }
            public int AffectedRows { get; set; }
            public bool Success { get; set; }

            public class TaskInfo
            {
                public string taskNo { get; set; }
                public string startStock { get; set; }
                public string startArea { get; set; }
                public string startBit { get; set; }
                public string endStock { get; set; }
                public string endArea { get; set; }
                public string endBit { get; set; }
                public string trayCode { get; set; }
            }
        }

        /// <summary>
        /// One item line in the inbound request. Each WMSIn branch fills a different subset of
        /// these fields, and the rest serialize with their default values, null or 0. The weight
        /// fields are strings here, except realWeight, needWeight and totalWeight, which are ints.
        /// </summary>
        public class ItemData
        {
            public string itemCode { get; set; }
            public string palletLayers { get; set; }
            public string machineNo { get; set; }
            public string lotNo { get; set; }
            public string foldingbag { get; set; }
            public string productWeight { get; set; }
            public string trayCodeWeight { get; set; }

            public string oneTrayWeight { get; set; }

            /// <summary>
            /// Filled from MachineInfo.secondNg on the tray-code path; the other paths leave it at
            /// 0.
            /// </summary>
            public int itemState { get; set; }
            public string packageCode { get; set; }//成袋或非成袋判断为 打包码/包码
            public int isFold { get; set; }//折叠袋
            public int packingMachineNumber { get; set; }//打包机号
            public string bagNumber { get; set; }//袋号
            public int needWeight { get; set; }//标准重量
            public int realWeight { get; set; }//实际重量
            public int totalWeight { get; set; }//总重量
            public string batchNumber { get; set; }//批次号
            public string productModel { get; set; }//商品型号
            public int totalCount { get; set; }//总数量
            /// <summary>
            /// On the "time" path this carries either the caller's timeStamp or the stored one, as
            /// chosen in WMSIn.
            /// </summary>
            public int timeStamp { get; set; }//时间戳

            public string photoURL { get; set; }//照片URL地址

            //新增字段
            public string Jm_Item_Code { get; set; }//物料编号(时间管)
            public string Jm_Item_Name { get; set; }//物料名称(时间管)
            public string Jm_Item_Model { get; set; }//规格型号(时间管)
            public string Jm_Item_Unit { get; set; }//计量单位(时间管)
            public string Jm_Item_Staff { get; set; }//操作人
        }

        /// <summary>
        /// Passed to WMSEmptyUnbind, which only serializes it for logging and sends locationCode as
        /// a query parameter instead.
        /// </summary>
        public class WMSEmptyUnbindModel
        {
            /// <summary>
            /// 需要解绑的缓存位编码
            /// </summary>
            public string locationCode { get; set; }
        }

        /// <summary>
        /// Reply shape for UnbindLocation. It is the same as WMSResponseModel without Code, so Msg
        /// is the only error text available.
        /// </summary>
        public class WMSResponseModel1
        {
            public int Status { get; set; }
            public string Msg { get; set; }
            public List<TaskInfo> Data { get; set; }
            public int AffectedRows { get; set; }
            public bool Success { get; set; }

            public class TaskInfo
            {
                public string taskNo { get; set; }
                public string startStock { get; set; }
                public string startArea { get; set; }
                public string startBit { get; set; }
                public string endStock { get; set; }
                public string endArea { get; set; }
                public string endBit { get; set; }
                public string trayCode { get; set; }
            }
        }

        /// <summary>
        /// Reply shape for UpdateWay, parsed by WmsWebPost. WmsUpdateWay reads location only when
        /// success is true.
        /// </summary>
        public class WmsResModel
        {
            public bool success { get; set; }
            public string errCode { get; set; }
            public string location { get; set; }
        }
    }
}
