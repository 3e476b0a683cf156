/*
 * Moves production data between an ERP web service, a MongoDB store, a SQL source and PLC-style
 * controllers. Completed tasks are queued in SendErpTaskInfoTable, and SendERPTaskCompleteFunc
 * later drains the queue: for each entry it logs in, posts barcode data built from the matching
 * TimeCuoInfoCom record, and deletes both records only when the ERP reports success. Material and
 * employee rows are copied from SQL sync tables into Mongo collections with sequential item_no
 * values. A changed row triggers a 6000-byte TCP frame to one of two controllers, and a failed
 * push clears the collections so the next sync rebuilds them. Paged register writes, warehouse
 * slot states from a WMS and packaging reweigh records use the same Mongo and register helpers,
 * and static fields such as LoginInfo, CooKie and packageCont hold shared configuration.
 */
using Bridedex.obroMex.Common;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.Model;
using Bridedex.obroMex.MData;
using static Bridedex.obroMex.JalbeTix.MESHelper;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Policy;
using System.Text;

namespace Bridedex.obroMex.JalbeTix
{
    public class ERPService
    {
        /// <summary>
        /// Shared HTTP helper for the login, batch and barcode posts. insertLocInfo uses the
        /// separate helper declared further down.
        /// </summary>
        static WebApiHelper api = new WebApiHelper();

        /// <summary>
        /// Settings values are split on commas, and empty entries are kept.
        /// </summary>
        public static List<string> SendERPTaskType = Settings.SendERPTaskType.Split(',').ToList();
        /// <summary>
        /// Both lists are built once, when the type is first used, so later changes to Settings are
        /// not seen here. ERPGetLogin reads LoginInfo by position and uses only the first four
        /// entries.
        /// </summary>
        public static List<string> LoginInfo = Settings.LoginInfo.Split(',').ToList();

        public const string ERPSwitch01 = "0"; //0关，1开

        //员工上传
        public static ApiHelper.SimpleResult Employee(ERPEmployeeTable itemTable)
        {
            ApiHelper.SimpleResult result = new ApiHelper.SimpleResult();

            result.success = false;
            return result;
        }

        //发送ERP任务记录
        public static void SendERPTaskInfo(TN_I_TASK_MST mst)
        {
            // Each task number gets at most one pending record. Duplicates are only logged.
            SendErpTaskInfoTable info = MongoDBSingleton.Instance.FindOne<SendErpTaskInfoTable>(Query.EQ("taskNo", mst.CN_S_TASK_NO), "SendErpTaskInfoTable");

            if (info == null)
            {
                // The stored timeStamp is mst.Ext2 as text. It is later parsed with int.Parse, so
                // it must hold integer text for the upload to find its data. dateTime is the local
                // clock moved forward by 8 hours.
                MongoDBSingleton.Instance.Insert(new SendErpTaskInfoTable()
                {
                    taskNo = mst.CN_S_TASK_NO,
                    timeStamp = mst.Ext2,
                    dateTime = DateTime.Now.AddHours(8)
                }, "SendErpTaskInfoTable");
            }
            else
            {
                CMMLog.Error("SendERPTaskInfo Error:当前任务号数据已存在，不允许插入 SendErpTaskInfoTable 记录表。任务号：" + mst.CN_S_TASK_NO);
            }
        }

        //发送ERP任务完成任务
        public static void SendERPTaskCompleteFunc()
        {
            // The whole queue is read in one pass. Each entry is then handled in turn, and each
            // one does its own login through ERPApiFuncTwo.
            List<SendErpTaskInfoTable> list = MongoDBSingleton.Instance.FindAll<SendErpTaskInfoTable>();
            if (list.Count > 0)
            {
                // A record and its timestamp data are removed only after the barcode upload
                // succeeds. Failed ones stay and are retried on the next call.
                list.ForEach(a =>
                {
                    // False covers three cases: no timestamp data, no token, or an upload the ERP
                    // rejected. In every one the entry stays queued.
                    bool result = ERPApiFuncTwo(a.timeStamp);
                    if (result)
                    {
                        MongoDBSingleton.Instance.Remove<SendErpTaskInfoTable>(Query.EQ("_id", a._id), "SendErpTaskInfoTable");
                        // This int.Parse can only be reached after ERPApiFuncTwo parsed the same
                        // text without throwing, because it returns true only after that step. The
                        // queue entry is removed before the timestamp data.
                        MongoDBSingleton.Instance.Remove<TimeCuoInfoCom>(Query.EQ("timeStamp", int.Parse(a.timeStamp)), "TimeCuoInfoCom");
                    }
                });
            }
        }

        //ERP调用函数
        public static bool ERPApiFunc(string timeStamp)
        {
            // The call chain is timestamp lookup, then login, then the batch upload. The result is
            // true only when the ERP reply reports IsSuccess. Any failure is logged and gives
            // false.
            bool result = false;

            try
            {
                // timeStamp is stored as text but queried as an int. Non-numeric text throws, is
                // logged, and returns false.
                TimeCuoInfoCom model = MongoDBSingleton.Instance.FindOne<TimeCuoInfoCom>(Query.EQ("timeStamp", int.Parse(timeStamp)), "TimeCuoInfoCom");

                if (model != null)
                {
                    // A fresh login is done for every call. No token is kept between calls.
                    string userToken = ERPGetLogin();
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        result = ERPBatchInfo(userToken, model);
                    }
                    else
                    {
                        CMMLog.Error("ERPApiFunc Error:未获取到userToken.");
                    }
                }
                else
                {
                    CMMLog.Error("ERPApiFunc Error:当前任务未获取到对应的时间戳数据。时间戳：" + timeStamp + "，时间戳表：TimeCuoInfoCom");
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error("ERPApiFun Error:" + ex.Message);
            }

            return result;
        }

        //ERP调用函数Two
        public static bool ERPApiFuncTwo(string timeStamp)
        {
            // The flow matches ERPApiFunc step for step, but ends in the barcode upload. This is
            // the variant the completion queue calls.
            bool result = false;

            try
            {
                TimeCuoInfoCom model = MongoDBSingleton.Instance.FindOne<TimeCuoInfoCom>(Query.EQ("timeStamp", int.Parse(timeStamp)), "TimeCuoInfoCom");

                if (model != null)
                {
                    string userToken = ERPGetLogin();
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        result = ERPBarCodeInfo(userToken, model);
                    }
                    else
                    {
                        CMMLog.Error("ERPApiFuncTwo Error:未获取到userToken.");
                    }
                }
                else
                {
                    CMMLog.Error("ERPApiFuncTwo Error:当前任务未获取到对应的时间戳数据。时间戳：" + timeStamp + "，时间戳表：TimeCuoInfoCom");
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error("ERPApiFuncTwo Error:" + ex.Message);
            }

            return result;
        }

        //获取Token
        public static string ERPGetLogin()
        {
            // Every failure path leaves this empty string. Callers treat an empty result as having
            // no token.
            string userToken = "";

            try
            {
                // LoginInfo must hold at least four comma-separated values, and the fourth must be
                // an integer. Otherwise this throws and returns an empty token.
                string reqStr = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Parameters = new ArrayList { LoginInfo[0], LoginInfo[1], LoginInfo[2], int.Parse(LoginInfo[3]) }
                });

                string resVal = "";

                // The first enabled entry with UrlNo "1" is used. If none exists, the null access
                // throws and is caught, so the token stays empty.
                string url = Settings.GetThirdUrlList().Where(a => a.UrlNo == "1" && a.enable == 1).FirstOrDefault().Url;

