using System;
using System.Threading;
using Bridedex.obroMex.JalbeTix;

namespace Bridedex.obroMex.CalsaLor
{
    /// <summary>
    /// Starts the device server on the port from the settings (DeviceServerPort) and keeps the
    /// process alive.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(XmlHelper.GetElementValue("DeviceServerPort"));
            var server = new WCSServer();
            server.Setup(port);
            server.Start();
            Console.WriteLine("device server listening on port " + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
