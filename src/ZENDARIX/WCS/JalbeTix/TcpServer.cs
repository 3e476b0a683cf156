/*
 * Keeps one outbound TCP socket per device IP in shared static maps and sends hex-encoded commands
 * over it. SendTcpMsg looks up the socket by IP. If there is none, it calls ReConnect to open one
 * and then retries once. A disconnected or failing socket is closed and dropped, so a later call
 * reconnects. Hex2Bytes turns the message text into the bytes written to the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SqlSugar;

namespace ZENDARIX.WCS.JalbeTix
{
    public class TcpServer
    {
        /// <summary>
        /// Keyed by IP alone, so an IP maps to at most one socket whatever the port; the port is
        /// used only when connecting.
        /// </summary>
        public static Dictionary<string, Socket> clients = new Dictionary<string, Socket>();
        /// <summary>
        /// One 1024-byte buffer per IP, created on the first successful connect and kept across
        /// reconnects.
        /// </summary>
        public static Dictionary<string, byte[]> buffers = new Dictionary<string, byte[]>();


        public static void ReConnect(string ip, int port)
        {
            Console.WriteLine($"设备重连：ip:{ip},Port:{port}");
            // Any existing socket for the IP is closed and removed first, so if the new connect
            // fails the IP has no entry at all.
            if (clients.Keys.Contains(ip))
            {
                clients[ip].Close();
                clients.Remove(ip);
                Console.WriteLine($"Close Tcp ：{ip},Port:{port}");
            }
            Socket clientSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Connect blocks until it succeeds or throws. On failure the new socket is closed
                // and only a console message is left, and callers see the failure as the IP still
                // missing from clients.
                clientSocket.Connect(new IPEndPoint(IPAddress.Parse(ip), port));
                if (clients.Keys.Contains(ip)) clients[ip] = clientSocket;
                else clients.Add(ip, clientSocket);

                if (!buffers.Keys.Contains(ip)) buffers.Add(ip, new byte[1024]);
                Console.WriteLine($"重连成功：ip:{ip},Port:{port}");
            }
            catch (SocketException se)
            {
                clientSocket.Close();
                Console.WriteLine($"Error: {se.Message}");
            }
            catch (Exception ep)
            {
                clientSocket.Close();
                Console.WriteLine($"Error: {ep.Message}");
            }
        }


        /// <summary>
        /// Returns true only when the bytes were handed to Socket.Send; a failed send or a closed
        /// socket is closed and removed from clients.
        /// </summary>
        public static bool SendTcpMsg(string ip, int port, string msg)
        {
            try
            {
                Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】,ip:{ip},port:{port},msg:{msg}");
                if (clients.Keys.Contains(ip))
                {
                    Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 111111");
                    var client = clients[ip];
                    client.ReceiveTimeout = 200;//减小接收超时值，确保可以立即处理下一条命令
                    if (client.Connected)
                    {
                        Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 2222222222");
                        try
                        {
                            Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 33333333");
                            // A malformed hex string throws FormatException, which the inner catch
                            // does not handle; the outer catch logs it and false is returned with
                            // the socket kept.
                            byte[] bytes = Hex2Bytes(msg);
                            Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 4444444444");
                            client.Send(bytes);
                            Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 5555555555");
                            Console.WriteLine($"Send data: {msg}");
                            return true;
                        }
                        catch (SocketException se)
                        {
                            Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 66666666");
                            Console.WriteLine(se.Message);
                            client.Close();
                            clients.Remove(ip);
                        }

                    }
                    else
                    {
                        // A socket found disconnected is dropped and false returned without
                        // reconnecting; the next call takes the missing-entry branch and
                        // reconnects.
                        client.Close();
                        clients.Remove(ip);
                    }

                }
                else
                {
                    Bridedex.obroMex.Common.CMMLog.Info($"【SendTcpMsg】 777777777777");
                    Console.WriteLine("未找到设备的链接：" + ip);
                    // The retry finds the entry and so cannot reach this branch again, which
                    // limits the recursion to one level.
                    ReConnect(ip, port);
                    // The retried send's result is passed back.
                    if (clients.Keys.Contains(ip)) return SendTcpMsg(ip, port, msg);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("err :" + e.Message);
            }

            return false;
        }

        internal static byte[] Hex2Bytes(string hexString)
        {

            // For example "01 0A FF" becomes "010AFF", and each two-character pair is parsed as
            // base 16, giving bytes 0x01, 0x0A, 0xFF.
            hexString = hexString.Replace(" ", "");
            if (hexString.Length % 2 != 0) hexString += " ";

            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++) returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);

            return returnBytes;
        }

    }
}
