/*
 * Tests of the program's TCP links, each run against real sockets on loopback addresses. One test
 * starts the built service as a mono child process and checks that frames ending in "$$" come back
 * unchanged. One hosts an AppServer of WCSSession and checks how SessionInstance tracks sessions
 * and writes to them with PLCSend. One checks that TcpServer.SendTcpMsg connects to a listening
 * device and sends the bytes a hex string spells. Receive and Connect are the shared socket
 * helpers, and xUnit's new instance per test runs Plant.Ready before each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bridedex.obroMex.CalsaLor;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using Xunit;

namespace amswcs.Tests
{
    public class DeviceLinkTests
    {
        public DeviceLinkTests()
        {
            Plant.Ready();
        }

        /// <summary>
        /// Loops until exactly count bytes have arrived, because one Receive may return fewer. The
        /// 10-second timeout makes a missing byte end in a SocketException instead of a hang.
        /// </summary>
        internal static string Receive(Socket socket, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            socket.ReceiveTimeout = 10000;
            while (read < count)
                read += socket.Receive(buffer, read, count - read, SocketFlags.None);
            return Encoding.ASCII.GetString(buffer);
        }

        /// <summary>
        /// Binds to the given local address with an ephemeral port, so the server sees that chosen
        /// source address. It retries while the server is still starting: failures 0 to 99 are
        /// caught with a 200 ms pause, about 20 seconds in all, and the 101st failure propagates
        /// because the filter is then false.
        /// </summary>
        internal static Socket Connect(string from, int port)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(from), 0));
            for (int i = 0; ; i++)
            {
                try { socket.Connect("127.0.0.1", port); return socket; }
                catch (SocketException) when (i < 100) { Thread.Sleep(200); }
            }
        }

        [Fact]
        public void TheStartedServiceEchoesEveryFrame()
        {
            // Runs the service from the test output directory without a shell, with stdin and
            // stdout redirected away from the test runner.
            var start = new ProcessStartInfo("mono", "amswcs.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var service = Process.Start(start))
            {
                try
                {
                    using (var socket = Connect("127.0.0.1", 8800))
                    {
                        // Two frames in one send are echoed as all 8 bytes.
                        socket.Send(Encoding.ASCII.GetBytes("AB$$CD$$"));
                        Assert.Equal("AB$$CD$$", Receive(socket, 8));
                        socket.Send(Encoding.ASCII.GetBytes("EF"));
                        // The pause makes the two pieces arrive separately, and the echo must
                        // still carry all five bytes in order.
                        Thread.Sleep(300);
                        socket.Send(Encoding.ASCII.GetBytes("G$$"));
                        Assert.Equal("EFG$$", Receive(socket, 5));
                    }
                }
                finally
                {
                    // Kill runs in finally, so the child process does not outlive a failed
                    // assertion.
                    service.Kill();
                }
            }
        }

        [Fact]
        public void SessionsAreKeptOnePerAddressUntilClosed()
        {
            SessionInstance.Instance.Initialize();
            var server = new AppServer<WCSSession, BinaryRequestInfo>(new WCSServer.MsgPackReceiveFilterFactory());
            server.Setup(8810);
            server.Start();
            try
            {
                Func<string[]> ports = () => SessionInstance.Instance.WCSSessionList.Where(s => s.RemoteEndPoint.Address.ToString() == "127.0.0.5").Select(s => s.RemoteEndPoint.Port.ToString()).ToArray();
                using (var first = Connect("127.0.0.5", 8810))
                {
                    first.Send(Encoding.ASCII.GetBytes("A$$"));
                    Receive(first, 3);
                    using (var second = Connect("127.0.0.5", 8810))
                    {
                        second.Send(Encoding.ASCII.GetBytes("B$$"));
                        Receive(second, 3);
                        // After the second client from the same address sends its frame, only its
                        // port is listed, so one session is kept per address.
                        Assert.Equal(new[] { ((System.Net.IPEndPoint)second.LocalEndPoint).Port.ToString() }, ports());
                        Assert.True(SessionInstance.Instance.PLCSend("127.0.0.5", ((System.Net.IPEndPoint)second.LocalEndPoint).Port, "HI"));
                        Assert.Equal("HI", Receive(second, 2));
                        second.Shutdown(SocketShutdown.Both);
                    }
                    // Polls for up to 5 seconds, 50 times 100 ms, for the closed session to leave
                    // the list.
                    for (int i = 0; i < 50 && ports().Length > 0; i++)
                        Thread.Sleep(100);
                    Assert.Empty(ports());
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HexMessageToADeviceConnectsFirstAndReportsTheSend()
        {
            var device = new TcpListener(System.Net.IPAddress.Parse("127.0.0.43"), 3002);
            device.Start();
            try
            {
                // "41 42" is hex for the ASCII bytes "AB". The listener queues the connection, so
                // it can be accepted after SendTcpMsg has returned true.
                Assert.True(ZENDARIX.WCS.JalbeTix.TcpServer.SendTcpMsg("127.0.0.43", 3002, "41 42"));
                using (var socket = device.AcceptSocket())
                    Assert.Equal("AB", Receive(socket, 2));
            }
            finally
            {
                device.Stop();
            }
        }
    }
}
