// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase), which no package registry here serves.
// Only the members amswcs calls: a TCP listener whose sessions cut frames with a receive filter
// and hand every request to HandleUnknownRequest (the program registers no commands).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase
{
    public interface IAppServer
    {
    }

    public interface IAppSession
    {
        string SessionID { get; }
    }

    /// <summary>
    /// Only four reasons exist in this stub; SuperSocket's CloseReason also has ServerClosing,
    /// ApplicationError, TimeOut, ProtocolError and InternalError.
    /// </summary>
    public enum CloseReason
    {
        Unknown,
        ServerShutdown,
        ClientClosing,
        SocketError
    }

    public abstract class AppServerBase<TAppSession, TRequestInfo> : IAppServer
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private readonly IReceiveFilterFactory<TRequestInfo> receiveFilterFactory;
        private readonly ConcurrentDictionary<string, TAppSession> sessions = new ConcurrentDictionary<string, TAppSession>();
        private TcpListener listener;
        private int port;

        protected AppServerBase(IReceiveFilterFactory<TRequestInfo> receiveFilterFactory)
        {
            this.receiveFilterFactory = receiveFilterFactory;
        }

        /// <summary>
        /// Only the port is stored and true is always returned; SuperSocket's Setup builds the
        /// server configuration and returns false when that fails.
        /// </summary>
        public bool Setup(int port)
        {
            this.port = port;
            return true;
        }

        /// <summary>
        /// Always returns true here, and a port already in use makes TcpListener.Start throw,
        /// whereas SuperSocket's Start returns false when it cannot start.
        /// </summary>
        public bool Start()
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "accept:" + port }.Start();
            return true;
        }

        public void Stop()
        {
            listener?.Stop();
            foreach (var session in sessions.Values)
                session.Close(CloseReason.ServerShutdown);
        }

        public abstract TAppSession GetSessionByID(string sessionID);

        protected TAppSession FindSession(string sessionID)
        {
            TAppSession session;
            return sessionID != null && sessions.TryGetValue(sessionID, out session) ? session : null;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                var session = new TAppSession();
                var endPoint = (IPEndPoint)socket.RemoteEndPoint;
                session.Attach(this, socket, endPoint, receiveFilterFactory.CreateFilter(this, session, endPoint));
                sessions[session.SessionID] = session;
                // Each session reads on its own background thread with blocking Receive calls,
                // where SuperSocket uses asynchronous socket events.
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        internal void Forget(TAppSession session)
        {
            TAppSession removed;
            sessions.TryRemove(session.SessionID, out removed);
        }
    }

    public class AppServer<TAppSession, TRequestInfo> : AppServerBase<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        public AppServer(IReceiveFilterFactory<TRequestInfo> receiveFilterFactory) : base(receiveFilterFactory)
        {
        }

        public override TAppSession GetSessionByID(string sessionID)
        {
            return FindSession(sessionID);
        }
    }

    public abstract class AppSession<TAppSession, TRequestInfo> : IAppSession
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class, IRequestInfo
    {
        private Socket socket;
        private IReceiveFilter<TRequestInfo> filter;
        private int closed;

        public virtual AppServerBase<TAppSession, TRequestInfo> AppServer { get; private set; }
        public string SessionID { get; private set; }
        public virtual IPEndPoint RemoteEndPoint { get; private set; }

        internal void Attach(AppServerBase<TAppSession, TRequestInfo> server, Socket socket, IPEndPoint remoteEndPoint, IReceiveFilter<TRequestInfo> filter)
        {
            AppServer = server;
            SessionID = Guid.NewGuid().ToString();
            RemoteEndPoint = remoteEndPoint;
            this.socket = socket;
            this.filter = filter;
        }

        internal void Run()
        {
            Guard(OnSessionStarted);
            var buffer = new byte[4096];
            var reason = CloseReason.ClientClosing;
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                {
                    int offset = 0, length = read, rest;
                    do
                    {
                        var request = filter.Filter(buffer, offset, length, true, out rest);
                        if (request != null)
                            Guard(() => HandleUnknownRequest(request));
                        offset += length - rest;
                        length = rest;
                    } while (rest > 0);
                }
            }
            catch (Exception)
            {
                reason = CloseReason.SocketError;
            }
            Close(reason);
        }

        private void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                try { HandleException(e); } catch (Exception) { }
            }
        }

        internal void Close(CloseReason reason)
        {
            if (Interlocked.Exchange(ref closed, 1) == 1)
                return;
            try { socket.Close(); } catch (Exception) { }
            AppServer.Forget((TAppSession)this);
            Guard(() => OnSessionClosed(reason));
        }

        protected virtual void OnSessionStarted()
        {
        }

        protected virtual void HandleUnknownRequest(TRequestInfo requestInfo)
        {
        }

        /// <summary>
        /// By default this stub closes with SocketError and logs nothing, whereas SuperSocket's
        /// default logs the exception and closes with ApplicationError.
        /// </summary>
        protected virtual void HandleException(Exception e)
        {
            Close(CloseReason.SocketError);
        }

        protected virtual void OnSessionClosed(CloseReason reason)
        {
        }

        public virtual void Send(string message, params object[] paramValues)
        {
            var data = Encoding.UTF8.GetBytes(string.Format(message, paramValues));
            Send(data, 0, data.Length);
        }

        public virtual void Send(byte[] data, int offset, int length)
        {
            try
            {
                socket.Send(data, offset, length, SocketFlags.None);
            }
            catch (Exception)
            {
                Close(CloseReason.SocketError);
            }
        }
    }
}

namespace SuperSocket.SocketBase.Config
{
    internal static class NamespaceAnchor
    {
    }
}
