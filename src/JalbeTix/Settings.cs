/*
 * Exposes the service's XML configuration as static, read-only values. Each getter reads one
 * element through XmlHelper.GetElementValue the first time it is used and caches the string in a
 * static field; nothing in this class resets those fields. Several settings hold JSON arrays that
 * Newtonsoft.Json turns into lists of the nested classes. Some list getters parse the cached
 * string again on every call and return a new list. Others parse once into a static list and
 * return that same instance afterwards.
 */
using Bridedex.obroMex.MData;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Only static members; the nested classes describe the JSON shapes of the list-valued
    /// settings.
    /// </summary>
    public class Settings
    {
        #region PLCInfo

        /// <summary>
        /// An empty string here means "not loaded yet"; once filled, the value is kept for the life
        /// of the process.
        /// </summary>
        private static string _plcInfo = "";
        private static string plcInfo
        {
            get
            {
                // The empty-string test is also the "not loaded" flag. If the XML element is
                // itself empty, every access reads the XML again. Every lazy getter below follows
                // this pattern.
                if (_plcInfo == "")
                {
                    _plcInfo = XmlHelper.GetElementValue("plcInfo");
                }
                return _plcInfo;
            }

        }
        /// <summary>
        /// One PLC entry from the plcInfo JSON array. EnentListen keeps only entries with enable ==
        /// 1 and compares deviceType as text, for example "22" or "24".
        /// </summary>
        public class PlcInfo
        {
            /// <summary>
            /// 设备编号
            /// </summary>
            public string device { get; set; }
            /// <summary>
            /// 设备类型
            /// </summary>
            public string deviceType { get; set; }
            /// <summary>
            /// IP
            /// </summary>
            public string ip { get; set; }
            /// <summary>
            /// 读地址
            /// </summary>
            public int readAddr { get; set; }
            /// <summary>
            /// 写地址
            /// </summary>
            public int writeAddr { get; set; }
            /// <summary>
            /// 返空读地址
            /// </summary>
            public int FyReadAddr { get; set; }
            /// <summary>
            /// 返空写地址
            /// </summary>
            public int FyWriteAddr { get; set; }
            /// <summary>
            /// 空托盘对接读地址
            /// </summary>
            public int FyEmpReadAddr { get; set; }
            /// <summary>
            /// 空托盘对接写地址
            /// </summary>
            public int FyEmpWriteAddr { get; set; }
            /// <summary>
            /// 站点
            /// </summary>
            public string location { get; set; }
            /// <summary>
            /// 拓展字段
            /// </summary>
            public string Extend { get; set; }
            /// <summary>
            /// 服务开关
            /// </summary>
            public int enable { get; set; }
            /// <summary>
            /// 端口
            /// </summary>
            public int port { get; set; }
        }

        /// <summary>
        /// 获取PLC集合
        /// </summary>
        public static List<PlcInfo> GetPlcInfo()
        {
            // Parses the cached JSON on every call and returns a new list, so a caller can filter
            // or change it without affecting other callers. EnentListen calls this on each polling
            // pass.
            return JsonConvert.DeserializeObject<List<PlcInfo>>(Settings.plcInfo);
        }

        #region  服务器相关功能
        private static string _OITcpServerUrl = "";
        /// <summary>
        /// Raw string read from the OITcpServerUrl element; any parsing is left to callers.
        /// </summary>
        public static string OITcpServerUrl
        {
            get
            {
                if (_OITcpServerUrl == "")
                {
                    _OITcpServerUrl = XmlHelper.GetElementValue("OITcpServerUrl");
                }
                return _OITcpServerUrl;
            }
        }
        #endregion

        #region MES相关功能
        /// <summary>
        /// Each backing field caches one element separately, using the same empty-string "not
        /// loaded" convention.
        /// </summary>
        private static string _MESUrl = "";
        private static string _mesOpen = "";
        private static string _packChange = "";
        private static string _Wait01 = "";
        private static string _Wait02 = "";
        private static string _TimeCuo1 = "";
        private static string _TimeCuo = "";
        private static string _SendERPTaskType = "";
        private static string _LoginInfo = "";

        /// <summary>
        /// The element name is lowercase "mesurl", so renaming this property does not change which
        /// element is read.
        /// </summary>
        public static string MESUrl
        {
            get
            {
                if (_MESUrl == "")
                {
                    _MESUrl = XmlHelper.GetElementValue("mesurl");
                }
                return _MESUrl;
            }
        }

        /// <summary>
        /// Returned as the raw text of the element; callers decide what counts as on or off.
        /// </summary>
        public static string mesOpen
        {
            get
            {
                if (_mesOpen == "")
                {
                    _mesOpen = XmlHelper.GetElementValue("mesOpen");
                }
                return _mesOpen;
            }
        }

        public static string packChange
        {
            get
            {
                if (_packChange == "")
                {
                    _packChange = XmlHelper.GetElementValue("packChange");
                }
                return _packChange;
            }
        }
        /// <summary>
        /// Raw text; any conversion to a number is done by callers. Wait02 works the same way.
        /// </summary>
        public static string Wait01
        {
            get
            {
                if (_Wait01 == "")
                {
                    _Wait01 = XmlHelper.GetElementValue("Wait01");
                }
                return _Wait01;
            }
        }

        public static string Wait02
        {
            get
            {
                if (_Wait02 == "")
                {
                    _Wait02 = XmlHelper.GetElementValue("Wait02");
                }
                return _Wait02;
            }
        }

        /// <summary>
        /// Reads element "timecuo1"; TimeCuo below reads "timecuo". Both return the raw text.
        /// </summary>
        public static string TimeCuo1
        {
            get
            {
                if (_TimeCuo1 == "")
                {
                    _TimeCuo1 = XmlHelper.GetElementValue("timecuo1");
                }
                return _TimeCuo1;
            }
        }

        public static string TimeCuo
        {
            get
            {
                if (_TimeCuo == "")
                {
                    _TimeCuo = XmlHelper.GetElementValue("timecuo");
                }
                return _TimeCuo;
            }
        }
        /// <summary>
        /// Raw text of the SendERPTaskType element, cached after first read.
        /// </summary>
        public static string SendERPTaskType
        {
            get
            {
                if (_SendERPTaskType == "")
                {
                    _SendERPTaskType = XmlHelper.GetElementValue("SendERPTaskType");
                }
                return _SendERPTaskType;
            }
        }
        /// <summary>
        /// 调用ERP相关参数
        /// </summary>
        public static string LoginInfo
        {
            get
            {
                if (_LoginInfo == "")
                {
                    _LoginInfo = XmlHelper.GetElementValue("LoginInfo");
                }
                return _LoginInfo;
            }
        }
        #endregion


        #region 中转架
        private static string _HuoWeiCode = "";
        /// <summary>
        /// Raw JSON text, exposed publicly; GetHuoWeiCode parses it into entries.
        /// </summary>
        public static string huoWeiCode
        {
            get
            {
                if (_HuoWeiCode == "")
                {
                    // The XML element read here is named "huoWeiCode". Renaming it breaks the
                    // lookup.
                    _HuoWeiCode = XmlHelper.GetElementValue("huoWeiCode");
                }
                return _HuoWeiCode;
            }
        }

        /// <summary>
        /// One entry that ties a task and task type to a location, all as strings.
        /// </summary>
        public class HuoWeiCode
        {
            /// <summary>
            /// 任务
            /// </summary>
            public string task { get; set; }
            /// <summary>
            /// 任务类型
            /// </summary>
            public string taskType { get; set; }
            /// <summary>
            /// 站点
            /// </summary>
            public string location { get; set; }
        }

        /// <summary>
        /// 获取库位号字段配置
        /// </summary>
        /// <returns></returns>
        public static List<HuoWeiCode> GetHuoWeiCode()
        {
            // Parses again on each call, so every caller gets a new list.
            return JsonConvert.DeserializeObject<List<HuoWeiCode>>(Settings.huoWeiCode);
        }
        #endregion

        #region 包装机命令
        private static string _SendBit = "";
        /// <summary>
        /// 获取写到对应位的值
        /// </summary>
        public static string sendBit
        {
            get
            {
                if (_SendBit == "")
                {
                    _SendBit = XmlHelper.GetElementValue("sendBit");
                }
                return _SendBit;
            }
        }

        /// <summary>
        /// One entry per task and task type. agv is a JSON number; the other fields are strings.
        /// </summary>
        public class SendBit
        {
            /// <summary>
            /// 任务
            /// </summary>
            public string task { get; set; }
            /// <summary>
            /// 任务类型
            /// </summary>
            public string taskType { get; set; }
            /// <summary>
            /// 发送的位
            /// </summary>
            public string bit { get; set; }
            /// <summary>
            /// 选择的AGV
            /// </summary>
            public int agv { get; set; }
            /// <summary>
            /// 第几层
            /// </summary>
            public string floor { get; set; }
        }

        /// <summary>
        /// 获取发送位配置
        /// </summary>
        /// <returns></returns>
        public static List<SendBit> GetSendBit()
        {
            // New list on each call, parsed from the cached sendBit text.
            return JsonConvert.DeserializeObject<List<SendBit>>(Settings.sendBit);
        }
        #endregion



        #region AGV
        private static string _BatteryTime = "";

        /// <summary>
        /// 获取AGV电量时间
        /// </summary>
        public static string BatteryTime
        {
            get
            {
                if (_BatteryTime == "")
                {
                    _BatteryTime = XmlHelper.GetElementValue("BatteryTime");
                }
                return _BatteryTime;
            }
        }



        private static string _AGVLocation = "";
        /// <summary>
        /// Parsed cache for GetAGVLocationList; it starts empty and is filled on first use.
        /// </summary>
        private static List<AGVLocation> AGVLocations = new List<AGVLocation>();
        private static string AGVLocationList
        {
            get
            {
                if (_AGVLocation == "")
                {
                    _AGVLocation = XmlHelper.GetElementValue("AGVLocation");
                }
                return _AGVLocation;
            }
        }
        /// <summary>
        /// One AGV location. Site holds the global codes of its coordinates as an int array, and
        /// quantity and note are integers.
        /// </summary>
        public class AGVLocation
        {
            /// <summary>
            /// 站点
            /// </summary>
            public string location { get; set; }
            /// <summary>
            /// 数量
            /// </summary>
            public int quantity { get; set; }
            /// <summary>
            /// 坐标 全局编码
            /// </summary>
            public int[] Site { get; set; }
            /// <summary>
            /// 做特殊处理的顺序
            /// </summary>
            public int note { get; set; }
        }
        /// <summary>
        /// 获取站点集合
        /// </summary>
        /// <returns></returns>
        public static List<AGVLocation> GetAGVLocationList()
        {
            // Parses only while the cache is empty and the config text is not. With no config, it
            // returns the empty list without parsing. If the JSON is "[]", Count stays 0, so it
            // parses again on every call. Otherwise it returns the shared static list, so a caller
            // that adds or removes items changes it for every later caller.
            if (AGVLocations.Count == 0 && AGVLocationList != "")
            {
                AGVLocations = JsonConvert.DeserializeObject<List<AGVLocation>>(Settings.AGVLocationList);
            }
            return AGVLocations;
        }
        private static string _ChargingPile = "";
        /// <summary>
        /// Private raw JSON; only GetChargingPile reads it.
        /// </summary>
        private static string ChargingPile
        {
            get
            {
                if (_ChargingPile == "")
                {
                    _ChargingPile = XmlHelper.GetElementValue("ChargingPile");
                }
                return _ChargingPile;
            }
        }
        /// <summary>
        /// All fields are strings, including enable, unlike PlcInfo and the other entries where
        /// enable is an int; checks against it must compare text.
        /// </summary>
        public class ChargingPileInfo
        {
            public string agvNo { get; set; }
            public string agvType { get; set; }
            public string charginGroup { get; set; }
            public string charginIP { get; set; }
            public string agvBit { get; set; }
            public string enable { get; set; }
        }
        /// <summary>        
        /// 获取充电桩信息
        /// </summary>
        public static List<ChargingPileInfo> GetChargingPile()
        {
            // Parses again on each call; no parsed cache is kept.
            return JsonConvert.DeserializeObject<List<ChargingPileInfo>>(Settings.ChargingPile);
        }




        private static string _ChargingAgvNo = "";
        /// <summary>
        /// Private raw JSON array of AGV numbers, read by GetChargingAgvNo.
        /// </summary>
        private static string ChargingAgvNo
        {
            get
            {
                if (_ChargingAgvNo == "")
                {
                    _ChargingAgvNo = XmlHelper.GetElementValue("ChargingAgvNo");
                }
                return _ChargingAgvNo;
            }
        }

        /// <summary>
        /// 获取agv编号集合
        /// </summary>
        /// <returns></returns>
        public static string[] GetChargingAgvNo()
        {
            // Turns a JSON array of strings into an array; for example, ["1","2"] gives a
            // two-element string array. The text is parsed again on each call.
            return JsonConvert.DeserializeObject<List<string>>(ChargingAgvNo).ToArray();
        }

        /// <summary>
        /// 包装线 回库的 密封垫 立式缓存堆垛机背面+X写地址
        /// </summary>
        private static string _cacheStackWrite = "";
        /// <summary>
        /// Raw text of the cacheStackWrite element; any numeric conversion is done by callers.
        /// </summary>
        public static string cacheStackWrite
        {
            get
            {
                if (_cacheStackWrite == "")
                {
                    _cacheStackWrite = XmlHelper.GetElementValue("cacheStackWrite");
                }
                return _cacheStackWrite;
            }
        }

        private static string _AGVState = "";
        /// <summary>
        /// Parsed cache for GetAGVStateList; it starts empty.
        /// </summary>
        private static List<AGVState> AGVStates = new List<AGVState>();
        private static string AGVStateList
        {
            get
            {
                if (_AGVState == "")
                {
                    _AGVState = XmlHelper.GetElementValue("AGVState");
                }
                return _AGVState;
            }
        }

        /// <summary>
        /// One AGV's connection entry: address, port, read and write addresses, and an int enable
        /// switch.
        /// </summary>
        public class AGVState
        {
            /// <summary>
            /// AGV的编号
            /// </summary>
            public string AgvNo { get; set; }
            /// <summary>
            /// AgvIp地址
            /// </summary>
            public string ip { get; set; }
            /// <summary>
            /// 端口
            /// </summary>
            public int port { get; set; }
            /// <summary>
            /// 读地址
            /// </summary>
            public int readAddr { get; set; }
            /// <summary>
            /// 写地址
            /// </summary>
            public int writeAddr { get; set; }
            /// <summary>
            /// 服务开关
            /// </summary>
            public int enable { get; set; }
        }

        /// <summary>
        /// 获取AGV状态配置集合
        /// </summary>
        /// <returns></returns>
        public static List<AGVState> GetAGVStateList()
        {
            // Same guard as GetAGVLocationList: it parses once into the shared static list, and an
            // empty parsed list leads to parsing again on each call.
            if (AGVStates.Count == 0 && AGVStateList != "")
            {
                AGVStates = JsonConvert.DeserializeObject<List<AGVState>>(Settings.AGVStateList);
            }
            return AGVStates;
        }

        private static string _SqlServer = "";
        /// <summary>
        /// Connection text returned exactly as stored in the SqlServer element.
        /// </summary>
        public static string SqlServer
        {
            get
            {
                if (_SqlServer == "")
                {
                    _SqlServer = XmlHelper.GetElementValue("SqlServer");
                }
                return _SqlServer;
            }
        }
        #endregion

        #region 4FAGV
        private static string _wareInfo = "";
        /// <summary>
        /// Parsed cache for GetwareInfoList; it starts empty.
        /// </summary>
        private static List<wareInfo> wareInfos = new List<wareInfo>();
        private static string wareInfoList
        {
            get
            {
                if (_wareInfo == "")
                {
                    _wareInfo = XmlHelper.GetElementValue("wareInfo");
                }
                return _wareInfo;
            }
        }

        public class wareInfo
        {
            /// <summary>
            /// 库区名称
            /// </summary>
            public string wareName { get; set; }
            /// <summary>
            /// IP地址
            /// </summary>
            public string ip { get; set; }
            /// <summary>
            /// 端口
            /// </summary>
            public int port { get; set; }
            /// <summary>
            /// 读地址
            /// </summary>
            public int readAddr { get; set; }
            /// <summary>
            /// 写地址
            /// </summary>
            public int writeAddr { get; set; }
            /// <summary>
            /// 服务开关
            /// </summary>
            public int enable { get; set; }
        }

        /// <summary>
        /// 获取库区配置集合
        /// </summary>
        /// <returns></returns>
        public static List<wareInfo> GetwareInfoList()
        {
            // Same one-time parse into a shared static list as the other cached list getters.
            if (wareInfos.Count == 0 && wareInfoList != "")
            {
                wareInfos = JsonConvert.DeserializeObject<List<wareInfo>>(Settings.wareInfoList);
            }
            return wareInfos;
        }
        #endregion

        /// <summary>
        /// Cached separately from SqlServer and read from its own SqlServer1 element.
        /// </summary>
        private static string _SqlServer1 = "";
        /// <summary>
        /// Sqlserver数据库连接字符串
        /// </summary>
        public static string SqlServer1
        {
            get
            {
                if (_SqlServer1 == "")
                {
                    _SqlServer1 = XmlHelper.GetElementValue("SqlServer1");
                }
                return _SqlServer1;
            }
        }

        private static string _InfoIpTN1 = "";
        private static string _InfoIpCom = "";
        /// <summary>
        /// Stored as text like the other settings, but the InfoPort property below parses it to an
        /// int.
        /// </summary>
        private static string _InfoPort = "";
        /// <summary>
        /// 物料员工信息控制器(TN1, G02000501)IP
        /// </summary>
        public static string InfoIpTN1
        {
            get
            {
                if (_InfoIpTN1 == "")
                {
                    _InfoIpTN1 = XmlHelper.GetElementValue("InfoIpTN1");
                }
                return _InfoIpTN1;
            }
        }
        /// <summary>
        /// 物料员工信息控制器(com, G02001106)IP
        /// </summary>
        public static string InfoIpCom
        {
            get
            {
                if (_InfoIpCom == "")
                {
                    _InfoIpCom = XmlHelper.GetElementValue("InfoIpCom");
                }
                return _InfoIpCom;
            }
        }
        /// <summary>
        /// 物料员工信息控制器端口
        /// </summary>
        public static int InfoPort
        {
            get
            {
                if (_InfoPort == "")
                {
                    _InfoPort = XmlHelper.GetElementValue("InfoPort");
                }
                // The string is cached, but int.Parse runs on every access. For example, "502"
                // gives 502, while empty or non-numeric text throws FormatException, so a missing
                // port fails on each read.
                return int.Parse(_InfoPort);
            }
        }

        private static string _ThirdUrl = "";
        /// <summary>
        /// Parsed cache for GetThirdUrlList; it starts empty.
        /// </summary>
        private static List<ThirdUrl> ThirdUrls = new List<ThirdUrl>();
        private static string ThirdUrlList
        {
            get
            {
                if (_ThirdUrl == "")
                {
                    _ThirdUrl = XmlHelper.GetElementValue("ThirdUrl");
                }
                return _ThirdUrl;
            }
        }
        /// <summary>
        /// One third-party address, identified by UrlNo and UrlSign, with an int enable switch.
        /// </summary>
        public class ThirdUrl
        {
            /// <summary>
            /// 编号
            /// </summary>
            public string UrlNo { get; set; }
            /// <summary>
            /// 地址标记
            /// </summary>
            public string UrlSign { get; set; }
            /// <summary>
            /// 地址
            /// </summary>
            public string Url { get; set; }
            /// <summary>
            /// 服务开关
            /// </summary>
            public int enable { get; set; }
        }

        /// <summary>
        /// 获取第三方地址集合
        /// </summary>
        /// <returns></returns>
        public static List<ThirdUrl> GetThirdUrlList()
        {
            // Parses once into the shared static list; later calls return the same instance unless
            // it is empty.
            if (ThirdUrls.Count == 0 && ThirdUrlList != "")
            {
                ThirdUrls = JsonConvert.DeserializeObject<List<ThirdUrl>>(Settings.ThirdUrlList);
            }
            return ThirdUrls;
        }
        #endregion

    }


}
