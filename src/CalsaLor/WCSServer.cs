/*
 * Hosts the TCP server whose sessions are WCSSession and whose requests are raw byte frames ending
 * in two 0x24 bytes. Building the server runs startup in a fixed order: three HardwareAccessHelper
 * calls, the session registry, StockInstance, then one event listener subscription per action
 * code. The nested factory gives each connection its own terminator filter. Each frame that filter
 * cuts out reaches WCSSession.HandleUnknownRequest as a BinaryRequestInfo.
 */
using System;
using System.Linq;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Protocol;

using Bridedex.obroMex.Model;
using Bridedex.obroMex.Business;
using Bridedex.obroMex.Interface;
using Bridedex.obroMex.Factroy;
using System.Net;
using Bridedex.obroMex.DeviceDriver;
using Bridedex.obroMex.Common;

namespace Bridedex.obroMex.CalsaLor
{
    public class WCSServer : AppServer<WCSSession, BinaryRequestInfo>
    {
        public WCSServer()
            : base(new MsgPackReceiveFilterFactory())
        {
            HardwareAccessHelper.Instance.Initialize();
            HardwareAccessHelper.Instance.ProgramDataInit();
            HardwareAccessHelper.Instance.ArchivesInit();
            // Sets SessionInstance._IProtocolAnalysis, which every received frame is passed to, so
            // it has to run before the server accepts connections.
            SessionInstance.Instance.Initialize();
            Console.WriteLine("amswcs service CopyRight vendor.example "+DateTime.Now.Year);
            StockInstance.Instance.Initialize();

            // Each action code gets its own listener from DataAccess, subscribed with an action
            // object whose only set field is CN_N_ACTION_CODE.
            IEnentListen enentListen1027 = DataAccess.CreateEnentListen();
            enentListen1027.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 1027 });

            IEnentListen enentListen10001 = DataAccess.CreateEnentListen();
            enentListen10001.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10001 });
            IEnentListen enentListen10002 = DataAccess.CreateEnentListen();
            enentListen10002.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10002 });
            IEnentListen enentListen10003 = DataAccess.CreateEnentListen();
            enentListen10003.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10003 });
            IEnentListen enentListen10004 = DataAccess.CreateEnentListen();
            enentListen10004.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10004 });
            IEnentListen enentListen10005 = DataAccess.CreateEnentListen();
            enentListen10005.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10005 });
            IEnentListen enentListen10006 = DataAccess.CreateEnentListen();
            enentListen10006.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10006 });
            IEnentListen enentListen10007 = DataAccess.CreateEnentListen();
            enentListen10007.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10007 });
            IEnentListen enentListen10008 = DataAccess.CreateEnentListen();
            enentListen10008.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10008 });
            IEnentListen enentListen1000 = DataAccess.CreateEnentListen();
            enentListen1000.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 1000 });
            IEnentListen enentListen1001 = DataAccess.CreateEnentListen();
            enentListen1001.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 1001 });
            IEnentListen enentListen2000 = DataAccess.CreateEnentListen();
            enentListen2000.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 2000 });
            IEnentListen enentListen2001 = DataAccess.CreateEnentListen();
            enentListen2001.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 2001 });

            IEnentListen enentListen10009 = DataAccess.CreateEnentListen();
            enentListen10009.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10009 });
            IEnentListen enentListen10010 = DataAccess.CreateEnentListen();
            enentListen10010.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10010 });
            IEnentListen enentListen10012 = DataAccess.CreateEnentListen();
            enentListen10012.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10012 });
            IEnentListen enentListen10013 = DataAccess.CreateEnentListen();
            enentListen10013.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10013 });
            IEnentListen enentListen10014 = DataAccess.CreateEnentListen();
            enentListen10014.EnentSubscribe(new TN_I_TASK_DTL_ACTION { CN_N_ACTION_CODE = 10014 });
        }
        public class MsgPackReceiveFilterFactory : IReceiveFilterFactory<BinaryRequestInfo>
        {
            /// <summary>
            /// Called for each new connection; a fresh filter per session is needed because a
            /// terminator filter holds the bytes of an unfinished frame between reads.
            /// </summary>
            public IReceiveFilter<BinaryRequestInfo> CreateFilter(IAppServer appServer, IAppSession appSession, IPEndPoint remoteEndPoint)
            {
                return new MsgPackReceiveFilter();
            }
        }

        /// <summary>
        /// A frame spread over several reads is buffered until both terminator bytes arrive, and
        /// several frames in one read are split apart.
        /// </summary>
        public class MsgPackReceiveFilter : TerminatorReceiveFilter<BinaryRequestInfo>
        {
            //36 24
            public MsgPackReceiveFilter() : base(new byte[] { 0x24, 0x24 })
            {
            }
            /// <summary>
            /// Delegates unchanged; rest reports how many bytes past the matched frame remain for
            /// the next call.
            /// </summary>
            public override BinaryRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest)
            {
                
                return base.Filter(readBuffer, offset, length, toBeCopied, out rest);
            }
            
            /// <summary>
            /// The bytes handed here are the frame without its terminator, which WCSSession adds
            /// back when it echoes the body.
            /// </summary>
            protected override BinaryRequestInfo ProcessMatchedRequest(byte[] data, int offset, int length)
            {
                // Skip, Take and ToArray copy the bytes into a new array, since the read buffer is
                // reused for later data. The empty key matches no named command, so the request
                // falls through to the session's HandleUnknownRequest.
                return new BinaryRequestInfo("", data.Skip(offset).Take(length).ToArray());
            }
        }
    }
}
