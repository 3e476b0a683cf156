/*
 * Wraps an HTTP JSON gateway that relays Modbus TCP and raw TCP traffic: each method serializes a
 * request model with Newtonsoft.Json, posts it to the configured url plus an API path and
 * access_token query, and parses a non-empty reply into a model carrying errCode (0 means success)
 * and errMsg, returning null when the reply is empty. The 03 read, 06 write and 16 write methods
 * share the static readip. A call whose host matches the previous one busy-waits for over a second
 * before posting. The two write methods post three more times after a nonzero errCode other than
 * 1025. Results are logged through CMMLog and the console, and Settings.GetPlcInfo supplies the
 * packing-machine location for some log lines.
 */
using Bridedex.obroMex.Common;
using Bridedex.obroMex.Model;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Bridedex.obroMex.JalbeTix
{
	/// <summary>
	/// Holds both the nested request and response models and the static gateway calls. None of the
	/// models have constructors or logic, so each nested class serializes to JSON with its property
	/// names as written, in lower case.
	/// </summary>
	public class OITcpHelper
	{
		/// <summary>
		/// Shared target fields for the pass-through requests. Unlike BaseRequestModel, this class
		/// gives port and timeout no defaults, so unset values serialize as 0.
		/// </summary>
		public class BaseTransitData
		{
			/// <summary>
			/// 工控机侧TCP客户端连接目标服务端唯一ID串，唯一ID格式为IP:PORT如10.0.0.3:502
			/// </summary>
			public string host { get; set; }
			/// <summary>
			/// TCP连接端口
			/// </summary>
			public int port { get; set; }
			/// <summary>
			/// 透传数据超时时长
			/// </summary>
			public int timeout { get; set; }
		}

		/// <summary>
		/// Request for the JSON pass-through endpoint. data is an object, so any serializable value
		/// or anonymous type is embedded as nested JSON rather than as a string.
		/// </summary>
		public class JsonTransitData : BaseTransitData
		{
			/// <summary>
			/// 透传JSON格式数据,通过TCP/UDP通道与目标通道进行数据交互
			/// </summary>
			public object data { get; set; }
		}

		/// <summary>
		/// Reply to a JSON pass-through. It derives from BaseResponseModel, which is declared
		/// further down in the same class; C# does not depend on declaration order here.
		/// </summary>
		public class JsonTransitResult : BaseResponseModel
		{
			/// <summary>
			/// 回应数据
			/// </summary>
			public object result { get; set; }
		}

		/// <summary>
		/// Request for the ASCII and HEX pass-through endpoints, with the payload sent as a plain
		/// string.
		/// </summary>
		public class StrTransitData : BaseTransitData
		{
			/// <summary>
			/// 透传ASCII或HEX格式的数据(字符格式直接传String格式数据),通过TCP/UDP通道与目标通道进行数据交互
			/// </summary>
			public string data { get; set; }
		}

		/// <summary>
		/// Reply to a string pass-through. It adds only the result string to errCode and errMsg.
		/// </summary>
		public class StrTransitResult : BaseResponseModel
		{
			/// <summary>
			/// 回应数据,回复的数据格式与原命令格式一致
			/// </summary>
			public string result { get; set; }
		}

		/// <summary>
		/// 读输出线圈请求参数
		/// </summary>
		public class RelayReadOutPutModel : BaseRequestModel
		{
			/// <summary>
			///  线圈数量0X01功能:bitNum=8.4实际位数=量8*4=32
			/// </summary>
			public int bitNum { get; set; }
		}
		/// <summary>
		/// 读输出线圈返回数据
		/// </summary>
		public class RelayReadOutResult : BaseResponseModel
		{
			/// <summary>
			/// byte数组,数组大小取决于请求的读取字节数量
			/// </summary>
			public int[] result { get; set; }
		}
		/// <summary>
		/// 读取输入继电器返回数据 比如传感器等
		/// </summary>
		public class RelayReadInPutResult : BaseResponseModel
		{
			/// <summary>
			/// 输入继电器状态,1代表开启,0代表断开
			/// </summary>
			public int result { get; set; }
		}
		/// <summary>
		/// 读输出寄存器请求参数
		/// </summary>
		public class RegisterReadOutPutModel : BaseRequestModel
		{
			/// <summary>
			/// 连续寄权的数量	0X03功能:dataNum=8.实际位数=8
			/// </summary>
			public int dataNum { get; set; }
		}


		/// <summary>
		/// 读输出寄存器返回参数
		/// </summary>
		public class RegisterReadOutPutResult : BaseResponseModel
		{
			/// <summary>
			/// 读取到的byte数组
			/// </summary>
			public int[] result { get; set; }
		}
		/// <summary>
		/// 写单个输出线圈请求参数
		/// </summary>
		public class RelayWriteOutPutModel : BaseRequestModel
		{
			/// <summary>
			/// 输出继电器状态,true代表开启,false代表断开
			/// </summary>
			public bool status { get; set; }
		}

		/// <summary>
		/// 写单个输出寄存器请求参数
		/// </summary>
		public class RegisterWriteOutPutModel : BaseRequestModel
		{
			/// <summary>
			/// 输出数据
			/// </summary>
			public int data { get; set; }
		}

		/// <summary>
		/// 写多个输出线圈请求参数
		/// </summary>
		public class RelayWriteOutPutModelMulti : BaseRequestModel
		{
			/// <summary>
			/// 输出继电器数量
			/// </summary>
			public int bitNum { get; set; }
			/// <summary>
			/// 输出数据
			/// </summary>
			public int[] data{ get; set; }
		}
		/// <summary>
		/// 写多个输出寄存器请求参数
		/// </summary>
		public class RegisterWriteOutPutModelMulti : BaseRequestModel
		{
			/// <summary>
			/// 输出数据
			/// </summary>
			public int[] data { get; set; }
		}

		/// <summary>
		/// 读取传感器继电器状态返回
		/// </summary>
		public class ReadInPutResult : BaseResponseModel
		{
			/// <summary>
			/// 开关状态1-ON，0-OFF
			/// </summary>
			public int result { get; set; }
		}

		/// <summary>
		/// 线圈返回参数
		/// </summary>
		public class BaseResponseModel
		{
			/// <summary>
			/// 执行结果 0执行成功，其他失败
			/// </summary>
			public int errCode { get; set; }
			/// <summary>
			/// 错误描述信息
			/// </summary>
			public string errMsg { get; set; }
		}


		/// <summary>
		/// Common Modbus request fields. The initializers mean an object built without setting them
		/// still posts port 502, a timeout of 1000, device 1 and tcpModel 1. tcpModel is typed
		/// object, so whatever value is assigned is serialized as is.
		/// </summary>
		public class BaseRequestModel
		{
			/// <summary>
			/// The register methods compare this against the static readip to decide whether to
			/// wait. They also match it against plc.ip to find the packing-machine location for
			/// logging.
			/// </summary>
			public string host { get; set; }
			/// <summary>
			/// 寄存器开始地址
			/// </summary>
			public int addr { get; set; }
			/// <summary>
			/// modbus的TCP端口号，默认502
			/// </summary>
			public int port { get; set; } = 502;
			/// <summary>
			/// 读取超时时间 默认1秒超时 
			/// </summary>
			public int timeout { get; set; } = 1000;
			/// <summary>
			/// 设备号 默认1
			/// </summary>
			public int deviceNo { get; set; } = 1;
            /// <summary>
            /// modbus类型
            /// </summary>
            public object tcpModel { get; set; } = 1;
		}
        /// <summary>
        /// The URL is read once when the class is first used, so a later change to
        /// Settings.OITcpServerUrl is not picked up. The token is empty, so every request carries an
        /// empty access_token.
        /// </summary>
        private static string url = Settings.OITcpServerUrl;
        private static String token = "";
        /// <summary>
        /// All gateway calls go through this single shared instance, always with two empty string
        /// arguments and an application/json content type.
        /// </summary>
        private static WebApiHelper apiHelper = new WebApiHelper();
        /// <summary>
        /// 当前处理的IP地址
        /// </summary>
        public static string readip = "";
        public static string writeip = "";
        public static string writeAllIP = "";
        //透传请求
        public static void JsonTransit()
        {
            var ret = new OITcpHelper.JsonTransitData();
            var _content = JsonConvert.SerializeObject(ret);
            string strResult = apiHelper.WebPost(url + "/api/transit/json?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                var re = JsonConvert.DeserializeObject<OITcpHelper.JsonTransitResult>(strResult);
            }
        }

        //字符流透传请求
        public static OITcpHelper.StrTransitResult AsciiTransit(OITcpHelper.StrTransitData model)
        {
            // Returns null, not an error model, when the gateway answers with an empty string.
            // Callers must null-check before reading errCode or result.
            OITcpHelper.StrTransitResult res = null;
            var _content = JsonConvert.SerializeObject(model);
            // The caller's model is posted unchanged, so host, port, timeout and data must already
            // be filled in.
            string strResult = apiHelper.WebPost(url + "/api/transit/ascii?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.StrTransitResult>(strResult);
            }
            return res;
        }

        //HEX流透传请求
        public static void HexTransit()
        {
            var ret = new OITcpHelper.StrTransitData();
            var _content = JsonConvert.SerializeObject(ret);
            string strResult = apiHelper.WebPost(url + "/api/transit/hex?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                var re = JsonConvert.DeserializeObject<OITcpHelper.StrTransitResult>(strResult);
            }
        }

        /// <summary>
        /// (0X01)读输出线圈状态-访问继电器，读取继电器的当前输出状态 -很少使用
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static OITcpHelper.RelayReadOutResult RelayReadOutPut(OITcpHelper.RelayReadOutPutModel model)
        {
            // Same pattern as AsciiTransit: null on an empty reply, otherwise the parsed model.
            OITcpHelper.RelayReadOutResult res = null;
            var _content = JsonConvert.SerializeObject(model);
            string strResult = apiHelper.WebPost(url + "/api/modbus/relay/readoutput?access_token=" + token, _content, "", "", "application/json");
            // The request and raw reply are logged before parsing, so an empty reply still shows
            // up in the log, as "res=" with nothing after it.
            Console.WriteLine("读取输出线圈状态 modbus/relay/readoutput req=" + _content + " res=" + strResult);
            Bridedex.obroMex.Common.CMMLog.Info("读取输出线圈状态 modbus/relay/readoutput req=" + _content + " res=" + strResult);
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.RelayReadOutResult>(strResult);
            }
            return res;
        }

        /// <summary>
        /// 读输出线圈状态-访问继电器，读取继电器输入状态  -很少使用
        /// </summary>
        /// <param name="model"></param>
        public static void RelayReadInPut(OITcpHelper.BaseRequestModel model)
        {
            var _content = JsonConvert.SerializeObject(model);
            string strResult = apiHelper.WebPost(url + "/api/modbus/relay/readinput?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                var re = JsonConvert.DeserializeObject<OITcpHelper.RelayReadInPutResult>(strResult);
            }
        }

        /// <summary>
        /// (0X03)BW-访问寄存器，读取当前寄存器状态 
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static OITcpHelper.RegisterReadOutPutResult RegisterReadOutPut(OITcpHelper.RegisterReadOutPutModel model)
        {
            // This stays null if the reply is empty. The checks below log that case and return
            // null to the caller.
            RegisterReadOutPutResult res = null;
            var _content = JsonConvert.SerializeObject(model);
            // readip holds the host of the previous 03, 06 or 16 call. When the same host comes
            // back, the loop spins on the clock until more than one second has passed, which holds
            // this thread busy. Example: a read of host A followed by a write to host A waits a
            // little over one second. A read of A followed by a read of B posts at once and sets
            // readip to B.
            if (model.host== readip)
            {
                DateTime nowTime = DateTime.Now;
                int flag = 1;
                while (flag == 1)
                {
                    // The comparison is strictly greater than 1 second, so the wait always runs
                    // past a full second. readip is unchanged afterwards because it already equals
                    // model.host.
                    if (DateTime.Now.Subtract(nowTime).TotalSeconds > 1)
                    {
                        flag = 2;
                        readip = model.host;
                    }
                }
            }
            else
            {
                readip = model.host;
            }
            // The full URL, including the access_token query, is written to the debug log along
            // with the request body.
            CMMLog.Debug("读取输出寄存器数据03功能:IP:" + readip+",URL："+url + "/api/modbus/register/readoutput?access_token=" + token+",写入数据："+ _content);
            string strResult = apiHelper.WebPost(url + "/api/modbus/register/readoutput?access_token=" + token, _content, "", "", "application/json");
            // An empty reply skips parsing. res stays null and only the error log records it.
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.RegisterReadOutPutResult>(strResult);
            }
            else
            {
                CMMLog.Error("读取输出寄存器数据03功能：IP:" + readip +",返回值feedback为空！返回值："+ strResult);
            }
            // This block only adds log lines. Whatever happens inside it, res is returned
            // unchanged.
            try
            {
                if (res != null)
                {
                    if (res.errCode == 0)
                    {
                        // Finds the first PLC entry with the same IP and deviceType "1" to get its
                        // location for the log. With no such entry, a successful read writes no
                        // debug line.
                        var p = Settings.GetPlcInfo().Where(plc => plc.ip == model.host && plc.deviceType == "1").FirstOrDefault();
                        if (p != null)
                        {
                            // Reads res.result[0]. If the gateway returned a missing or empty
                            // result array, this throws, the catch below logs it, and the parsed
                            // res is still returned.
                            CMMLog.Debug($"读取输出寄存器数据 03 功能MODBUS参数:IP:{readip},包装机号：{p.location},通道地址为{model.addr},端口为{model.port},返回值{res.result[0]}");
                        }
                    }
                    else if (res.errCode == 1025) {
                        // For errCode 1025 the log line includes the sent JSON instead of a value.
                        // Other nonzero codes are not logged here at all.
                        var p = Settings.GetPlcInfo().Where(plc => plc.ip == model.host && plc.deviceType == "1").FirstOrDefault();
                        if (p != null)
                        {
                            CMMLog.Debug($"【1025异常】读取输出寄存器数据 03 功能MODBUS参数:IP:{readip},包装机号：{p.location}，通道地址为{model.addr},端口为{model.port},发送值{_content}");
                        }
                    }
                }
                else
                    Console.WriteLine($"读取输出寄存器数据 03 功能MODBUS参数为空:IP:{readip},通道地址为{model.addr},端口为{model.port},发送值{_content}");
            }
            catch (Exception ex)
            {
                CMMLog.Error($"读取输出寄存器数据03功能抛出异常,IP:{readip},通道为:{model.addr},读取数量为：{model.dataNum},异常信息：{ex.Message}");
            }
            return res;
        }

        /// <summary>
        /// (0X04)读输入寄存器当前状态-访问继电器，读取继电器输入寄存器状态
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static OITcpHelper.RegisterReadOutPutResult RegisterReadInPut(OITcpHelper.RegisterReadOutPutModel model)
        {
            // Function 04 reuses the 03 request and result types and differs only in the endpoint
            // path. It does not check or update readip, so it never waits and never delays a later
            // register call.
            OITcpHelper.RegisterReadOutPutResult res = null;
            var _content = JsonConvert.SerializeObject(model);
            string strResult = apiHelper.WebPost(url + "/api/modbus/register/readinput?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.RegisterReadOutPutResult>(strResult);
            }
            return res;
        }

        /// <summary>
        ///  (0X05)RD写单个输出线圈开关-向继电器写入单个线圈输出状态
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static OITcpHelper.BaseResponseModel RelayWriteOutPut(OITcpHelper.RelayWriteOutPutModel model)
        {
            // Same shape as RelayReadOutPut: the request and raw reply are logged, then the reply
            // is parsed, or null is returned when it is empty.
            OITcpHelper.BaseResponseModel res = null;
            var _content = JsonConvert.SerializeObject(model);
            string strResult = apiHelper.WebPost(url + "/api/modbus/relay/writeoutput?access_token=" + token, _content, "", "", "application/json");
            Console.WriteLine("写单个输出线圈 modbus/relay/writeoutput req=" + _content + " res=" + strResult);
            Bridedex.obroMex.Common.CMMLog.Info("写单个输出线圈 modbus/relay/writeoutput req=" + _content + " res=" + strResult);
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(strResult);
            }
            return res;
        }

        /// <summary>
        /// RD写单个输出-向继电器输出寄存器，写入单个寄存器
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static OITcpHelper.BaseResponseModel RegisterWriteOutPut(OITcpHelper.RegisterWriteOutPutModel model, string caller = "")
        {
            // caller is only prepended to the debug log line, which lets the log show which code
            // path issued the write.
            OITcpHelper.BaseResponseModel res = null;
            var _content = JsonConvert.SerializeObject(model);
            // Same per-host spacing as RegisterReadOutPut, sharing the same readip. A write right
            // after a read or write to the same host therefore waits over one second.
            if (model.host == readip)
            {
                DateTime nowTime = DateTime.Now;
                int flag = 1;
                while (flag == 1)
                {
                    if (DateTime.Now.Subtract(nowTime).TotalSeconds > 1)
                    {
                        flag = 2;
                        readip = model.host;
                    }
                }
            }
            else
            {
                readip = model.host;
            }
            CMMLog.Debug(caller+"写单个输出寄存器06功能：IP:" + readip + ",URL：" + url + "/api/modbus/register/writeoutput?access_token=" + token + ",写入数据：" + _content);
            string strResult = apiHelper.WebPost(url + "/api/modbus/register/writeoutput?access_token=" + token, _content, "", "", "application/json");
            // On an empty reply res stays null and no retry follows, because the retry branch
            // below needs a parsed errCode.
            if (strResult != "")
                res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(strResult);
            else
                CMMLog.Error("写单个输出寄存器06功能写入值：异常：IP:" + readip + ",返回值feedback为空！返回值：" + strResult);
            try
            {
                // Success is only logged. The branches below handle a parsed errCode of 1025 and
                // any other nonzero code, in that order.
                if (res != null && res.errCode == 0)
                {
                    CMMLog.Debug($"写单个输出寄存器 06 功能MODBUS参数：IP:{readip},通道地址为{model.addr},端口为：{model.port},错误码：{res.errCode},返回信息：{res.errMsg}");
                }
                else if (res.errCode == 1025)
                {
                    // A 1025 reply is logged, if the PLC is known, and returned as is, without any
                    // retry.
                    var p = Settings.GetPlcInfo().Where(plc => plc.ip == model.host && plc.deviceType == "1").FirstOrDefault();
                    if (p != null)
                    {
                        CMMLog.Error($"【1025异常】读取输出寄存器数据 03 功能MODBUS参数:IP:{readip},当前包装机号：{p.location},通道地址为{model.addr},端口为{model.port},发送值{_content}");
                    }
                }
                else if(res.errCode == 1125 || res.errCode != 0){
                    // time starts at the moment of the failure, so even the first retry is delayed
                    // by 300 ms.
                    DateTime time = DateTime.Now;
                    int tmpi = 3;
                    int tmpj = 0;
                    while (tmpi > 0)
                    {
                        // Three more attempts, whatever each answers, spaced at least 300 ms apart
                        // (a busy wait).
                        if ((DateTime.Now.Subtract(time).TotalMilliseconds) >= 300) {
                            var mstrResult = apiHelper.WebPost(url + "/api/modbus/register/writeoutput?access_token=" + token, _content, "", "", "application/json");
                            CMMLog.Debug($"【1125异常】重新读取写入寄存器数据06-第{tmpj + 1}次:IP:{readip},写入数据：{_content}，Url:{url}/api/modbus/register/readoutput?access_token={token}");
                            tmpi--;
                            tmpj++;
                            time = DateTime.Now;
                            // An empty retry reply leaves res as it was. res therefore ends up
                            // holding the last non-empty reply.
                            if (mstrResult != "")
                            {
                                // Each non-empty reply replaces res and the loop keeps going.
                                // Example: retry 1 returns 0 and retry 2 returns 1125, so the
                                // method returns 1125. Also, a reply that parses to null makes the
                                // errCode read throw, which the catch below logs.
                                res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(mstrResult);
                                if (res.errCode == 0)
                                {
                                    CMMLog.Debug($"【1125异常】写单个输出寄存器 06 功能MODBUS参数-第{tmpj + 1}次:IP:{readip},通道地址为{model.addr},端口为{model.port},发送值{_content},错误码：{res.errCode},返回信息：{res.errMsg}");
                                    readip = model.host;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error($"写单个输出寄存器06功能功能抛出异常:IP:{readip},通道为:{model.addr},写入值为：{model.data},异常信息：{ex.Message}");
            }

            // The caller gets the last parsed reply, or null if the first reply was empty.
            return res;
        }

        /// <summary>
        ///  (0X0F)RD写多个输出线圈开关-向继电器写入多个线圈输出状态  -很少使用
        /// </summary>
        public static void RelayWriteOutPutMulti()
        {
            var ret = new OITcpHelper.RelayWriteOutPutModelMulti();
            var _content = JsonConvert.SerializeObject(ret);
            string strResult = apiHelper.WebPost(url + "/api/modbus/relay/writeoutputmulti?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                var res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(strResult);
            }
        }

        /// <summary>
        /// (0X10)WD写多个输出寄存器读写寄存器传感器数据(0000~ffff)-向继电器写入多个线圈输出状态
        /// </summary>
        public static void RegisterWriteOutPutMulti()
        {
            var ret = new OITcpHelper.RegisterWriteOutPutModelMulti();
            var _content = JsonConvert.SerializeObject(ret);
            string strResult = apiHelper.WebPost(url + "/api/modbus/register/writeoutputmulti?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                var res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(strResult);
            }
        }

        /// <summary>
        /// (16)WD写多个输出寄存器读write传感器数据(0000~ffff)-向继电器写入多个线圈输出状态
        /// </summary>
        public static OITcpHelper.BaseResponseModel RegisterWriteOutPutMulti(OITcpHelper.RegisterWriteOutPutModelMulti model, string caller = "")
        {
            // This overload takes a filled model and returns the gateway reply. The parameterless
            // overload of the same name posts a default-constructed model and returns nothing.
            OITcpHelper.BaseResponseModel res = null;
            var _content = JsonConvert.SerializeObject(model);
            // Same per-host spacing as the 03 and 06 methods, all sharing readip. The extra
            // assignment after the loop does not change readip, because it already equals
            // model.host.
            if (model.host == readip)
            {
                DateTime nowTime = DateTime.Now;
                int flag = 1;
                while (flag == 1)
                {
                    if (DateTime.Now.Subtract(nowTime).TotalSeconds > 1)
                    {
                        flag = 2;
                        readip = model.host;
                    }
                }
                readip = model.host;
            }
            else 
            {
                readip = model.host;
            }
            CMMLog.Debug(caller+"写多个输出寄存器16功能：IP:" + readip + ",URL:" + url + "/api/modbus/register/writeoutputmulti?access_token=" + token + ",写入数据：" + _content);
            // The body is serialized once, before the wait, and is reused unchanged by every retry
            // below.
            string strResult = apiHelper.WebPost(url + "/api/modbus/register/writeoutputmulti?access_token=" + token, _content, "", "", "application/json");
            if (strResult != "")
            {
                res = JsonConvert.DeserializeObject<OITcpHelper.BaseResponseModel>(strResult);
            }
            else
                CMMLog.Error("写多个输出寄存器16功能：异常：IP:" + readip + ",返回值feedback为空！");
            try
            {
                // As in RegisterWriteOutPut, success is only logged, 1025 is only logged, and
                // every other nonzero code leads to retries.
                if (res != null && res.errCode == 0)
                {
                    CMMLog.Debug($"写多个输出寄存器16功能：IP:{readip},通道地址为{model.addr},端口为{model.port},发送值{_content},错误码：{res.errCode},错误信息：{res.errMsg}");
                }
                else if (res.errCode == 1025)
                {
                    var p = Settings.GetPlcInfo().Where(plc => plc.ip == model.host && plc.deviceType == "1").FirstOrDefault();
                    if (p != null)
                    {
                        CMMLog.Error($"【1025异常】写多个输出寄存器16功能:IP:{readip},包装机号：{p.location}，通道地址为{model.addr},端口为{model.port},发送值{_content}");
                    }
                }
                else if (res.errCode == 1125 || res.errCode != 0) {
                    // Unlike the 06 method, there is no delay between these attempts, so the three
                    // posts go out one after another as fast as the gateway answers.
                    int i = 3;
                    int j = 0;
                    while (i > 0)
                    {
                        // strReq1 is only used for logging; the request body is the _content
                        // serialized before the first attempt. There are three more attempts,
                        // whatever each answers.
                        var strReq1 = JsonConvert.SerializeObject(model);
                        var strRes = apiHelper.WebPost(url + "/api/modbus/register/writeoutputmulti?access_token=" + token, _content, "", "", "application/json");
                        CMMLog.Debug($"重新读取写入多个寄存器16功能输入数据-第{j + 1}次:req:{strReq1},ip:{readip}");
                        CMMLog.Debug($"重新读取写入多个寄存器数据16功能请求URL-第{j + 1}次:readUrl:{url}/api/modbus/register/readoutput?access_token={token}");
                        i--;
                        j++;
                        if (strRes != "")
                        {
                            // The reply is parsed as RegisterReadOutPutResult, so the returned
                            // object is that subtype. Callers typed to BaseResponseModel see only
                            // errCode and errMsg, and any result array is carried along unread.
                            res = JsonConvert.DeserializeObject<OITcpHelper.RegisterReadOutPutResult>(strRes);
                            // A successful retry is logged but does not stop the loop. A later
                            // non-empty reply replaces res, which is then what the method returns.
                            if (res.errCode == 0)
                            {
                                CMMLog.Debug($"写多个输出寄存器 16 功能MODBUS参数-第{j + 1}次,通道地址为{model.addr},端口为{model.port},发送值{_content},返回值{res.errCode},{res.errMsg}");
                                Console.WriteLine($"写多个输出寄存器 16 功能MODBUS参数-第{j + 1}次,通道地址为{model.addr},端口为{model.port},发送值{_content},返回值{res.errCode},{res.errMsg}");
                                readip = model.host;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log includes model.data, which is an int array, so it prints the array's
                // type name rather than its values.
                CMMLog.Error($"写多个输出寄存器16功能:异常：IP:{readip},通道为:{model.addr},写入值为：{model.data}，异常信息：{ex.Message}");
            }


            // Returns null when the first reply was empty; otherwise the first reply or the last
            // non-empty retry reply.
            return res;
        }
    }
}
