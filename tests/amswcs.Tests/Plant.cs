using System;
using System.IO;
using System.Threading;
using Bridedex.obroMex.DeviceDriver;
using Peers;

namespace amswcs.Tests
{
    /// <summary>
    /// What every test class needs before it runs: call Plant.Ready() in its constructor.
    /// Keeps standard input open, so the Web API that ProtocolAnalysis starts stays up
    /// (it stops at the first console line, as the program does).
    /// Starts the stand-in servers (Plant.Peers, on the settings' http://127.0.0.1:8803/) and loads
    /// the hardware access objects from the settings, as WCSServer does.
    /// </summary>
    public static class Plant
    {
        private static readonly object locker = new object();
        private static bool ready;

        public static PeerServer Peers { get; private set; }

        public static void Ready()
        {
            lock (locker)
            {
                if (ready)
                    return;
                Console.SetIn(new OpenInput());
                Peers = PeerServer.Start("http://127.0.0.1:8803/");
                HardwareAccessHelper.Instance.Initialize();
                HardwareAccessHelper.Instance.ProgramDataInit();
                HardwareAccessHelper.Instance.ArchivesInit();
                ready = true;
            }
        }

        private class OpenInput : TextReader
        {
            public override string ReadLine()
            {
                Thread.Sleep(Timeout.Infinite);
                return null;
            }
        }
    }
}
