/*
 * Fetches packing-machine and timestamp records from MES over HTTP and copies them into MongoDB
 * collections. GetPackingMachineInfo posts a request built from a machine location to the
 * configured MES URL. It checks that the reply names the same machine, and inserts a MachineInfo
 * record only when none exists for it. TimeCuo queries one of two timestamp URLs and picks the
 * entry whose timeStamp matches the request. It trims a leading zero from two codes, inserts or
 * updates a TimeCuoInfoCom record keyed by packing machine number, then sets that record's bag
 * number according to isFold. Both methods share one WebApiHelper and URLs read once from
 * Settings, and TimeCuo also writes the static total and the caller's deviceNo.
 */
using Bridedex.obroMex.Common;
using Bridedex.obroMex.MData;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// MES接口工具
    /// </summary>

    public class MESHelper
        {
        /// <summary>
        /// Static initializers run once, when the type is first used, so later changes to Settings
        /// are not seen by these three URLs.
        /// </summary>
        static string mesurl = Settings.MESUrl;
        static string timeurl = Settings.TimeCuo;
        static string timeurl2 = Settings.TimeCuo1;

        /// <summary>
        /// A single helper instance serves every call from both methods.
        /// </summary>
        static WebApiHelper helper = new WebApiHelper();

        /// <summary>
        /// 根据固定包装机号从MES获取相关信息。
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        internal static MachineInfoCache GetPackingMachineInfo(string location)
        {
            // Default result. All its fields are null, and it is returned unchanged when the reply
            // is empty, fails to deserialize to an object, or names another machine, so this
            // method never returns null.
            MachineInfoCache pkInfoCache = new MachineInfoCache();
            MesRequest<string> eCache = new MesRequest<string>(location);

            // Nothing in this method catches exceptions, so failures from the post or either
            // deserialization reach the caller.
            CMMLog.Info("向MES发送数据" + JsonConvert.SerializeObject(eCache)+",接口地址为："+mesurl);
            string receivedMsg = helper.WebPost(mesurl, JsonConvert.SerializeObject(eCache), "", "", "application/json");
            // A null or empty reply skips all database work and falls through to the empty default
            // result.
            if (!string.IsNullOrEmpty(receivedMsg))
            {
                // The untyped DeserializeObject only produces a JSON token for the log line, but
                // it already throws on malformed JSON before the typed parse below.
                CMMLog.Info(string.Format("MES获取到数据:{0}", JsonConvert.DeserializeObject(receivedMsg)));
                MachineInfoCache pkInfo = JsonConvert.DeserializeObject<MachineInfoCache>(receivedMsg);
                if (pkInfo != null)
                {
                    // String == is an exact, case-sensitive ordinal comparison. For example,
                    // location "A01" does not match a reply carrying "a01", and that reply is only
                    // logged.
                    if (location == pkInfo.machineNo)
                    {
                        CMMLog.Info(string.Format("转换后MES数据{0}",pkInfo));
                        // Looks up an existing row in the "MachineInfo" collection by the machine
                        // number MES returned, which at this point equals location.
                        MachineInfo info = MongoDBSingleton.Instance.FindOne<MachineInfo>(Query.EQ("machineNo", pkInfo.machineNo), "MachineInfo");
                        if (info == null)
                        {
                            // Only the seven fields MES supplies are copied. Every other
                            // MachineInfo member keeps its class default, such as "0" strings,
                            // occupy "1", packNg 1, and modify left at default(DateTime).
                            MongoDBSingleton.Instance.Insert<MachineInfo>(new MachineInfo()
                            {
                                machineNo = pkInfo.machineNo,
                                lotNo = pkInfo.lotNo,
                                bagNo = pkInfo.bagNo,
                                productType = pkInfo.productType,
                                palletLayers = pkInfo.palletLayers,
                                materialCode = pkInfo.materialCode,
                                overlappingLayers = pkInfo.overlappingLayers

                            });
                        }
                        else
                        {
                            // An existing row is not overwritten or merged. The new MES data is
                            // only logged, yet it is still returned to the caller below.
                            CMMLog.Info("当前<MachineInfo>中间表有当前包装机点位的信息存在，请检查MST主表是否有任务正在执行！");
                            Console.WriteLine("当前<MachineInfo>中间表有当前包装机点位的信息存在，请检查MST主表是否有任务正在执行！");
                        }
                        CMMLog.Info("MES接口传输数据信息：machineNo:" + pkInfo.machineNo + ",lotNo:" + pkInfo.lotNo + ",bagNo:" + pkInfo.bagNo + ",productType:" + pkInfo.productType + ",materialCode:" + pkInfo.materialCode + ",overlappingLayers:" + pkInfo.overlappingLayers);
                        Console.WriteLine("MES接口传输数据信息：machineNo:" + pkInfo.machineNo + ",lotNo:" + pkInfo.lotNo + ",bagNo:" + pkInfo.bagNo + ",productType:" + pkInfo.productType + ",materialCode:" + pkInfo.materialCode + ",overlappingLayers:" + pkInfo.overlappingLayers);
                        // The MES reply becomes the result only on a machine-number match, whether
                        // or not a row was inserted.
                        pkInfoCache = pkInfo;
                    }
                    else
                        CMMLog.Info("MES传输的包装机号与当前包装机号不符合：当前包装机号："+location+",MES传输的包装机号："+pkInfo.machineNo);
                }
                else
                {
                    CMMLog.Info(string.Format("MES接口：Json返回数据为空值！接受的数据为：{0}",pkInfo));
                }
            }
            else
            {
                CMMLog.Info("MES接口：返回数据为空值！接受的数据为："+receivedMsg);
            }
            return pkInfoCache;
        }

        /// <summary>
        /// 获取MES时间戳对象
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="deviceType"></param>
        /// <param name="deviceNo"></param>
        /// <returns></returns>
        internal static TimeChuoInfo TimeCuo(string timeStamp, string deviceType, ref string deviceNo)
        {
            // Starting value. If an exception is thrown before the success path assigns info, the
            // catch leaves this empty object as the return value.
            TimeChuoInfo info = new TimeChuoInfo();
            MesRequest<string> request = new MesRequest<string>(timeStamp);

            // A deviceType of exactly "29" selects the second timestamp URL. Any other value,
            // including null, uses the first.
            string url = deviceType == "29" ? timeurl2 : timeurl;

            CMMLog.Info("TimeCuo-01:SendMsg:" + JsonConvert.SerializeObject(request)+",url:"+ url);
            // The timestamp is appended to the URL without escaping, so it must already be
            // URL-safe. The serialized request is only logged and is never sent.
            string receivedMsg = helper.WebGet(url + "?timeStamp=" + timeStamp);

            // Serializing a string wraps it in quotes and escapes it, so the log shows the raw
            // reply as a JSON string literal.
            CMMLog.Info("TimeCuo-02:ReqMsg:" + JsonConvert.SerializeObject(receivedMsg)+",url:" + url);

            try
            {
                if (!string.IsNullOrEmpty(receivedMsg))
                {
                    // The numbered "time" markers show in the log how far processing got before
                    // any exception.
                    CMMLog.Info("time 02");
                    TimeChuoInfo timeInfo = JsonConvert.DeserializeObject<TimeChuoInfo>(receivedMsg);
                    if (timeInfo != null)
                    {
                        CMMLog.Info("time 03");
                        // int.Parse(timeStamp) runs once for each element compared. A non-numeric
                        // timestamp therefore throws a FormatException only when data has entries,
                        // and the catch below logs it. A null data list also throws and is caught.
                        var time = timeInfo.data.Where(a => a.timeStamp == int.Parse(timeStamp)).FirstOrDefault();
                        CMMLog.Info("需要处理的参数：" + JsonConvert.SerializeObject(time));
                        // Processing needs both a matching entry and a reply count of exactly 1.
                        // Otherwise info becomes null and deviceNo is left as the caller passed
                        // it.
                        if (time != null && timeInfo.count == 1)
                        {
                            CMMLog.Info("time 04");
                            // The static total is set from the matched entry before any database
                            // write, so it changes even if a later step throws.
                            total = time.totalCount;{

                                // Drops one leading "0" only from an even-length value. For
                                // example, "0123" becomes "123", while "012" (odd length) stays as
                                // is. The length test runs before Substring, so an empty string is
                                // skipped without throwing.
                                if (time.batchNumber.Length % 2 == 0 && time.batchNumber.Length > 1 && time.batchNumber.Substring(0, 1) == "0")
                                    time.batchNumber = time.batchNumber.Substring(1, time.batchNumber.Length - 1);
                               
                                // Same trimming for productModel. Note that the stored
                                // productModel field below is filled from materialCode, so this
                                // trimmed value only reaches the log line further down.
                                if (time.productModel.Length % 2 == 0 && time.productModel.Length > 1 && time.productModel.Substring(0, 1) == "0")
                                    time.productModel = time.productModel.Substring(1, time.productModel.Length - 1);
                            }
                            CMMLog.Info("time 05");

                            {
                                // Finds the record for this packing machine by
                                // packingMachineNumber_1. This lookup-then-insert is what keeps
                                // one record per machine number here.
                                TimeCuoInfoCom cominfo = MongoDBSingleton.Instance.FindOne<TimeCuoInfoCom>(Query.EQ("packingMachineNumber", time.packingMachineNumber_1), "TimeCuoInfoCom");
                                
                                if (cominfo == null)
                                {
                                    // A new record stores realWeight_1 unscaled. For isFold 1 the
                                    // later update overwrites it with realWeight_1 / 100.
                                    MongoDBSingleton.Instance.Insert<TimeCuoInfoCom>(new TimeCuoInfoCom()
                                    {
                                        isFold = time.isFold,//托盘叠加状态 
                                        packingMachineNumber = time.packingMachineNumber_1,// 包装机名称
                                        realWeight = time.realWeight_1,// 实际称重重量
                                        totalWeight = time.totalWeight,// 叠托后的实际重量
                                        batchNumber = time.batchNumber,// 产品批次号
                                        productModel = time.materialCode,// 产品型号
                                        isNeedTray = time.isNeedTray, // 是否需要满托盘
                                        totalCount = time.totalCount,  // 总数量
                                        timeStamp = time.timeStamp, //时间戳
                                        photoURL = time.photoURL, //照片路径
                                        materialCode = time.materialCode,//物料编码
                                        materialName = time.materialName,//物料名称
                                        measurementUnit = time.measurementUnit,
                                        createOrganization = time.createOrganization,
                                        count = time.count,
                                        WarehouseCode = time.WarehouseCode,
                                        workshopCode = time.workshopCode,
                                        BusinessDate = time.BusinessDate,
                                        barcode = time.barcode,
                                        codeRules = time.codeRules,
                                        employeeId = time.employeeID1,
                                       employeeID2 = time.employeeID2,
                                       employeeID3 = time.employeeID3,

                                    });
                                }
                                else
                                {
                                    // The update path sets neither packingMachineNumber, which is
                                    // the lookup key, nor realWeight. realWeight is written only
                                    // by the isFold 1 step below.
                                    var query = Query.EQ("packingMachineNumber", time.packingMachineNumber_1);
                                    var update = Update.Set("isFold", time.isFold)
                                        .Set("totalWeight", time.totalWeight)
                                        .Set("batchNumber", time.batchNumber)
                                        .Set("productModel", time.materialCode)
                                        .Set("isNeedTray", time.isNeedTray)
                                        .Set("totalCount", time.totalCount)
                                        .Set("timeStamp", time.timeStamp)
                                        .Set("photoURL", time.photoURL)
                                        .Set("materialCode", time.materialCode)
                                        .Set("materialName", time.materialName)
                                        .Set("measurementUnit", time.measurementUnit)
                                        .Set("createOrganization", time.createOrganization)
                                        .Set("count", time.count)
                                        .Set("WarehouseCode", time.WarehouseCode)
                                        .Set("workshopCode", time.workshopCode)
                                        .Set("BusinessDate", time.BusinessDate)
                                        .Set("barcode", time.barcode)
                                        .Set("codeRules", time.codeRules)
                                        .Set("employeeId", time.employeeID1)
                                        .Set("employeeID2", time.employeeID2)
                                        .Set("employeeID3", time.employeeID3);
                                    MongoDBSingleton.Instance.Update<TimeCuoInfoCom>(query, update);
                                }
                            }

                            CMMLog.Info(string.Format("获取到的时间戳接口数据：包装机号packingMachineNumber：{0},叠托后的实际重量totalWeight:{1},产品批次号batchNumber：{2}",time.packingMachineNumber_1,time.totalWeight,time.batchNumber)
                            +string.Format(",产品型号productModel：{0},totalCount:{1},timeStamp:{2},photoURL:{3}",time.productModel,time.totalCount,time.timeStamp,time.photoURL));

                            // An isFold outside 1 to 3 is logged as an error and leaves bagNumber
                            // unchanged. The method still goes on to set deviceNo and return the
                            // response.
                            if (time.isFold != 1 && time.isFold != 2 && time.isFold != 3)
                                CMMLog.Error(string.Format("isFold:{0}",time.isFold));
                            else
                            {
                                // Runs after the insert-or-update above, so a record for this
                                // machine number already exists when bagNumber is written.
                                var query = Query.EQ("packingMachineNumber", time.packingMachineNumber_1);
                                UpdateBuilder update = null;
                                // realWeight_1 is an int, so /100 is integer division, e.g. 12345
                                // gives 123, stored as the int that TimeCuoInfoCom.realWeight is.
                                if (time.isFold == 1)
                                    update = Update.Set("bagNumber", time.bagNumber_1).Set("realWeight", time.realWeight_1 / 100);
                                else if (time.isFold == 2)
                                    update = Update.Set("bagNumber", time.bagNumber_1 + ',' + time.bagNumber_2);
                                else if (time.isFold == 3)
                                    update = Update.Set("bagNumber", time.bagNumber_1 + ',' + time.bagNumber_2 + ',' + time.bagNumber_3);


                                if (update != null)
                                    MongoDBSingleton.Instance.Update<TimeCuoInfoCom>(query, update, "TimeCuoInfoCom");
                            }
                            // deviceNo is written only on this success path: isNeedTray 2 gives
                            // "7", and any other value, including 0 when the field is absent,
                            // gives "10".
                            deviceNo = time.isNeedTray == 2 ? "7" : "10";
                            // Returns the whole MES response, not just the matched entry. Callers
                            // reach the entry through data.
                            info = timeInfo;
                        }
                        else
                            info = null;
                    }
                    else
                        info = null;

                    CMMLog.Info(string.Format("code:{0},count:{1},info:{2},info:{3},info:{4}",
                        timeInfo.code, timeInfo.count, timeInfo.info, timeInfo.msg, timeInfo.status));
                }
                CMMLog.Info("time over!");
            }
            catch (Exception e1)
            {
                // Only the exception message is logged, and the method returns whatever info held
                // when the exception was thrown.
                CMMLog.Error("TimeCuo Error:" + e1.Message);
            }
            return info;
        }

        #region 类型声明

        /// <summary>
        /// 装机信息类
        /// </summary>
        public class MachineInfo
        {
            /// <summary>
            /// Documents live in the "MachineInfo" collection, which GetPackingMachineInfo searches
            /// by machineNo.
            /// </summary>
            public ObjectId _id { get; set; }//Id
            public string machineNo { get; set; }//机台号
            public string lotNo { get; set; } = "0";//批次号
            public string bagNo { get; set; } = "0";//箱号
            public string productType { get; set; } = "0";
            public string palletLayers { get; set; } = "0";//托盘上箱数(摆垛层数)
            public string materialCode { get; set; } = "0";//物料代码
            public string materialName { get; set; } = "0";//物料名称
            public string measurementUnit { get; set; } = "0";//计量单位
            public string overlappingLayers { get; set; } = "0";//摆垛层数
            public string trayCode { get; set; } = "0";//当前空托的码垛轨道
            public string location { get; set; } = "0";//当前二次地标id
            public string productWeight { get; set; } = "0";//产品重量
            public string oneTrayWeight1 { get; set; } = "0";//第几托需称重：1 3 5
            public string oneTrayWeight { get; set; } = "0";//托盘重量
            public string addWeight { get; set; } = "0";//追加重量
            public int packNg { get; set; } = 1;//包装NG 1
            public int secondNg { get; set; } = 1;//二次定位NG 1
            public int addState { get; set; } = 0;//追加 
            public string packageCode { get; set; } = "0";//定码之后的条码
            /// <summary>
            /// A public field rather than a property, initialised to 20 zeros on each new instance.
            /// </summary>
            public int[] machinedown = new int[20]; //装箱完成状态 
            public string jsonData { get; set; } = "0";//缓存上个托盘的箱条码
            public string occupy { get; set; } = "1";//点位是否被占用:1 空 0 占用 
            /// <summary>
            /// Not set when GetPackingMachineInfo inserts a record, so it holds default(DateTime)
            /// there.
            /// </summary>
            public DateTime modify { get; set; }//创建时间
            public string isOne { get; set; }
        }

        /// <summary>
        /// 装机信息类
        /// </summary>
        public class MachineInfoTwo
        {
            /// <summary>
            /// Holds the same fields as MachineInfo, plus oneTrayWeightFC.
            /// </summary>
            public ObjectId _id { get; set; }//Id
            public string machineNo { get; set; }//机台号
            public string lotNo { get; set; } = "0";//批次号
            public string bagNo { get; set; } = "0";//箱号
            public string productType { get; set; } = "0";
            public string palletLayers { get; set; } = "0";//托盘上箱数(摆垛层数)
            public string materialCode { get; set; } = "0";//物料代码
            public string materialName { get; set; } = "0";//物料名称
            public string measurementUnit { get; set; } = "0";//计量单位
            public string overlappingLayers { get; set; } = "0";//摆垛层数
            public string trayCode { get; set; } = "0";//当前空托的码垛轨道
            public string location { get; set; } = "0";//当前二次地标id
            public string productWeight { get; set; } = "0";//产品重量
            public string oneTrayWeight1 { get; set; } = "0";//第几托需称重：1 3 5
            /// <summary>
            /// Two comma-separated values, both "0" by default.
            /// </summary>
            public string oneTrayWeightFC { get; set; } = "0,0";//放车前
            public string oneTrayWeight { get; set; } = "0";//托盘重量
            public string addWeight { get; set; } = "0";//追加重量
            public int packNg { get; set; } = 1;//包装NG 1
            public int secondNg { get; set; } = 1;//二次定位NG 1
            public int addState { get; set; } = 0;//追加 
            public string packageCode { get; set; } = "0";//定码之后的条码
            public int[] machinedown = new int[20]; //装箱完成状态 
            public string jsonData { get; set; } = "0";//缓存上个托盘的箱条码
            public string occupy { get; set; } = "1";//点位是否被占用:1 空 0 占用 
            public DateTime modify { get; set; }//创建时间
            public string isOne { get; set; }
        }
        /// <summary>
        /// 装机信息类
        /// </summary>
        public class MachineInfoCache
        {
            /// <summary>
            /// Filled by deserializing the MES reply in GetPackingMachineInfo. JSON keys must match
            /// these property names for the fields to be set.
            /// </summary>
            public string machineNo { get; set; }
            public string lotNo { get; set; }
            public string bagNo { get; set; }
            public string productType { get; set; }
            public string palletLayers { get; set; }
            public string materialCode { get; set; }
            /// <summary>
            /// Copied into MachineInfo.overlappingLayers on insert. palletLayers is copied the same
            /// way into its own field.
            /// </summary>
            public string overlappingLayers { get; set; }
        }


        /// <summary>
        /// MESChuo类
        /// </summary>
        public class TimeChuoInfo
        {
            /// <summary>
            /// Response envelope from the timestamp URL. TimeCuo reads count, which must be 1, and
            /// data, and only logs code, info, msg and status.
            /// </summary>
            public int code { get; set; }
            public int count { get; set; }
            public string info { get; set; }
            public string msg { get; set; }
            public int status { get; set; }
            /// <summary>
            /// Entries TimeCuo searches by timeStamp. Only the first match is used.
            /// </summary>
            public List<TimeCuoInfo> data { get; set; }

            /// <summary>
            /// One MES record. isFold decides how many of the _1, _2 and _3 bag numbers TimeCuo
            /// joins into TimeCuoInfoCom.bagNumber.
            /// </summary>
            public class TimeCuoInfo
            {
                public int isFold { get; set; }
                public string employeeID1 { get; set; }
                public string employeeID2 { get; set; }
                public string employeeID3 { get; set; }
                public string packingMachineNumber_1 { get; set; }
                public string bagNumber_1 { get; set; }
                public int needWeight_1 { get; set; }
                /// <summary>
                /// Divided by 100 with integer division when isFold is 1. For example, 12345 is
                /// stored as 123.
                /// </summary>
                public int realWeight_1 { get; set; }
                public string packingMachineNumber_2 { get; set; }
                public string bagNumber_2 { get; set; }
                public int needWeight_2 { get; set; }
                public int realWeight_2 { get; set; }
                public string packingMachineNumber_3 { get; set; }
                public string bagNumber_3 { get; set; }
                public int needWeight_3 { get; set; }
                public int realWeight_3 { get; set; }
                public int totalWeight { get; set; }
                public string batchNumber { get; set; }
                public string productModel { get; set; }
                public int totalCount { get; set; }
                /// <summary>
                /// Compared with int.Parse of the timestamp string that TimeCuo was called with.
                /// </summary>
                public int timeStamp { get; set; }
                public string photoURL { get; set; }
                /// <summary>
                /// A value of 2 makes TimeCuo return deviceNo "7". Any other value gives "10".
                /// </summary>
                public int isNeedTray { get; set; }
                /// <summary>
                /// Defaults to "1" when the JSON omits it. It is stored as both materialCode and
                /// productModel in TimeCuoInfoCom.
                /// </summary>
                public string materialCode { get; set; } = "1";
                public string materialName { get; set; }//物料名称
                public string measurementUnit { get; set; }
                public string createOrganization { get; set; }
                public int count { get; set; }
                public string WarehouseCode { get; set; }
                public string workshopCode { get; set; }
                public string BusinessDate { get; set; }
                public string barcode { get; set; }
                public string codeRules { get; set; }

            }

        }
        /// <summary>
        /// MESChuo类
        /// </summary>
        public class TimeCuoInfoCom
        {
            /// <summary>
            /// Documents live in the "TimeCuoInfoCom" collection, looked up by
            /// packingMachineNumber.
            /// </summary>
            public ObjectId _id { get; set; }//Id
            public int isFold { get; set; }
            public string packingMachineNumber { get; set; }
            /// <summary>
            /// Holds one, two or three comma-joined bag numbers, set by TimeCuo according to
            /// isFold.
            /// </summary>
            public string bagNumber { get; set; }
            public int needWeight { get; set; }
            public int realWeight { get; set; }
            public int totalWeight { get; set; }
            public string batchNumber { get; set; }
            /// <summary>
            /// Filled from the MES record's materialCode, not from its productModel.
            /// </summary>
            public string productModel { get; set; }
            public int isNeedTray { get; set; }
            public int totalCount { get; set; }
            public int timeStamp { get; set; }
            public string photoURL { get; set; }
            public string materialCode { get; set; }
            public string materialName { get; set; }
            public string measurementUnit { get; set; }
            public string createOrganization { get; set; }
            public int count { get; set; }
            public string WarehouseCode { get; set; }
            public string workshopCode { get; set; }
            public string BusinessDate { get; set; }
            public string barcode { get; set; }
            public string codeRules { get; set; }
            /// <summary>
            /// Filled from the MES record's employeeID1.
            /// </summary>
            public string employeeId { get; set; }
            public string employeeID2 { get; set; }
            public string employeeID3 { get; set; }

        }

        /// <summary>
        /// 物料信息
        /// </summary>
        public class T_JY_MATERIALSync
        {
            /// <summary>
            /// 物料内码
            /// </summary>
            public int FID { get; set; }

            /// <summary>
            /// 物料名称
            /// </summary>
            public string FName { get; set; }

            /// <summary>
            /// 物料编码
            /// </summary>
            public string FNumber { get; set; }

            /// <summary>
            /// 物料规格
            /// </summary>
            public string FSpecification { get; set; }

            /// <summary>
            /// 使用组织
            /// </summary>
            public string FUseOrgNumber { get; set; }

            /// <summary>
            /// 车间编号
            /// </summary>
            public string FWorkShopNumber { get; set; }

            /// <summary>
            /// 保质期(天)
            /// </summary>
            public int FExpPeriod { get; set; }

            /// <summary>
            /// 保质期单位
            /// </summary>
            public string FExpUnit { get; set; }

            /// <summary>
            /// 重量单位
            /// </summary>
            public string FStoreUnit { get; set; }

            /// <summary>
            /// 物料组名称
            /// </summary>
            public string FMaterialGroupName { get; set; }

            /// <summary>
            /// 物料组编码
            /// </summary>
            public string FMaterialGroupNumber { get; set; }

        }

        /// <summary>
        /// 作业员信息
        /// </summary>
        public class T_JY_EMPINFOSync
        {
            /// <summary>
            /// 员工内码
            /// </summary>
            public int FID { get; set; }

            /// <summary>
            /// 员工编码
            /// </summary>
            public string FNumber { get; set; }

            /// <summary>
            /// 员工名称
            /// </summary>
            public string FName { get; set; }

            /// <summary>
            /// 工号
            /// </summary>
            public string FStaffNumber { get; set; }
        }
        #endregion
        /// <summary>
        /// 将utf-8格式的字符串转行为中文
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string TransUTF8(string text)
        {
            // GetEncoding("gb2312") needs a GB2312 code page to be available at runtime, or it
            // throws.
            Encoding utf8 = Encoding.GetEncoding("utf-8");
            // The result is obtained by encoding text as GB2312 bytes, converting those bytes to
            // UTF-8, and decoding them as UTF-8. Characters GB2312 cannot represent are replaced
            // during the first step.
            Encoding gb2312 = Encoding.GetEncoding("gb2312");
            // Convert the string into a byte[].
            byte[] utf8Bytes = gb2312.GetBytes(text);
            // Perform the conversion from one encoding to the other.
            utf8Bytes = Encoding.Convert(gb2312, utf8, utf8Bytes);
            // The bytes come from Encoding.Convert into UTF-8, so decoding them with the UTF-8
            // encoding is what yields the returned string.
            return utf8.GetString(utf8Bytes);
        }

        /// <summary>
        /// Shared static value overwritten by each successful TimeCuo match with that entry's
        /// totalCount. It keeps the last value between calls.
        /// </summary>
        public static int total;
    }
}
