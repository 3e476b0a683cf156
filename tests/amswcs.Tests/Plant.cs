using System;
using System.IO;
using System.Threading;

namespace amswcs.Tests
{
    /// <summary>
    /// What every test class needs before it runs: call Plant.Ready() in its constructor.
    /// Keeps standard input open, so the Web API that ProtocolAnalysis starts stays up
    /// (it stops at the first console line, as the program does).
    /// </summary>
    public static class Plant
    {
        private static readonly object locker = new object();
        private static bool ready;

        public static void Ready()
        {
            lock (locker)
            {
                if (ready)
                    return;
                Console.SetIn(new OpenInput());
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