                CMMLog.Info("ERPGetLogin url:" + url);

                // The login is posted with an empty token and "GetCooKie" as the fourth argument.
                // The response body is what gets logged and parsed below.
                resVal = api.WebPost(url, reqStr, "", "GetCooKie", "application/json");

                CMMLog.Info("ERPGetLogin Req:" + resVal);

                if (!string.IsNullOrEmpty(resVal))
                {
                    // A body that is not valid JSON throws into the catch. A body of null
                    // deserializes to a null model, and the property read below then throws into
                    // the same catch.
                    ERPGetLoginResModel model = Newtonsoft.Json.JsonConvert.DeserializeObject<ERPGetLoginResModel>(resVal);

                    // The token is taken from the static CooKie, not from Context.UserToken.
                    // Success needs both the API flag and a non-empty CooKie.
                    if (model.IsSuccessByAPI && !string.IsNullOrEmpty(CooKie))
                    {
                        userToken = CooKie;
                    }
                    else
                    {
                        CMMLog.Info("ERPGetLogin:调用接口失败，获取Cookie失败。");
                    }
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error("WMSPost WmsInTask Error:" + ex.Message);
            }

            // Only whether a token was obtained is logged. The value is masked.
            CMMLog.Info("ERPGetLogin userToken:" + (string.IsNullOrEmpty(userToken) ? "" : "******"));

            return userToken;
        }

        //物料
        public static bool ERPBatchInfo(string userToken, TimeCuoInfoCom model)
        {
            // Builds a BD_BatchMainFile save request from the timestamp record and posts it with
            // the token. The result is true only when the reply's ResponseStatus.IsSuccess is
            // true.
            bool result = false;

            try
            {
                // The nested Model objects are created by property initializers, so their FNumber
                // fields can be set directly without null checks.
                ERPBatchInfoModel erpModel = new ERPBatchInfoModel();
                erpModel.Model.FCreateOrgId.FNumber = model.createOrganization;//【否】创建组织
                erpModel.Model.FMaterialID.FNumber = model.materialCode;//【是】物料编码
                erpModel.Model.FNumber = model.batchNumber;//【是】批次号
                erpModel.Model.FProduceDeptID.FNumber = model.workshopCode;//【是】负责部门 02000501
                erpModel.Model.FInStockDate = model.BusinessDate;//【是】到厂日期

                // Parameters holds the form name followed by the model serialized a second time,
                // so the model travels as a JSON string inside the array.
                string reqStr = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Parameters = new ArrayList { "BD_BatchMainFile", Newtonsoft.Json.JsonConvert.SerializeObject(erpModel)  }
                });

                string resVal = "";

                // Batch uploads use UrlNo "3" and barcode uploads use UrlNo "2". A missing enabled
                // entry throws, is caught, and the call returns false.
                string url = Settings.GetThirdUrlList().Where(a => a.UrlNo == "3" && a.enable == 1).FirstOrDefault().Url;

                CMMLog.Info("ERPBatchInfo Res:" + reqStr + ",url:" + url);

                // The login token goes in as the third argument. Unlike the login call, the fourth
                // argument is empty here.
                resVal = api.WebPost(url, reqStr, userToken, "", "application/json");

                CMMLog.Info("ERPBatchInfo Req:" + resVal);

