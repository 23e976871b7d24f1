/*
 * DotNetty channel handlers for both ends of a data link: ClientHandler serves the outgoing
 * channel of a TCPClientLan, and ServerHandler serves each channel accepted for a TCPServerLan.
 * Both tell incoming frames apart by length. A two-byte frame is a heartbeat. A four-byte frame is
 * a serial number acknowledgement, queued on the link and raised as an event. Any other frame has
 * its first four bytes echoed back as that acknowledgement, and the rest is raised as payload.
 * Reader-idle events drive heartbeat counters that close the channel, and the client schedules a
 * reconnect when a connected channel goes away.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Common.Utilities;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;

namespace Garretor.DataLinkBus.DataFlow
{
    /// <summary>
    /// One instance serves one outgoing channel and writes its connection state back into the
    /// shared TCPClientLan. The heartbeat counter belongs to this handler.
    /// </summary>
    public class ClientHandler : ChannelHandlerAdapter
    {
        #region --------Properties-属性  -------
        /// <summary>
        /// 重连方法
        /// </summary>
        private Action<EndPoint> ReconnectMethod;
        /// <summary>
        /// 日志记录器
        /// </summary>
        private ILogger _Logger;
        /// <summary>
        /// TCP客户端
        /// </summary>
        private TCPClientLan TCPClientLan;
        #endregion
        #region --------Delegate-委托 + Event-事件  -------
        /// <summary>
        /// 收到流数据事件
        /// </summary>
        public event EventHandler<byte[]> OnReceive;
        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        public event EventHandler<bool> OnDisConnected;
        /// <summary>
        /// 收到序列号校验包事件
        /// </summary>
        public event EventHandler<int> OnSerialNumberCheckback;
        #endregion
        /// <summary>
        /// Heartbeats sent but not yet answered. It rises with each heartbeat sent on reader idle,
        /// falls with each heartbeat reply, and is reset when a connected channel goes away.
        /// </summary>
        private int HeartBeatSendCount = 0;
        #region --------Constructor-构造函数  -------
        /// <param name="tcpClientLan">TCPClient连接实例</param>
        /// <param name="logger">日志记录器</param>
        /// <param name="reconnectMethod">重连方法</param>
        public ClientHandler(TCPClientLan tcpClientLan, ILogger logger, Action<EndPoint> reconnectMethod)
        {
            _Logger = logger;
            ReconnectMethod = reconnectMethod;
            this.TCPClientLan = tcpClientLan;
        }
        #endregion

        #region----------Framework-框架事件
        /// <summary>
        /// 连接建立事件
        /// </summary>
        /// <param name="context"></param>
        /// <param name="remoteAddress"></param>
        /// <param name="localAddress"></param>
        public override System.Threading.Tasks.Task ConnectAsync(IChannelHandlerContext context, EndPoint remoteAddress, EndPoint localAddress)
        {
            // The context is stored before the connect completes, so the link can write through it
            // once the channel is usable. ChannelUnregistered clears it again.
            this.TCPClientLan.ChannelContext = context;
            return base.ConnectAsync(context, remoteAddress, localAddress);
        }
        /// <summary>
        /// 连接关闭事件
        /// </summary>
        /// <param name="context"></param>
        public override void ChannelUnregistered(IChannelHandlerContext context)
        {
            this.TCPClientLan.ChannelContext = null;
            // Only a link still marked connected schedules a reconnect. An unregistration after
            // the status was already cleared does not queue a second attempt.
            if (this.TCPClientLan.ConnectStatus)
            {
                HeartBeatSendCount = 0;
                this.TCPClientLan.ConnectStatus = false;

                // The reconnect runs two seconds later on the channel's own event loop. The remote
                // address is converted to IPv4 when it is an IPv4-mapped IPv6 address, and the
                // success flag is ignored.
                context.Channel.EventLoop.Schedule(() =>
                {
                    ReconnectMethod.Invoke(context.Channel.RemoteAddress.MapToIPv4EndPoint(out _));
                }, TimeSpan.FromSeconds(2));

                // The true argument means the link went down. ServerHandler raises the same event
                // with false when a channel comes up.
                OnDisConnected?.Invoke(context, true);
            }
            base.ChannelUnregistered(context);
        }
        #endregion

        #region-------------Logic-业务逻辑区
        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            if (message is IByteBuffer buffer)
            {
                byte[] result = new byte[buffer.ReadableBytes];
                // GetBytes copies without moving the reader index, so the array outlives the
                // release of the buffer at the end of the method.
                buffer.GetBytes(buffer.ReaderIndex, result);

                // Frames are told apart only by length: 2 bytes is a heartbeat, 4 bytes an
                // acknowledgement, anything else a data frame. A 2-byte frame that does not match
                // the heartbeat pattern is dropped.
                if (buffer.ReadableBytes == 2)
                {
                    if (result.SequenceEqual(new byte[] { 0x48, 0x42 }))
                    {
                        // A matching reply means one outstanding heartbeat was answered.
                        HeartBeatSendCount--;
                    }
                }
                else if (buffer.ReadableBytes == 4)
                {
                    // The four bytes are read in the machine's byte order. The number is appended
                    // to the link's ReceiveQueue under a lock on that queue, then raised through
                    // the event.
                    int checkbackSerialNumber = BitConverter.ToInt32(result, 0);
                    lock (this.TCPClientLan.ReceiveQueue) this.TCPClientLan.ReceiveQueue.AddLast(checkbackSerialNumber);
                    OnSerialNumberCheckback?.Invoke(context, checkbackSerialNumber);
                }
                else
                {
                    // A data frame is acknowledged by echoing its first four bytes, which the peer
                    // receives as a 4-byte frame and handles in the branch above. For a 10-byte
                    // frame, bytes 0–3 go back and OnReceive gets bytes 4–9. A 0-, 1- or 3-byte
                    // frame echoes what it has and raises an empty payload.
                    IByteBuffer buf = Unpooled.Buffer(4);
                    buf.WriteBytes(result.Take(4).ToArray());
                    context.WriteAndFlushAsync(buf);

                    OnReceive?.Invoke(context, result.Skip(4).ToArray());
                }
            }
            // The frame is not passed on, so it is released here.
            ReferenceCountUtil.Release(message);
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            if (evt is IdleStateEvent stateEvent)
            {
                if (stateEvent.State == IdleState.ReaderIdle)
                {
                    // Up to four heartbeats may be outstanding. With no replies, idle periods one
                    // to four each send one, and the fifth closes the channel, which leads to
                    // ChannelUnregistered and the reconnect.
                    if (HeartBeatSendCount < 4)
                    {
                        IByteBuffer buf = Unpooled.Buffer(2);
                        buf.WriteBytes(Encoding.UTF8.GetBytes("HB"));
                        context.WriteAndFlushAsync(buf);
                        HeartBeatSendCount++;
                    }
                    else
                    {
                        context.CloseAsync();
                    }
                    // Every reader-idle period also raises OnSerialNumberCheckback with 0, whether
                    // a heartbeat was sent or the channel closed.
                    OnSerialNumberCheckback?.Invoke(context, 0);
                }
            }
            base.UserEventTriggered(context, evt);
        }
        #endregion
        #region-------------ExceptionCaught-异常处理区

        /// <summary>
        /// Closing the channel leads to ChannelUnregistered, so a client link still marked
        /// connected is then scheduled for reconnection.
        /// </summary>
        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            _Logger.LogError("DataFlow-Client-Exception: " + exception);
            context.CloseAsync();
        }
        #endregion
    }
    /// <summary>
    /// 下游数据流（来自上位机）处理类
    /// </summary>
    public class ServerHandler : ChannelHandlerAdapter
    {
        #region --------Properties-属性  -------
        /// <summary>
        /// Missed-heartbeat count of this connection; each accepted channel gets its own handler.
        /// </summary>
        private int WaitHeartBeatCount;
        /// <summary>
        /// 日志记录器
        /// </summary>
        private ILogger _Logger;
        /// <summary>
        /// TCP服务端
        /// </summary>
        private TCPServerLan TCPServerLan;
        #endregion
        #region --------Delegate-委托 + Event-事件  -------
        /// <summary>
        /// 收到流数据事件
        /// </summary>
        public event EventHandler<byte[]> OnReceive;
        /// <summary>
        /// 连接状态改变事件
        /// </summary>
        public event EventHandler<bool> OnDisConnected;
        /// <summary>
        /// 收到序列号校验包事件
        /// </summary>
        public event EventHandler<int> OnSerialNumberCheckback;
        #endregion
        #region --------Constructor-构造函数  -------
        /// <param name="tcpServerLan">TCPServer连接实例</param>
        /// <param name="logger">日志记录器</param>
        public ServerHandler(TCPServerLan tcpServerLan, ILogger logger)
        {
            _Logger = logger;
            this.TCPServerLan = tcpServerLan;
        }
        #endregion
        #region----------Framework-框架事件
        public override void ChannelRegistered(IChannelHandlerContext context)
        {
            // Accepted channels are keyed by remote port in ChannelContexts. A registration whose
            // port is already present replaces the stored context.
            var port = ((IPEndPoint)context.Channel.RemoteAddress).Port;
            if (this.TCPServerLan.ChannelContexts.ContainsKey(port))
            {
                this.TCPServerLan.ChannelContexts[port] = context;
            }
            else
            {
                this.TCPServerLan.ChannelContexts.TryAdd(port, context);
            }
            // The link counts as connected once any channel registers, and OnDisConnected is
            // raised with false to say it is up.
            this.TCPServerLan.ConnectStatus = true;
            this.OnDisConnected?.Invoke(context, false);
            base.ChannelRegistered(context);
        }
        public override void ChannelUnregistered(IChannelHandlerContext context)
        {
            var port = ((IPEndPoint)context.Channel.RemoteAddress).Port;
            if (this.TCPServerLan.ChannelContexts.ContainsKey(port))
            {
                this.TCPServerLan.ChannelContexts.TryRemove(port, out _);
            }
            // The link is reported down only when the last stored channel is removed. With two
            // clients connected, the first disconnect leaves ConnectStatus true and raises
            // nothing.
            if (!(this.TCPServerLan.ChannelContexts.Count > 0))
            {
                this.TCPServerLan.ConnectStatus = false;
                OnDisConnected?.Invoke(context, true);
            }
            base.ChannelUnregistered(context);
        }
        #endregion

        #region-------------Logic-业务逻辑区

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            if (message is IByteBuffer buffer)
            {
                byte[] result = new byte[buffer.ReadableBytes];
                buffer.GetBytes(buffer.ReaderIndex, result);

                if (buffer.ReadableBytes == 2)
                {
                    // Unlike the client, the server answers each heartbeat with its own two-byte
                    // heartbeat, which lowers the client's outstanding count.
                    if (result.SequenceEqual(new byte[] { 0x48, 0x42 }))
                    {
                        WaitHeartBeatCount--;
                        IByteBuffer buf = Unpooled.Buffer(2);
                        buf.WriteBytes(Encoding.UTF8.GetBytes("HB"));
                        context.WriteAndFlushAsync(buf);
                    }
                }
                else if (buffer.ReadableBytes == 4)
                {
                    int checkbackSerialNumber = BitConverter.ToInt32(result, 0);
                    // Acknowledgements from every accepted channel go into the single ReceiveQueue
                    // of the TCPServerLan.
                    lock (this.TCPServerLan.ReceiveQueue) this.TCPServerLan.ReceiveQueue.AddLast(checkbackSerialNumber);
                    OnSerialNumberCheckback?.Invoke(context, checkbackSerialNumber);
                }
                else
                {

                    // Data frames are acknowledged as in ClientHandler: the first four bytes go
                    // back to the sender, and the rest is raised through OnReceive.
                    IByteBuffer buf = Unpooled.Buffer(4);
                    buf.WriteBytes(result.Take(4).ToArray());
                    context.WriteAndFlushAsync(buf);

                    OnReceive?.Invoke(context, result.Skip(4).ToArray());
                }
            }
            // ChannelRead does not pass the message on, so this handler releases it. The copied
            // array stays valid afterwards.
            ReferenceCountUtil.Release(message);
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            if (evt is IdleStateEvent stateEvent)
            {
                if (stateEvent.State == IdleState.ReaderIdle)
                {
                    // After 4 idle periods without enough heartbeats the server closes the channel;
                    // ChannelUnregistered then reports the link down once the last one has gone.
                    if (WaitHeartBeatCount < 4)
                    {
                        WaitHeartBeatCount++;
                    }
                    else
                    {
                        context.CloseAsync();
                    }
                    // As on the client, every reader-idle period raises OnSerialNumberCheckback
                    // with 0.
                    OnSerialNumberCheckback?.Invoke(context, 0);
                }
            }
            base.UserEventTriggered(context, evt);
        }
        #endregion
        #region-------------ExceptionCaught-异常处理区
        /// <summary>
        /// 异常处理方法
        /// </summary>
        /// <param name="context"></param>
        /// <param name="exception"></param>
        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            // The close leads to ChannelUnregistered, which drops this channel from
            // ChannelContexts and may report the link down.
            _Logger.LogError("DataFlow-Server-Exception: " + exception);
            context.CloseAsync();
        }
        #endregion
    }
}
