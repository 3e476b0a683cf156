/*
 * Represents one controller connection, which registers itself in SessionInstance on start and
 * removes itself on close. Each received frame becomes a lowercase hex string. That string goes to
 * the protocol analysis twice, once as hex with the session ID and once decoded to ASCII text
 * without it. The frame is then sent back to its sender with the 0x24 0x24 terminator as an
 * acknowledgement.
 */
using System;
using System.Linq;
using System.Text;
using Bridedex.obroMex.Common;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace Bridedex.obroMex.CalsaLor
{
    public class WCSSession : AppSession<WCSSession, BinaryRequestInfo>
    {

        //设备号
        public string deviceCode { get; set; }


        protected override void OnSessionStarted()
        {
            SessionInstance.Instance.AddSession(AppServer.GetSessionByID(SessionID));
            string msg = DateTime.Now.ToString() + "-" + "a new Session connectioned" + ",new Client Ip=" + RemoteEndPoint.Address + " and Port=" + RemoteEndPoint.Port;
            Console.WriteLine(msg); 
        }

        protected override void HandleUnknownRequest(BinaryRequestInfo requestInfo)
        {
            // For a body of 0x01 0xAB, BitConverter gives "01-AB", which becomes "01ab".
            string message_HexString = BitConverter.ToString(requestInfo.Body, 0).Replace("-", string.Empty).ToLower();
            WCSSession session = AppServer.GetSessionByID(SessionID);
            var ip = session.RemoteEndPoint.Address.ToString();
            int port = session.RemoteEndPoint.Port;
            SessionInstance.Instance._IProtocolAnalysis.StringRequestInfo(message_HexString
                    , ip
                    , port
                    , session.SessionID);
            // Round-trips the hex back to bytes and reads them as ASCII, where any byte above 0x7F
            // becomes '?'.
            SessionInstance.Instance._IProtocolAnalysis.StringRequestInfo(hexToStr(message_HexString)
                    , ip
                    , port);
            // Copies the body and re-adds the terminator so the echo arrives as one complete
            // frame.
            var bodyData = requestInfo.Body.ToList();
            bodyData.Add(0x24);
            bodyData.Add(0x24);
            SessionInstance.Instance.PLCSend(ip, port, bodyData.ToArray());//发送回馈确认信号            
        }

        /// <summary>
        /// 16进制字符串转ASCII字符串
        /// </summary>
        /// <param name="hexString">16进制字符串</param>
        /// <returns></returns>
        private static string hexToStr(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            // For "4142" this yields the bytes 0x41 and 0x42, which ASCII decodes to "AB".
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return Encoding.ASCII.GetString(returnBytes);
        }



        protected override void HandleException(Exception e)
        {
            // Sends the exception message back to the peer as text.
            this.Send("Application error: {0}", e.Message);
        }

        protected override void OnSessionClosed(CloseReason reason)
        {
            //删除Session
            SessionInstance.Instance.SessionRemove(SessionID);
            // Removal runs first, so the registry stops returning this session for sends while it
            // closes.
            base.OnSessionClosed(reason);
            var msg = DateTime.Now.ToString() + "-" + "a connection" + " Client Ip=" + RemoteEndPoint.Address + " and Port=" + RemoteEndPoint.Port + " is SocketClosed";

            Console.WriteLine(msg);
            CMMLog.Debug(msg);
        }
    }
}
