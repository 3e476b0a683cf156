/*
 * Keeps the server-wide list of connected controller sessions and routes outgoing data to them.
 * WCSSession adds itself through AddSession when it starts and leaves through SessionRemove when
 * it closes. Senders look a session up by address, by address and port, or by session ID, then
 * call its Send. Initialize must run before any frame arrives, because sessions hand received data
 * to _IProtocolAnalysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Bridedex.obroMex.Model;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Factroy;
using Bridedex.obroMex.Interface;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.DeviceDriver;


namespace Bridedex.obroMex.CalsaLor
{
    /// <summary>
    /// Registry of live controller sessions, reached through the static Instance. Sessions start,
    /// close and receive on their own threads, so every use of the list locks it.
    /// </summary>
    public class SessionInstance
    {
        /// <summary>
        /// Each member below locks on this list itself, so outside code that walks the public list
        /// should lock it too.
        /// </summary>
        public List<WCSSession> WCSSessionList = new List<WCSSession>();
        /// <summary>
        /// Null until Initialize runs; WCSSession.HandleUnknownRequest calls it for every received
        /// frame.
        /// </summary>
        public IProtocolAnalysis _IProtocolAnalysis;
        private static readonly SessionInstance instance = new SessionInstance();
        public static SessionInstance Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Other instances can be built, but sessions register only with Instance, so a separate
        /// instance never sees them.
        /// </summary>
        public SessionInstance()
        {
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize()
        {
            _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
        }

        /// <summary>
        /// Caps registrations: a new session is added only while the list holds this many entries
        /// or fewer.
        /// </summary>
        private const int DeviceAuthNumber = 100;//设备授权数
        /// <summary>
        /// 接收客户端 
        /// </summary>
        public void AddSession(WCSSession session)
        {
            // The lock covers the whole if statement, so the duplicate check, the removals and the
            // add happen as one step; a session whose ID is already listed is left as is.
            lock (WCSSessionList)
            if (!WCSSessionList.Exists(p => p.SessionID == session.SessionID))
            {
                // Entries from the newcomer's address are dropped first. The port is not compared.
                WCSSessionList.RemoveAll(a => a.RemoteEndPoint.Address
                     .Equals(session.RemoteEndPoint.Address)
                     );
                var delquery = from p in WCSSessionList
                               where (p.RemoteEndPoint.Address.Equals(session.RemoteEndPoint.Address))
                               select p;
                foreach (var item in delquery)
                {
                    WCSSessionList.Remove(item);
                }
                // Past the cap the session stays connected but unregistered, so no send by address
                // or ID will find it.
                if (WCSSessionList.Count <= DeviceAuthNumber)
                {
                    WCSSessionList.Add(session);
                }
            }
        }

        private void PrintSession()
        {
            lock (WCSSessionList)
            WCSSessionList.ForEach(session => Console.WriteLine($"{session.RemoteEndPoint.Address}:{session.RemoteEndPoint.Port}"));
        }

        /// <summary>
        /// 向PLC 发送数据
        /// </summary>
        public bool PLCSend(string ip,int port, string msg)
        {
            bool result = false;
            WCSSession sessionModel;
            // Only the lookup is locked; Send runs after release, so a slow send does not block
            // other threads using the list.
            lock (WCSSessionList)
                sessionModel = WCSSessionList.Find(p => p.RemoteEndPoint.Address.ToString() == ip && p.RemoteEndPoint.Port==port);
            if (sessionModel != null)
            {
                // The text goes out as UTF-8 bytes exactly as given; no 0x24 0x24 terminator is
                // appended here.
                var msgByte = System.Text.Encoding.UTF8.GetBytes(msg);

                sessionModel.Send(msgByte, 0, msgByte.Length);
                result = true;
            }
            else
            {
                Console.WriteLine($"{ip}:{port}连接不存在");
            }
            return result;
        }
        /// <summary>
        /// Sends the array unchanged; WCSSession uses this to echo each frame with its terminator
        /// restored.
        /// </summary>
        public bool PLCSend(string ip, int port, byte[] data)
        {
            bool result = false;
            WCSSession sessionModel;
            lock (WCSSessionList)
                sessionModel = WCSSessionList.Find(p => p.RemoteEndPoint.Address.ToString() == ip && p.RemoteEndPoint.Port == port);
            if (sessionModel != null)
            {
                sessionModel.Send(data, 0, data.Length);
                result = true;
            }
            else
            {
                Console.WriteLine($"{ip}:{port}连接不存在");
            }
            return result;
        }
        /// <summary>
        /// 向PLC 发送数据
        /// </summary>
        public bool PLCSend(string ip, string msg)
        {
            bool result = false;
            WCSSession sessionModel;
            lock (WCSSessionList)
                sessionModel = WCSSessionList.Find(p => p.RemoteEndPoint.Address.ToString() == ip);
            if (sessionModel != null)
            {
                var msgByte = System.Text.Encoding.UTF8.GetBytes(msg);
                    sessionModel.Send(msgByte, 0, msgByte.Length);
                    result = true;
            }
            // Unlike the port overloads, a miss here logs nothing and just returns false.
            return result;
        }
        /// <summary>
        /// 向PLC 发送数据
        /// </summary>
        public bool PLCSendForSessionID(string sessionID, string msg)
        {
            bool result = false;
            WCSSession sessionModel;
            lock (WCSSessionList)
                sessionModel = WCSSessionList.Find(p => p.SessionID == sessionID);
            if (sessionModel != null)
            {
                CMMLog.Info("PLC IP=" + sessionModel.RemoteEndPoint.Address.ToString());
                var msgByte = System.Text.Encoding.UTF8.GetBytes(msg);
                sessionModel.Send(msgByte, 0, msgByte.Length);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sessionID"></param>
        public void SessionRemove(string sessionID)
        {
            
            lock (WCSSessionList)
            if (WCSSessionList.Count > 0)
            {
                WCSSession wCSSession = WCSSessionList.Find(a => a.SessionID == sessionID);
                if (wCSSession != null)
                    WCSSessionList.Remove(wCSSession);
            }
        }

        /// <summary>
        /// 删除重复的设备号连接
        /// </summary>
        /// <param name="sessionID"></param>
        public void RemoveRepeatDeviceCodeForSession(string sessionID, string deviceCode)
        {
            // The query only runs inside the lock, when ToList copies the matches; that copy lets
            // the loop remove items from the list it was drawn from.
            var delquery = from p in WCSSessionList
                           where (p.SessionID != sessionID && p.deviceCode == deviceCode)
                           select p;
            lock (WCSSessionList)
            foreach (var item in delquery.ToList())
            {
                WCSSessionList.Remove(item);
            }
        }

        /// <summary>
        /// 删除除当前的IP下的所有key
        /// </summary>
        /// <param name="ip"></param>
        public void RemoveSessionExcludeFromIP(string ip)
        {
            // Compares address strings, so every session from ip survives whatever its port, and
            // all others are removed.
            var delquery = from p in WCSSessionList
                           where (p.RemoteEndPoint.Address.ToString() != ip)
                           select p;
            lock (WCSSessionList)
            foreach (var item in delquery.ToList())
            {
                WCSSessionList.Remove(item);
            }
        }

        /// <summary>
        /// 更新设备code
        /// </summary>
        public void UpdateDeviceCodeForSessionID(string sessionID,string deviceCode)
        {            
            WCSSession wCSSession;
            lock (WCSSessionList)
                wCSSession = WCSSessionList.Find(p => p.SessionID == sessionID);
            if (wCSSession != null)
            {
                // The write happens after the lock is released, on the session object rather than
                // the list.
                wCSSession.deviceCode = deviceCode;                
            }
        }

    }
}
