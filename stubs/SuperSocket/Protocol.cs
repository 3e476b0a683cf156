// Stand-in for SuperSocket 1.6 (SuperSocket.SocketBase.Protocol): requests and receive filters.
using System;
using System.Collections.Generic;
using System.Net;

namespace SuperSocket.SocketBase.Protocol
{
    public interface IRequestInfo
    {
        string Key { get; }
    }

    public class BinaryRequestInfo : IRequestInfo
    {
        public BinaryRequestInfo(string key, byte[] body)
        {
            Key = key;
            Body = body;
        }

        public string Key { get; private set; }
        public byte[] Body { get; private set; }
    }

    public interface IReceiveFilter<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        /// <summary>Consumes bytes; returns a request once one is complete. rest = bytes left
        /// unread after that request (0 when all were consumed).</summary>
        TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest);
    }

    public interface IReceiveFilterFactory<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        IReceiveFilter<TRequestInfo> CreateFilter(IAppServer appServer, IAppSession appSession, IPEndPoint remoteEndPoint);
    }

    /// <summary>Cuts the stream at a terminator; the terminator is not part of the request.
    /// A partial frame is kept until its terminator arrives.</summary>
    public abstract class TerminatorReceiveFilter<TRequestInfo> : IReceiveFilter<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        private readonly byte[] terminator;
        private readonly List<byte> pending = new List<byte>();

        protected TerminatorReceiveFilter(byte[] terminator)
        {
            this.terminator = terminator;
        }

        public virtual TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest)
        {
            for (int i = 0; i < length; i++)
            {
                pending.Add(readBuffer[offset + i]);
                if (EndsWithTerminator())
                {
                    rest = length - i - 1;
                    var frame = pending.ToArray();
                    pending.Clear();
                    return ProcessMatchedRequest(frame, 0, frame.Length - terminator.Length);
                }
            }
            rest = 0;
            return default(TRequestInfo);
        }

        private bool EndsWithTerminator()
        {
            if (pending.Count < terminator.Length)
                return false;
            for (int i = 0; i < terminator.Length; i++)
                if (pending[pending.Count - terminator.Length + i] != terminator[i])
                    return false;
            return true;
        }

        protected abstract TRequestInfo ProcessMatchedRequest(byte[] data, int offset, int length);
    }
}