                // An empty reply leaves result false without any parsing.
                if (!string.IsNullOrEmpty(resVal))
                {
                    ERPResModel msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ERPResModel>(resVal);

                    // A reply with no Result or ResponseStatus throws, is caught, and the call
                    // returns false.
                    result = msg.Result.ResponseStatus.IsSuccess;
                }

            }
            catch (Exception ex)
            {
                CMMLog.Error("ERPBatchInfo WmsInTask Error:" + ex.Message);
            }

            return result;
        }

        //条码
        public static bool ERPBarCodeInfo(string userToken, TimeCuoInfoCom model)
        {
            // Same request and reply handling as ERPBatchInfo, but for the BD_BarCodeMainFile
            // form. It carries barcode, rule, quantity, warehouse and operator fields and posts to
            // the UrlNo "2" address.
            bool result = false;

            try
            {
                ERPBarCodeInfoModel erpModel = new ERPBarCodeInfoModel();
                erpModel.Model.FBarCode = model.barcode;//【是】条码
                erpModel.Model.FBarCodeRule.FNumber = model.codeRules;//【是】条码规则  纸箱--条码规则纸箱   小料盒--条码规则小料盒  大料盒--条码规则大料盒
                erpModel.Model.FMaterialID.FNumber = model.materialCode;//【否】物料编码
                erpModel.Model.F_JY_CZZ.FNumber = model.employeeId;//【否】操作工
                erpModel.Model.FCreateOrgId.FNumber = model.createOrganization;//【否】创建组织 0202
                erpModel.Model.FLot.FNumber = model.batchNumber;//【是】批次号 
                erpModel.Model.FUnitId.FNumber = model.measurementUnit;//【否】计量单位  箱  PCS
                // FQty is an int, so model.count is sent as a JSON number. All the other mapped
                // fields are strings.
                erpModel.Model.FQty = model.count; //【是】数量
                erpModel.Model.FStockId.FNumber = model.WarehouseCode; //【否】仓库  1-X仓库  3-B仓库
                erpModel.Model.FDeptId.FNumber = model.workshopCode; //【是】生产部门  02000501
                erpModel.Model.FBillDate = model.BusinessDate; //【是】生产日期

                string reqStr = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Parameters = new ArrayList { "BD_BarCodeMainFile", Newtonsoft.Json.JsonConvert.SerializeObject(erpModel) }
                });

                string resVal = "";

                // If no enabled entry has UrlNo "2", the .Url access throws, the error is logged,
                // and the method returns false.
                string url = Settings.GetThirdUrlList().Where(a => a.UrlNo == "2" && a.enable == 1).FirstOrDefault().Url;

                CMMLog.Info("ERPBarCodeInfo Res:" + reqStr + ",url:" + url);

                resVal = api.WebPost(url, reqStr, userToken, "", "application/json");

                CMMLog.Info("ERPBarCodeInfo Req:" + resVal);
                if (!string.IsNullOrEmpty(resVal))
                {
                    ERPResModel msg = Newtonsoft.Json.JsonConvert.DeserializeObject<ERPResModel>(resVal);
                    // A reply without Result or ResponseStatus throws here. It is caught, and the
                    // method returns false.
                    result = msg.Result.ResponseStatus.IsSuccess;
                }

            }
            catch (Exception ex)
            {
                CMMLog.Error("ERPBarCodeInfo Error:" + ex.Message);
            }

            return result;
        }

        //写入物料信息
        public static void WriteItemInfo(Settings.PlcInfo plcInfo)
        {
            // Reads a page number from one register, loads the five ERPItemTable rows for that
            // page, and writes each one as a 100-register block. Nothing is written unless all
            // five rows exist.
            CMMLog.Debug("WriteItemInfo:Start!");

            try
            {
                //读取【翻页】通道数据，确定此次读取ERP物料表数据范围
                OITcpHelper.RegisterReadOutPutResult retResult = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = plcInfo.FyReadAddr,
                    host = plcInfo.ip,
                    port = plcInfo.port,
                });
                CMMLog.Debug("WriteItemInfo:读取【翻页】通道数据为：" + Newtonsoft.Json.JsonConvert.SerializeObject(retResult) + "!");

                //写入数据ERP物料数据
                {
                    // Each page holds 5 items, and page p covers item_no 5p-4 to 5p. For example,
                    // p=3 gives 11..15. Page 0 gives -4..0, which matches nothing, so nothing is
                    // written.
                    int startItemNum = retResult.result[0] * 5 - 4;
                    CMMLog.Debug($"WriteItemInfo:翻页数据为：{startItemNum}!");

                    //查询物料表
                    List<ERPItemTable> dataInfos = MongoDBSingleton.Instance.Find<ERPItemTable>(Query.And(
                        Query.In("item_no", new List<BsonValue>{
                        startItemNum,
                        startItemNum+1,
                        startItemNum+2,
                        startItemNum+3,
                        startItemNum+4,
                        })), "ERPItemTable");

                    // A null list is treated as 0 rows. That fails the count check, so nothing is
                    // written.
                    int count = dataInfos != null ? dataInfos.Count : 0;
                    CMMLog.Debug($"WriteItemInfo:查询出ERP物料表数据数量为：{count}!备注：只有数量为5才会写入数据");

                    //查询到结果集
                    if (count == 5)
                    {
                        int num = 0;
                        //按顺序写入数据
                        dataInfos.ForEach(a =>
                        {

                            //写入物料信息
                            int addr = plcInfo.FyWriteAddr + num * 100;
                            num++;

                            // Block capacity: spec holds 10 chars at one per register, code holds
                            // 40 chars at two per register, name holds 15 chars, and unit holds 10
                            // chars. Registers 0-19 and 70-99 are zero.
                            int[] data = new int[100];
                            //前20位写成空白
                            for (int i = 0; i <= 19; i++)
                            {
                                data[i] = 0;
                            }
                            //20-29规格
                            HandleItemInfoChina(a.item_spec, 20, 29, data);
                            CMMLog.Debug("WriteItemInfo:物料信息处理-2。处理数据：" + a.item_spec + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(data));

                            //30-49物料编码
                            HandleItemInfo(a.item_code, 30, 49, data);
                            CMMLog.Debug("WriteItemInfo:物料信息处理-2。处理数据：" + a.item_code + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(data));

                            //50-64名称
                            HandleItemInfoChina(a.item_name, 50, 64, data);
                            CMMLog.Debug("WriteItemInfo:物料信息处理-2。处理数据：" + a.item_name + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(data));

                            //65-69单位
                            HandleItemInfo(a.item_uom, 65, 69, data);
                            CMMLog.Debug("WriteItemInfo:物料信息处理-2。处理数据：" + a.item_uom + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(data));

                            //70-99备用
                            for (int i = 70; i <= 99; i++)
                            {
                                data[i] = 0;
                            }

                            CMMLog.Debug($"WriteItemInfo:发送物料信息。序号：{a.item_no},ip:{plcInfo.ip},port:{plcInfo.port},写入起始地址:{addr},写入数据:{Newtonsoft.Json.JsonConvert.SerializeObject(data)}");

                            // Each item is sent in one multi-register write of all 100 values.
                            OITcpHelper.BaseResponseModel baseRes = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                            {
                                addr = addr,
                                host = plcInfo.ip,
                                port = plcInfo.port,
                                data = data
                            });

                            // A null reply is logged as error code 1. The code is only logged, and
                            // a failed write does not stop the remaining items.
                            int itemWriteResult = baseRes != null ? baseRes.errCode : 1;

                            CMMLog.Debug($"WriteItemInfo:发送物料信息。序号：{a.item_no},写入结果：{itemWriteResult}。ip:{plcInfo.ip},port:{plcInfo.port},写入起始地址:{addr},写入数据:{Newtonsoft.Json.JsonConvert.SerializeObject(data)}");

                        });
                    }
                }
            }
            catch (Exception ex)
            {
                CMMLog.Debug("WriteItemInfo Error:" + ex.Message);
            }

            CMMLog.Debug("WriteItemInfo:End!");
        }

        //写入员工信息
        internal static void WriteEmpInfo(Settings.PlcInfo plcInfo)
        {
            // Same paging scheme as WriteItemInfo, applied to employees. Ten ERPEmployeeTable rows
            // per page, each written as a 5-register id, and only a full page of 10 is written.
            CMMLog.Debug("WriteEmpInfo:Start!");

            SqlSugar.SqlSugarClient db = new SqlHelper<object>().GetInstance();

            try
            {
                //读取【翻页】通道数据，确定此次读取ERP员工表数据范围
                OITcpHelper.RegisterReadOutPutResult retResult = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
                {
                    dataNum = 1,
                    addr = plcInfo.FyEmpReadAddr,
                    host = plcInfo.ip,
                    port = plcInfo.port,
                });
                // The page value is logged before it is used. If the read failed, this access
                // throws and the catch logs the error.
                CMMLog.Debug($"WriteEmpInfo:读取【翻页】通道 ip:{plcInfo.ip},port:{plcInfo.port},addr:{plcInfo.FyEmpReadAddr}数据为：{Newtonsoft.Json.JsonConvert.SerializeObject(retResult.result[0])}!");

                //写入数据ERP员工数据
                {
                    // Each employee page holds 10 ids, and page p covers item_no 10p-9 to 10p. For
                    // example, p=2 gives 11..20. Only a full page of 10 is written.
                    int startItemNum = retResult.result[0] * 10 - 9;
                    CMMLog.Debug($"WriteEmpInfo:翻页数据为：{startItemNum}!");

                    //查询员工表

                    List<ERPEmployeeTable> dataInfos = MongoDBSingleton.Instance.Find<ERPEmployeeTable>(Query.And(
                        Query.In("item_no", new List<BsonValue>{
                        startItemNum,
                        startItemNum+1,
                        startItemNum+2,
                        startItemNum+3,
                        startItemNum+4,
                        startItemNum+5,
                        startItemNum+6,
                        startItemNum+7,
                        startItemNum+8,
                        startItemNum+9,
                        })), "ERPEmployeeTable");

                    int count = dataInfos != null ? dataInfos.Count : 0;
                    CMMLog.Debug($"WriteEmpInfo:查询出ERP员工表数据数量为：{count}!备注：只有数量为10才会写入数据");

                    //查询到结果集
                    if (count == 10)
                    {
                        int num = 0;
                        //按顺序写入数据
                        dataInfos.ForEach(a =>
                        {
                            //写入员工信息
                            {
                                // Each employee takes 5 registers, holding up to 10 chars at two
                                // per register.
                                int addr = plcInfo.FyEmpWriteAddr + num * 5;
                                num++;

                                int[] data = new int[5];
                                // Only employee_id is sent. It fills indices 0-4 of the 5-element
                                // array.
                                HandleEmpInfo(a.employee_id, 0, 4, data);

                                CMMLog.Debug($"WriteEmpInfo:发送员工信息。序号：{a.item_no},ip:{plcInfo.ip},port:{plcInfo.port},写入起始地址:{addr},写入数据:{Newtonsoft.Json.JsonConvert.SerializeObject(data)}");

                                OITcpHelper.BaseResponseModel baseRes = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                                {
                                    addr = addr,
                                    host = plcInfo.ip,
                                    port = plcInfo.port,
                                    data = data
                                });

                                int empWriteResult = baseRes != null ? baseRes.errCode : 1;

                                CMMLog.Debug($"WriteEmpInfo:发送员工信息。序号：{a.item_no},写入结果：{empWriteResult}。ip:{plcInfo.ip},port:{plcInfo.port},写入起始地址:{addr},写入数据:{Newtonsoft.Json.JsonConvert.SerializeObject(data)}");
                            }

                        });
                    }
                }
            }
            catch (Exception ex)
            {
                CMMLog.Debug("WriteEmpInfo Error:" + ex.Message);
            }

            CMMLog.Debug("WriteEmpInfo:End!");
        }

        //员工编码
        public static void HandleEmpInfo(string empInfo, int startIndex, int endIndex, int[] num)
        {
            // Packs a text code into consecutive registers of num between startIndex and endIndex,
            // in place. It changes no other element.
            string content = empInfo;
            string fStr = "";
            int j = 0;
            // Two chars go into each register. An odd-length id gets a leading "0" so pairs line
            // up, and the first register is then overwritten with the first char alone. For
            // example, "12345" fills "01","23","45", and register startIndex is then replaced by
            // the value of "1".
            if (empInfo.Length % 2 != 0)
            {
                content = "0" + empInfo;
                fStr = empInfo.Substring(0, 1);
            }

            // n is the last register filled. With an empty string, n = startIndex-1, so the whole
            // range is zeroed. Input longer than 2*(endIndex-startIndex+1) chars writes past
            // endIndex. A null input throws.
            int n = startIndex -1 + content.Length / 2;
            for (int i = startIndex; i <= n; i++)
            {
                // Each two-char pair is passed to PLCControl.AsciiToTen, and the text it returns
                // is parsed as an int. If that text is not numeric, int.Parse throws.
                num[i] = int.Parse(PLCControl.AsciiToTen(content.Substring(j, 2)));
                j += 2;
            }
            if (!string.IsNullOrEmpty(fStr))
            {
                // This runs after the loop, so it replaces the register that held the padded pair
                // "0" plus the first char.
                num[startIndex] = int.Parse(PLCControl.AsciiToTen(fStr));
            }
            // The registers after the text up to endIndex are cleared, so shorter values leave no
            // leftovers from the previous page.
            for (int i = n+1; i <= endIndex; i++)
            {
                num[i] = 0;
            }
            CMMLog.Debug("WriteEmpInfo:物料信息处理-1。处理数据：" + empInfo + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(num));
        }

        //物料编码
        public static void HandleItemInfo(string itemInfo, int startIndex, int endIndex, int[] num)
        {
            // Same packing as HandleEmpInfo. WriteItemInfo uses it for the item code (registers
            // 30-49, up to 40 chars) and the unit (65-69, up to 10 chars). A null input throws.
            string content = itemInfo;
            string fStr = "";
            int j = 0;
            // The packing matches HandleEmpInfo: two chars per register, and an odd length is
            // padded with a leading "0" and then has the first register replaced by the first char
            // alone.
            if (itemInfo.Length % 2 != 0)
            {
                content = "0" + itemInfo;
                fStr = itemInfo.Substring(0, 1);
            }

            int n = startIndex - 1 + content.Length / 2;
            for (int i = startIndex; i <= n; i++)
            {
                num[i] = int.Parse(PLCControl.AsciiToTen(content.Substring(j, 2)));
                j += 2;
            }
            if (!string.IsNullOrEmpty(fStr))
            {
                num[startIndex] = int.Parse(PLCControl.AsciiToTen(fStr));
            }
            for (int i = n + 1; i <= endIndex; i++)
            {
                num[i] = 0;
            }

            CMMLog.Debug("WriteItemInfo:物料信息处理-1。处理数据：" + itemInfo + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(num));
        }

        public static void HandleItemInfoChina(string itemInfo, int startIndex, int endIndex, int[] num)
        {
            string content = itemInfo;
            int j = 0;

            // One char goes into each register, so non-ASCII names fit. The string must not be
            // longer than endIndex-startIndex+1, or it writes into the next field or past the
            // array. A null input throws.
            int n = startIndex - 1 + content.Length;
            for (int i = startIndex; i <= n; i++)
            {
                // Each char is converted on its own by AsciiHelper.ConvertToAscii. For example,
                // "AB" packed into 20..29 fills registers 20 and 21, and 22..29 are cleared. An
                // empty string clears the whole range.
                num[i] = AsciiHelper.ConvertToAscii(char.Parse(content.Substring(j, 1)));
                j += 1;
            }

            for (int i = n + 1; i <= endIndex; i++)
            {
                num[i] = 0;
            }

            CMMLog.Debug("WriteItemInfo:物料信息处理-1。处理数据：" + itemInfo + ",处理后数据：" + Newtonsoft.Json.JsonConvert.SerializeObject(num));
        }

        //员工编码
        public static string GetEmployeeId(int readAddr, string ip, int port)
        {
            // Reads two consecutive registers starting at readAddr. There is no try/catch here, so
            // read or parse failures reach the caller as exceptions.
            OITcpHelper.RegisterReadOutPutResult retResult = OITcpHelper.RegisterReadOutPut(new OITcpHelper.RegisterReadOutPutModel()
            {
                addr = readAddr,
                host = ip,
                port = port,
                dataNum = 2
            });

            // The two registers are joined as binary text and parsed in base 2, so result[0]
            // supplies the high-order digits of the id.
            return Convert.ToInt32(PLCControl.Completion(retResult.result[0]) + PLCControl.Completion(retResult.result[1]), 2).ToString();
        }


        /// <summary>
        /// Mongo row for one material. item_no is the key that both WriteItemInfo paging and the
        /// TCP frame slots look up, and s_dep keeps the two departments' rows apart in one
        /// collection.
        /// </summary>
        public class ERPItemTable
        {
            /// <summary>
            /// The id is stored as an ObjectId and left out of the written document while it still
            /// has its default value.
            /// </summary>
            [MongoDB.Bson.Serialization.Attributes.BsonId]
            [MongoDB.Bson.Serialization.Attributes.BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
            [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfDefault]
            public MongoDB.Bson.ObjectId _id { get; set; }
            public int item_no { get; set; }
            public string item_code { get; set; }
            public string item_name { get; set; }
            public string item_spec { get; set; }
            public string item_uom { get; set; }
            public string s_dep { get; set; }
            public DateTime dateTime { get; set; }
        }

        /// <summary>
        /// Mongo row for one employee. item_code holds the source FNumber and is the sync key.
        /// employee_id holds FStaffNumber and is the value sent to the controllers.
        /// </summary>
        public class ERPEmployeeTable
        {
            [MongoDB.Bson.Serialization.Attributes.BsonId]
            [MongoDB.Bson.Serialization.Attributes.BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
            [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfDefault]
            public MongoDB.Bson.ObjectId _id { get; set; }
            public int item_no { get; set; }
            public string item_code { get; set; }
            public string item_name { get; set; }
            public string employee_id { get; set; }
            public DateTime dateTime { get; set; }
        }

        /// <summary>
        /// One queued completion. timeStamp links the entry to a TimeCuoInfoCom record and must
        /// hold integer text.
        /// </summary>
        public class SendErpTaskInfoTable
        {
            [MongoDB.Bson.Serialization.Attributes.BsonId]
            [MongoDB.Bson.Serialization.Attributes.BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
            [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfDefault]
            public MongoDB.Bson.ObjectId _id { get; set; }
            public string taskNo { get; set; }
            public string timeStamp { get; set; }
            public DateTime dateTime { get; set; }
        }

        /// <summary>
        /// Login reply. This class reads only IsSuccessByAPI. The token itself comes from the
        /// static CooKie field.
        /// </summary>
        public class ERPGetLoginResModel
        {

            public string Message { get; set; }
            public string MessageCode { get; set; }
            public int LoginResultType { get; set; }
            public ERPGetLoginResContextModel Context { get; set; }

            public bool IsSuccessByAPI { get; set; }

            public class ERPGetLoginResContextModel
            {
                public string UserToken { get; set; }
            }

        }


        /// <summary>
        /// Envelope for the batch save request. Flags are serialized as the strings "true" and
        /// "false", and the empty System.Array values serialize as [].
        /// </summary>
        public class ERPBatchInfoModel
        {
            public string Creator { get; set; } = "";
            public System.Array NeedUpDateFields { get; set; } = new System.Array[0];
            public System.Array NeedReturnFields { get; set; } = new System.Array[0];
            public string IsDeleteEntry { get; set; } = "true";
            public string SubSystemId { get; set; } = "";
            public string IsVerifyBaseDataField { get; set; } = "false";
            public string IsEntryBatchFill { get; set; } = "true";
            public string ValidateFlag { get; set; } = "true";
            public string NumberSearch { get; set; } = "true";
            public string InterationFlags { get; set; } = "";
            public string IsAutoSubmitAndAudit { get; set; } = "false";
            public ModelModel Model { get; set; } = new ModelModel();

            public class ModelModel
            {
                public string FNumber { get; set; }
                /// <summary>
                /// FLOTID is sent as 0 on every request built here.
                /// </summary>
                public int FLOTID { get; set; } = 0;
                public FCreateOrgIdModel FCreateOrgId { get; set; } = new FCreateOrgIdModel();
                public FMaterialIDModel FMaterialID { get; set; } = new FMaterialIDModel();
                public FProduceDeptIDModel FProduceDeptID { get; set; } = new FProduceDeptIDModel();
                public string FInStockDate { get; set; }

                public class FCreateOrgIdModel
                {
                    public string FNumber { get; set; }
                }
                public class FMaterialIDModel
                {
                    public string FNumber { get; set; }
                }
                public class FProduceDeptIDModel
                {
                    public string FNumber { get; set; }
                }
            }
        }

        /// <summary>
        /// Same envelope as ERPBatchInfoModel around a barcode record. FID is sent as 0.
        /// </summary>
        public class ERPBarCodeInfoModel
        {
            public string Creator { get; set; } = "";
            public System.Array NeedUpDateFields { get; set; } = new System.Array[0];
            public System.Array NeedReturnFields { get; set; } = new System.Array[0];
            public string IsDeleteEntry { get; set; } = "true";
            public string SubSystemId { get; set; } = "";
            public string IsVerifyBaseDataField { get; set; } = "false";
            public string IsEntryBatchFill { get; set; } = "true";
            public string ValidateFlag { get; set; } = "true";
            public string NumberSearch { get; set; } = "true";
            public string InterationFlags { get; set; } = "";
            public string IsAutoSubmitAndAudit { get; set; } = "false";
            public ModelModel Model { get; set; } = new ModelModel();

            public class ModelModel
            {
                public string FBarCode { get; set; }
                public int FID { get; set; } = 0;

                public FBarCodeRuleModel FBarCodeRule { get; set; } = new FBarCodeRuleModel();
                public FMaterialIDModel FMaterialID { get; set; } = new FMaterialIDModel();
                public F_JY_CZZModel F_JY_CZZ { get; set; } = new F_JY_CZZModel();
                public FCreateOrgIdModel FCreateOrgId { get; set; } = new FCreateOrgIdModel();
                public FLotModel FLot { get; set; } = new FLotModel();
                public FUnitIdModel FUnitId { get; set; } = new FUnitIdModel();
                public int FQty { get; set; }
                public FStockIdModel FStockId { get; set; } = new FStockIdModel();
                public FDeptIdModel FDeptId { get; set; } = new FDeptIdModel();
                public string FBillDate { get; set; }

                public class FBarCodeRuleModel
                {
                    public string FNumber { get; set; }
                }
                public class FMaterialIDModel
                {
                    public string FNumber { get; set; }
                }
                public class F_JY_CZZModel
                {
                    public string FNumber { get; set; }
                }
                public class FCreateOrgIdModel
                {
                    public string FNumber { get; set; }
                }
                public class FLotModel
                {
                    public string FNumber { get; set; }
                }
                public class FUnitIdModel
                {
                    public string FNumber { get; set; }
                }

                public class FStockIdModel
                {
                    public string FNumber { get; set; }
                }
                public class FDeptIdModel
                {
                    public string FNumber { get; set; }
                }
            }
        }
        /// <summary>
        /// Reply shape for both uploads. Only Result.ResponseStatus.IsSuccess decides the outcome,
        /// and MsgCode is not read here.
        /// </summary>
        public class ERPResModel
        {
            public ResultModel Result { get; set; }

            public class ResultModel
            {
                public ResponseStatusModel ResponseStatus { get; set; }


                public class ResponseStatusModel
                {
                    public bool IsSuccess { get; set; }

                    public int MsgCode { get; set; }

                }
            }
        }

        /// <summary>
        /// ERPGetLogin reads this after the login post. It must be non-empty at that point for a
        /// token to be returned.
        /// </summary>
        public static string CooKie = "";

        /// <summary>
        /// WMS reply for the slot-state query. Success gates the register write, and Data lists one
        /// entry per slot.
        /// </summary>
        public class WMSCheckLocResponseModel
        {
            public int Status { get; set; }
            public string Code { get; set; }
            public string Msg { get; set; }
            public int AffectedRows { get; set; }
            public bool Success { get; set; }
            public List<LocInfo> Data { get; set; }
        }

        /// <summary>
        /// PlcCode must be numeric text from 1 to 66, because insertLocInfo uses it as a one-based
        /// slot index.
        /// </summary>
        public class LocInfo
        {
            public string StockArea { get; set; }
            public string LocationCode { get; set; }
            public string UseState { get; set; }

            public string PlcCode { get; set; }
        }

        public class WMSCheckLocModel
        {
            public string StockArea { get; set; }
        }

        private static WebApiHelper helper = new WebApiHelper();
        /// <summary>
        /// Syncs the SQL materials for dep G02000501 and org "02" into ERPItemTable, then pushes a
        /// frame to the TN1 controller if anything was added or changed.
        /// </summary>
        internal static void insertMidTable()
        {
            SqlSugar.SqlSugarClient db = new SqlHelper<object>().GetInstance();

            bool flag = false;

            List<T_JY_MATERIALSync> lists = db.Queryable<T_JY_MATERIALSync>().Where(a => a.FWorkShopNumber == "G02000501" && a.FUseOrgNumber =="02").ToList();

            // When the SQL side returns no rows, Mongo is left untouched and no frame is sent.
            if (lists.Count > 0)
            {
            
                List<ERPItemTable> items = MongoDBSingleton.Instance.Find<ERPItemTable>(Query.EQ("s_dep", "G02000501"), "ERPItemTable");

                // If the counts differ, records for this dep are removed before the per-material
                // sync below.
                if (items.Count != lists.Count)
                {
                    // After this clear, every source row is inserted again with new numbers. For
                    // example, if the other dep's rows go up to 30, three rows here become 31, 32
                    // and 33.
                    MongoDBSingleton.Instance.Remove<ERPItemTable>(Query.EQ("s_dep", "G02000501"), RemoveFlags.None);
                }

                foreach (var item in lists)
                {
                    // The lookup by code is limited to this dep.
                    ERPItemTable existing = MongoDBSingleton.Instance.FindOne<ERPItemTable>(Query.And(Query.EQ("item_code", item.FNumber), Query.EQ("s_dep", "G02000501")), "ERPItemTable");

                    if (existing == null)
                    {
                        CMMLog.Info("中间表【ERPItemTable】未查询到数据，物料编码：" + item.FNumber);
      
                        // New records are numbered one past the highest item_no in the whole
                        // collection, or 1 if the collection is empty. Numbers are therefore
                        // unique across deps but not contiguous within one.
                        int no = 1;

                        List<ERPItemTable> tables = MongoDBSingleton.Instance.FindAll<ERPItemTable>("ERPItemTable");

                        if (tables.Count > 0)
                        {
                            // Taking the highest item_no over the whole collection, not just this
                            // dep, is what makes the numbering shared between deps.
                            ERPItemTable table = tables.OrderByDescending(it => it.item_no).First();

                            if (table != null)
                                no = table.item_no + 1;
                        }

                        CMMLog.Info($"获取插入序号：{no}");

                        // s_dep comes from FWorkShopNumber, which the SQL filter has already fixed
                        // to G02000501.
                        MongoDBSingleton.Instance.Insert(new ERPItemTable()
                        {
                            item_no = no,
                            item_code = item.FNumber,
                            item_name = item.FName,
                            item_spec = item.FSpecification,
                            item_uom = item.FStoreUnit,
                            s_dep = item.FWorkShopNumber,
                            dateTime = DateTime.Now
                        }, "ERPItemTable");
                        flag = true;
                    }
                    else
                    {
                        // Only name, spec or unit changes trigger an update and a push.
                        if (existing.item_name != item.FName || existing.item_spec != item.FSpecification || existing.item_uom != item.FStoreUnit)
                        {

                            // The update matches on code plus dep, so a row with the same code in
                            // the other dep is not touched.
                            IMongoQuery query = Query.And(Query.EQ("item_code", item.FNumber), Query.EQ("s_dep", "G02000501"));
                            UpdateBuilder update = Update
                                .Set("item_name", item.FName)
                                .Set("item_spec", item.FSpecification)
                                .Set("item_uom", item.FStoreUnit)
                                .Set("dateTime", DateTime.Now);
                            MongoDBSingleton.Instance.Update<ERPItemTable>(query, update, "ERPItemTable");
                            flag = true;
                        }
                    }

                }
            }

            // The controller is sent a frame only when something was inserted or changed.
            if (flag)
            {
                // Passing true sends the frame to Settings.InfoIpTN1.
                if (!WriteEmpAndItemInfoTwo("G02000501", true))
                {
                    // When the push fails, this dep's items are cleared. The next run then
                    // re-inserts them all, sets flag, and tries the push again.
                    MongoDBSingleton.Instance.Remove<ERPItemTable>(Query.EQ("s_dep", "G02000501"), RemoveFlags.None);
                }
            }
        }



        internal static void insertLocInfo()
        {
            // Looks up the configured WMS device. Its WebUrl is the base for the slot-state
            // endpoint.
            HardwareAccessObject wms = HardwareAccessHelper.Instance.GetEquipmentsHAO("WMS");

            try
            {
                //wareInfo 
                Settings.wareInfo wareInfo = Settings.GetwareInfoList().Where(x => x.wareName == "三元车间" && x.enable == 1).FirstOrDefault();

                //遍历库区，查询库区内货位的状态
                if (wareInfo != null)
                {
                    //根据PLC加载后的下标，求出报告wms写入数据
                    string wmsURL = wms.WebUrl + "GlmSecAreaLoacState";

                    WMSCheckLocModel tempModel = new WMSCheckLocModel();
                    // The stock area in the request is fixed at "CK001".
                    tempModel.StockArea = "CK001";

                    string paramData = JsonConvert.SerializeObject(tempModel);
                    CMMLog.Info("insertLocInfo:【调用wms获取货位状态】:发送数据：" + JsonConvert.SerializeObject(paramData));
                    // Backslashes are stripped from the reply before it is parsed as JSON.
                    string strResult = helper.WebPost(wmsURL, paramData, "", "", "application/json").Replace("\\", "").Trim();
                    CMMLog.Info("insertLocInfo:【调用wms获取货位状态】:接收数据：" + strResult);



                    if (!string.IsNullOrEmpty(strResult))
                    {



                        WMSCheckLocResponseModel resLoc = JsonConvert.DeserializeObject<WMSCheckLocResponseModel>(strResult);
                     
                        // When Success is false, nothing is written, and the controller keeps its
                        // previous slot states.
                        if (resLoc.Success)
                        {

                            CMMLog.Info("insertLocInfo:【调用wms获取货位状态】成功！返回结果=" + resLoc.Success.ToString() + ";调用WebUrl=" + wmsURL + ";输入参数=" + paramData);
                            // There are 66 slots, indexed by PlcCode-1. A PlcCode outside 1..66 or
                            // a non-numeric one throws, is caught, and nothing is written. Slots
                            // missing from the reply stay 0, and any state other than "满" is 0.
                            int[] array = new int[66];
                            resLoc.Data.ForEach(a =>
                            {
                                int b = a.UseState == "满" ? 1 : 0;
                                int index = int.Parse(a.PlcCode) - 1;
                                // If the reply repeats a PlcCode, the last entry for it wins.
                                array[index] = b;
                            });

                            CMMLog.Info("insertLocInfo:写入数据"+JsonConvert.SerializeObject(array));

                            // The 66 values occupy writeAddr+70 through writeAddr+135. For
                            // example, writeAddr 100 covers 170..235.
                            OITcpHelper.BaseResponseModel baseRes = OITcpHelper.RegisterWriteOutPutMulti(new OITcpHelper.RegisterWriteOutPutModelMulti()
                            {
                                addr = wareInfo.writeAddr + 70,
                                host = wareInfo.ip,
                                port = wareInfo.port,
                                data = array
                            });

                            CMMLog.Info($"insertLocInfo:在通道{wareInfo.writeAddr + 70}中写入{JsonConvert.SerializeObject(array)}，ip：{wareInfo.ip}，端口：{wareInfo.port}");
                        }

                    }
                }
                else
                {
                    CMMLog.Info("三元车间未配置");
                }
            }
            catch (Exception ex)
            {
                CMMLog.Info("insertLocInfo err:" + ex.Message);
            }




        }

        /// <summary>
        /// Same material sync as insertMidTable for dep G02001106, followed by a full employee
        /// sync. Material or employee changes push a frame to the Com controller, and employee
        /// changes also push to TN1.
        /// </summary>
        internal static void insertMidTableTwo()
        {
            SqlSugar.SqlSugarClient db = new SqlHelper<object>().GetInstance();

            bool flag = false;

            bool aloneItemEmp = false;

            List<T_JY_MATERIALSync> lists = db.Queryable<T_JY_MATERIALSync>().Where(a => a.FWorkShopNumber == "G02001106" && a.FUseOrgNumber == "02").ToList();

            if (lists.Count > 0)
            {

                List<ERPItemTable> items = MongoDBSingleton.Instance.Find<ERPItemTable>(Query.EQ("s_dep", "G02001106"), "ERPItemTable");

                if (items.Count != lists.Count)
                {
                    MongoDBSingleton.Instance.Remove<ERPItemTable>(Query.EQ("s_dep", "G02001106"), RemoveFlags.None);
                }

                foreach (var item in lists)
                {
                    // As in the first sync, this lookup is limited to this dep.
                    ERPItemTable existing = MongoDBSingleton.Instance.FindOne<ERPItemTable>(Query.And(Query.EQ("item_code", item.FNumber), Query.EQ("s_dep", "G02001106")), "ERPItemTable");

                    if (existing == null)
                    {
                        CMMLog.Info("中间表【ERPItemTable】未查询到数据，物料编码：" + item.FNumber);

                        int no = 1;

                        List<ERPItemTable> tables = MongoDBSingleton.Instance.FindAll<ERPItemTable>("ERPItemTable");

                        if (tables.Count > 0)
                        {
                            ERPItemTable table = tables.OrderByDescending(it => it.item_no).First();

                            if (table != null)
                                no = table.item_no + 1;
                        }

                        CMMLog.Info($"获取插入序号：{no}");

                        MongoDBSingleton.Instance.Insert(new ERPItemTable()
                        {
                            item_no = no,
                            item_code = item.FNumber,
                            item_name = item.FName,
                            item_spec = item.FSpecification,
                            item_uom = item.FStoreUnit,
                            s_dep = item.FWorkShopNumber,
                            dateTime = DateTime.Now
                        }, "ERPItemTable");
                        flag = true;
                    }
                    else
                    {
                        if (existing.item_name != item.FName || existing.item_spec != item.FSpecification || existing.item_uom != item.FStoreUnit)
                        {

                            IMongoQuery query = Query.And(Query.EQ("item_code", item.FNumber), Query.EQ("s_dep", "G02001106"));
                            UpdateBuilder update = Update
                                .Set("item_name", item.FName)
                                .Set("item_spec", item.FSpecification)
                                .Set("item_uom", item.FStoreUnit)
                                .Set("dateTime", DateTime.Now);
                            MongoDBSingleton.Instance.Update<ERPItemTable>(query, update, "ERPItemTable");
                            flag = true;
                        }
                    }

                }
            }

            // Employees are read with no filter. One employee collection serves both departments.
            List<T_JY_EMPINFOSync> empinfos = db.Queryable<T_JY_EMPINFOSync>().ToList();

            if (empinfos.Count > 0)
            {

                List<ERPEmployeeTable> tables = MongoDBSingleton.Instance.FindAll<ERPEmployeeTable>();

                // If the counts differ, the whole employee collection is cleared and rebuilt by
                // the loop below.
                if (tables.Count != empinfos.Count)
                {
                    // After the clear, the loop numbers every employee from 1 in source order. For
                    // example, three source rows become item_no 1, 2 and 3.
                    MongoDBSingleton.Instance.RemoveAll<ERPEmployeeTable>("ERPEmployeeTable");
                }

                foreach (var item in empinfos)
                {
                    // Employees are matched by item_code alone, with no dep condition.
                    ERPEmployeeTable existing = MongoDBSingleton.Instance.FindOne<ERPEmployeeTable>(Query.EQ("item_code", item.FNumber), "ERPEmployeeTable");

                    if (existing == null)
                    {

                        CMMLog.Info("中间表【ERPEmployeeTable】未查询到数据，物料编码：" + item.FNumber);

                        int no = 1;

                        List<ERPEmployeeTable> queryData = MongoDBSingleton.Instance.FindAll<ERPEmployeeTable>("ERPEmployeeTable");

                        if (queryData.Count > 0)
                        {
                            ERPEmployeeTable table = queryData.OrderByDescending(it => it.item_no).First();

                            if (table != null)
                                no = table.item_no + 1;
                        }

                        CMMLog.Info($"获取插入序号：{no}");

                        MongoDBSingleton.Instance.Insert(new ERPEmployeeTable()
                        {
                            item_no = no,
                            item_code = item.FNumber,
                            item_name = item.FName,
                            employee_id = item.FStaffNumber,
                            dateTime = DateTime.Now
                        }, "ERPEmployeeTable");
                        flag = true;
                        // Only employee changes set this flag. Material changes here push only to
                        // the Com controller.
                        aloneItemEmp = true;
                    }
                    else
                    {

                        // Only an id change triggers an update. A name change alone is not
                        // written.
                        if (existing.employee_id != item.FStaffNumber)
                        {

                            IMongoQuery query = Query.EQ("item_code", item.FNumber);
                            UpdateBuilder update = Update
                                .Set("item_name", item.FName)
                                .Set("employee_id", item.FStaffNumber)
                                .Set("dateTime", DateTime.Now);
                            MongoDBSingleton.Instance.Update<ERPEmployeeTable>(query, update, "ERPEmployeeTable");
                            flag = true;
                            aloneItemEmp = true;
                        }
                    }

                }
            }

            if (flag)
            {
                // On failure, both this dep's items and all employees are cleared. The next run
                // then re-inserts both, sets both flags, and retries both pushes.
                if (!WriteEmpAndItemInfoTwo("G02001106", false))
                {
                    MongoDBSingleton.Instance.Remove<ERPItemTable>(Query.EQ("s_dep", "G02001106"), RemoveFlags.None);
                    MongoDBSingleton.Instance.RemoveAll<ERPEmployeeTable>("ERPEmployeeTable");
                }
            }

            // Employee changes are also pushed to the other controller, because both frames carry
            // the shared employee block.
            if (aloneItemEmp)
            {
                if (!WriteEmpAndItemInfoTwo("G02000501", true))
                {
                    MongoDBSingleton.Instance.Remove<ERPItemTable>(Query.EQ("s_dep", "G02000501"), RemoveFlags.None);
                    MongoDBSingleton.Instance.RemoveAll<ERPEmployeeTable>("ERPEmployeeTable");
                }
            }
        }
        // TN1 :true G02000501,com false G02001106
        internal static bool WriteEmpAndItemInfoTwo(string dep, bool toTN1)
        {
            // client is declared outside the try so the finally block can close it. If
            // construction itself throws, it stays null.
            TcpClient client = null;
            try
            {
                // The flag picks which controller receives the frame, following the pairing in the
                // comment above.
                client = toTN1 ? new TcpClient(Settings.InfoIpTN1, Settings.InfoPort) : new TcpClient(Settings.InfoIpCom, Settings.InfoPort);
                CMMLog.Info("WriteEmpAndItemInfoTwo 已连接到服务器");

                // 获取流对象以进行读写
                NetworkStream stream = client.GetStream();

                List<byte> buffer = new List<byte>();
                Encoding gb2312 = Encoding.GetEncoding("GB2312");

                // The frame is always 6000 bytes: 100 employee slots of 10 bytes (1000 bytes),
                // then 50 item slots of 100 bytes (5000 bytes). A missing record becomes a
                // zero-filled slot, so every record keeps a fixed offset.
                for (int i = 0; i < 150; i++)
                {
                    // Employee slot i holds item_no i+1 at byte offset 10*i. For example, item_no
                    // 1 sits at offset 0 and item_no 100 at offset 990.
                    if (i < 100)
                    {
                        // Employee slots use item_no 1..100 and are not filtered by dep, so both
                        // controllers get the same employee block.
                        ERPEmployeeTable info = MongoDBSingleton.Instance.FindOne<ERPEmployeeTable>(Query.EQ("item_no", i + 1), "ERPEmployeeTable");
                        if (info != null && !string.IsNullOrEmpty(info.employee_id))
                        {
                            // Each id is encoded as GB2312 bytes. ASCII digits take one byte each,
                            // so a 10-digit id fills its slot exactly.
                            byte[] infoBytes = gb2312.GetBytes(info.employee_id);
                            byte[] newBytes = new byte[10];
                            // Ids longer than 10 bytes are cut. Shorter ones are padded with zero
                            // bytes.
                            Array.Copy(infoBytes, 0, newBytes, 0, Math.Min(infoBytes.Length, 10));
                            buffer.AddRange(newBytes);
                        }
                        else
                        {
                            buffer.AddRange(new byte[10]);
                        }
                    }
                    else
                    {
                        // Item slots are looked up by item_no 1..50 within dep. Numbers are
                        // assigned across the whole collection, so a dep's records numbered above
                        // 50 are never sent.
                        int startNo = i - 99;
                        // For example, i=100 gives item_no 1 at offset 1000, and i=149 gives
                        // item_no 50 at offset 5900. Building a frame takes 150 single-document
                        // queries.
                        ERPItemTable itemInfo = MongoDBSingleton.Instance.FindOne<ERPItemTable>(Query.And(Query.EQ("item_no", startNo), Query.EQ("s_dep", dep)), "ERPItemTable");
                        if (itemInfo != null)
                        {
                            // The item slot layout is spec 20 bytes UTF-16BE (10 chars), code 40
                            // bytes GB2312, name 30 bytes UTF-16BE (15 chars), and unit 10 bytes
                            // GB2312. That adds up to 100 bytes, matching the empty slot below.
                            buffer.AddRange(getBuff(itemInfo.item_spec, 20, 2));
                            buffer.AddRange(getBuff(itemInfo.item_code, 40, 1));
                            buffer.AddRange(getBuff(itemInfo.item_name, 30, 2));
                            buffer.AddRange(getBuff(itemInfo.item_uom, 10, 1));

                        }
                        else
                        {
                            buffer.AddRange(new byte[100]);
                        }
                    }
                }

                byte[] data = buffer.ToArray();

                // 写入消息
                stream.Write(data, 0, data.Length);

                string ip = "";
                if (toTN1)
                {
                    ip = Settings.InfoIpTN1;
                }
                else
                {
                    ip = Settings.InfoIpCom;
                }
                // Json.NET serializes a byte array as a base64 string, so the log holds the frame
                // in base64.
                CMMLog.Info("WriteEmpAndItemInfoTwo：ip:" + ip + Newtonsoft.Json.JsonConvert.SerializeObject(data));

                // True means only that the bytes were written to the stream. No reply is read, so
                // callers treat it as delivered.
                return true;
            }
            catch (Exception ex)
            {
                CMMLog.Info("WriteEmpAndItemInfoTwo err:" + ex.Message);
                return false;
            }
            finally
            {
                // The connection is closed on both paths as soon as the write or the failure is
                // done.
                client?.Close();
            }
        }


        /// <summary>
        /// The encodingType flag picks the encoding: 1 is GB2312, 2 is UTF-16 big-endian, 3 is UTF-16
        /// little-endian. The output is always exactly length bytes, zero-padded or cut, and a cut can
        /// split a multi-byte character. A null value throws.
        /// </summary>
        internal static byte[] getBuff(string value, int length, int encodingType)
        {
            // GB2312 is the default. Any encodingType other than 2 or 3, not just 1, keeps it. For
            // example, "ab" with type 2 and length 20 gives 00 61 00 62 followed by 16 zero bytes.
            byte[] valueBytes = Encoding.GetEncoding("GB2312").GetBytes(value);
            // 16进制
            if (encodingType == 2)
                valueBytes = Encoding.BigEndianUnicode.GetBytes(value);

            if (encodingType == 3)
                valueBytes = Encoding.Unicode.GetBytes(value);

            byte[] newBytes = new byte[length];
            Array.Copy(valueBytes, 0, newBytes, 0, Math.Min(valueBytes.Length, length));

            return newBytes;
        }


        /// <summary>
        /// One tray weighing. weight is filled by packageInfo. weight2 and weightDifference stay
        /// empty until updatePackageInfo records the reweigh.
        /// </summary>
        public class packageInfoModel
        {
            [MongoDB.Bson.Serialization.Attributes.BsonId]
            [MongoDB.Bson.Serialization.Attributes.BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
            [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfDefault]
            public MongoDB.Bson.ObjectId _id { get; set; }

            public string wareCode { get; set; }

            public string machineNo { get; set; } = "";

            public string trayCode { get; set; } = "";

            public string batchNo { get; set; } = "";

            public string time { get; set; } = "";

            public string weight { get; set; } = "";

            public string weight2 { get; set; } = "";

            public string weightDifference { get; set; } = "";
        }

        /// <summary>
        /// Static switch shared by both packaging methods. It starts at "1", so recording is on
        /// unless something changes it.
        /// </summary>
        public static string packageCont = "1";
        /// <summary>
        /// Inserts a record with weight2 left empty, which is the marker updatePackageInfo searches
        /// for. ware is stored as text in wareCode.
        /// </summary>
        public static void packageInfo(string machineNo, string trayCode, string lotNo, string oneTrayWeight, int ware)
        {
            // packageCont "1" turns weight recording on. Any other value makes both packaging
            // methods do nothing.
            if (packageCont == "1")
            {
                try
                {
                    MongoDBSingleton.Instance.Insert(new packageInfoModel()
                    {
                        machineNo = machineNo,
                        trayCode = trayCode,
                        batchNo = lotNo,
                        time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        weight = oneTrayWeight,
                        wareCode = ware.ToString(),
                    }, "packageInfoModel");
                }
                catch (Exception ex)
                {
                    CMMLog.Error("packageInfo Error:" + ex.Message);
                }
            }
        }

        public static void updatePackageInfo(string machineNo, string trayCode, int[] result)
        {
            // result must have at least 21 elements, because indices 19 and 20 hold the reweigh
            // value.
            if (packageCont == "1")
            {
                try
                {
                    // Only records not yet reweighed are candidates.
                    List<packageInfoModel> lists = MongoDBSingleton.Instance.Find<packageInfoModel>(Query.And(Query.EQ("machineNo", machineNo), Query.EQ("trayCode", trayCode), Query.EQ("weight2", "")), "packageInfoModel");

                    if (lists.Count > 0)
                    {
                        // The time format yyyy-MM-dd HH:mm:ss sorts as text in time order, so this
                        // picks the newest unweighed record.
                        packageInfoModel model = lists.OrderByDescending(a => a.time).First();
                        if (model != null)
                        {
                            CMMLog.Debug("updatePackageInfo:"+ model.machineNo + ",trayCode:"+ model.trayCode +",weight:"+model.weight);
                            // The weight comes from two registers joined as binary text, in
                            // hundredths. For example, a combined value of 12345 gives 123.45.
                            double weight = (Convert.ToInt32(PLCControl.Completion(result[19]) + PLCControl.Completion(result[20]), 2)) / 100.0;
                            string fuchengWeight = weight.ToString(); //复称重量
                            CMMLog.Debug($"updatePackageInfo:原始复称重量数据：{result[19]},{result[20]};转换后复称重量数据：{fuchengWeight}");
                            // The stored weight string is parsed here. An empty or non-numeric
                            // weight throws and is logged by the catch, leaving the record
                            // unchanged.
                            string weightDifference = (Math.Round(double.Parse(model.weight) - weight, 2)).ToString();//复称称重误差，转换成保留两位小数的数据

                            // Matching on time and on weight2 == "" means only that one record is
                            // updated, and each record gets its reweigh once.
                            MongoDBSingleton.Instance.Update<packageInfoModel>(Query.And(Query.EQ("machineNo", machineNo), Query.EQ("time", model.time), Query.EQ("trayCode", model.trayCode), Query.EQ("weight2", "")),
                                    Update.Set("weight2", fuchengWeight).Set("weightDifference", weightDifference));
                        }
                        else
                        {
                            CMMLog.Debug("数据查询失败");
                        }
                    }
                    else
                    {
                        CMMLog.Debug("updatePackageInfo:packageInfoModel未找到数据，machineNo:"+ machineNo + ",trayCode:"+ trayCode);
                    }
                }
                catch (Exception ex)
                {
                    CMMLog.Error("updatePackageInfo Error:" + ex.Message);
                }
            }
        }


    }
}
