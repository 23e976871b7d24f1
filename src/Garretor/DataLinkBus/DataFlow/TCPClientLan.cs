/*
 * Keeps one outgoing TCP connection to the chain node with the given sequence number, and tracks
 * each send until it is acknowledged or times out. Each message is framed as a 4-byte length, a
 * 4-byte serial number and the payload. The constructor derives the port and starts a DotNetty
 * bootstrap; after a failed connect, Reconnect retries every two seconds until a connect succeeds
 * or Shutdown stops the event loop group. Send stamps a time-based serial, stores the payload in
 * SendQueue and writes the frame. SerialNumberCheck, started by the handler's
 * OnSerialNumberCheckback, pairs SendQueue with the serials in ReceiveQueue and reports Success or
 * TimeOut through OnSendCompleted.
 */
#region Using Directive

using System;
using System.Threading.Tasks;
using DotNetty.Codecs;
using DotNetty.Buffers;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using DotNetty.Handlers.Logging;
using DotNetty.Handlers.Timeout;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

#endregion

namespace Garretor.DataLinkBus.DataFlow
{
    /// <summary>
    /// <para>表示 TCP 網路用戶端</para>
    /// </summary>
    public class TCPClientLan
    {
        #region 外部變數宣告

        #region private

        /// <summary>
        /// 緩衝區最大長度， 單位為 byte, 256k = 262144 / 512k = 524288 / 1M = 1048576 / 2M = 2097152
        /// </summary>
        private const int MaxWriteAreaSize = 262144;

        /// <summary>
        /// 日誌物件
        /// </summary>
        private Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// 綁定連線通道
        /// </summary>
        private IChannel? boundChannel;

        /// <summary>
        /// 事件循環組
        /// </summary>
        private IEventLoopGroup? eventLoopGroup;

        /// <summary>
        /// 用戶端物件
        /// </summary>
        private Bootstrap? ClientBootstrap;

        #region 背景多線程

        /// <summary>
        /// 表示目前處理多線程背景工作模式
        /// </summary>
        private bool WorkBackground = false;

        #endregion 背景多線程

        #endregion private

        #region internal

        /// <summary>
        /// 連線成功後，取得對應的 Context
        /// </summary>
        internal IChannelHandlerContext ChannelContext = null;

        #region 送信確認

        /// <summary>
        /// 5位數 針對 毫秒  SerialNumberPrefix 序號前綴值
        /// </summary>
        internal UInt16 SerialNumberPrefix = 0;

        /// <summary>
        /// 前綴時間點記錄，當發現與目前時間不同時，進行重置 SerialNumberPrefix = 0
        /// </summary>
        internal string SerialNumberTimestamp = DateTime.Now.ToString("HHmmss");

        /// <summary>
        /// 儲存已經傳送封包隊列 Enqueue Tuple (DataSN, DATA)
        /// </summary>
        internal LinkedList<(int, byte[])> SendQueue = new LinkedList<(int, byte[])>();

        /// <summary>
        /// 接到的封包之 DataSN 內容
        /// </summary>
        internal LinkedList<int> ReceiveQueue = new LinkedList<int>();

        #endregion 送信確認

        #endregion internal

        #region public

        /// <summary>
        /// 表示目前連線的狀態
        /// </summary>
        public bool ConnectStatus = false;

        #endregion public

        #endregion 外部變數宣告

        #region 事件宣告區

        /// <summary>
        /// 事件:接收資料
        /// </summary>
        public event EventHandler<byte[]>? OnReceive;

        /// <summary>
        /// 事件:斷線通知
        /// </summary>
        public event EventHandler<bool>? OnDisConnected;

        /// <summary>
        /// 事件:傳送完畢
        /// </summary>
        public event EventHandler<(byte[], DataSendResultType)>? OnSendCompleted;

        #endregion 事件宣告區

        #region 連線模組

        /// <summary>
        /// 資料流的客戶端模型
        /// </summary>
        /// <param name="config">配置</param>
        /// <param name="TargetSequence">目標鏈的序號</param>
        /// <param name="TargetIP">目標鏈的 IP 位址</param>
        /// <param name="logger">記錄器實例</param>
        public TCPClientLan(IDataFlowConfig config, int TargetSequence, string TargetIP, Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
            var ip = IPAddress.Parse(TargetIP);
            //單鏈模式，port 固定等於 配置的 DataFlowHexPort，多鏈模式，port=配置的 DataFlowHexPort+(序號-1)*2 ，遞增一組為 1上1下
            var port = config.MultiChainPort + ((TargetSequence - 1) * 2) + 1; //TCP port
            // Example: MultiChainPort 5000 and TargetSequence 3 give 5000 + 4 + 1 = 5005.
            // TCPServerLan uses the same formula with its own sequence, so a client and a server
            // with the same sequence meet on one port.
            var remote = new IPEndPoint(ip, port);
            // Blocks only until the bootstrap is configured and ConnectAsync is started. The
            // connect result is handled later in a continuation, so the constructor can return
            // before ConnectStatus becomes true.
            RunClientAsync(remote).Wait();
        }

        /// <summary>
        /// 啟動 TCP 實體用戶端連線模式
        /// </summary>
        /// <param name="connectEndPoint">目標的實體端點</param>
        private async Task RunClientAsync(System.Net.EndPoint connectEndPoint)
        {
            // Process-wide settings, written before this client's event loop group and buffers are
            // created.
            Environment.SetEnvironmentVariable("io.netty.allocator.numHeapArenas", "0");
            Environment.SetEnvironmentVariable("io.netty.allocator.numDirectArenas", "0");
            // One group serves the connection and is reused by Reconnect; its IsShuttingDown flag
            // is what ends the reconnect loop.
            eventLoopGroup = new MultithreadEventLoopGroup();
            ClientBootstrap = new Bootstrap();
            try
            {
                ClientBootstrap
                    .Group(eventLoopGroup)
                    .Channel<TcpSocketChannel>()
                    .Option(DotNetty.Transport.Channels.ChannelOption.SoKeepalive, true)
                    .Option(DotNetty.Transport.Channels.ChannelOption.ConnectTimeout, TimeSpan.FromSeconds(4))
                    .Handler(new ActionChannelInitializer<ISocketChannel>(channel =>
                    {
                        IChannelPipeline pipeline = channel.Pipeline;
                        pipeline.AddLast(new LoggingHandler("CLIENT-CONN"));
                        // Outbound frames get a 4-byte length prefix. The decoder below reads that
                        // prefix at offset 0 and strips it, so the handler sees only the serial
                        // plus the payload.
                        pipeline.AddLast("framing-enc", new LengthFieldPrepender(4));
                        //單一封包上限 = 長度欄位 4 bytes + 序號 4 bytes + 資料最大長度
                        pipeline.AddLast("framing-dec", new LengthFieldBasedFrameDecoder(MaxWriteAreaSize + sizeof(int) * 2, 0, 4, 0, 4));
                        // Raises a reader-idle event after 2 seconds without inbound data; the
                        // writer and all-idle checks are off (0).
                        pipeline.AddLast("heartbeat", new IdleStateHandler(2, 0, 0));
                        // Each channel gets a new handler, which is given this client, the logger
                        // and Reconnect. Its three events are forwarded or turned into a serial
                        // number check.
                        var Handler = new ClientHandler(this, _logger, Reconnect);
                        Handler.OnReceive += (object sender, byte[] e) =>
                        {
                            OnReceive?.Invoke(sender, e);
                        };
                        Handler.OnDisConnected += (object sender, bool e) =>
                        {
                            OnDisConnected?.Invoke(sender, e);
                        };
                        // Each signal from the handler starts SerialNumberCheck; the int argument
                        // is ignored.
                        Handler.OnSerialNumberCheckback += (object sender, int e) =>
                        {
                            SerialNumberCheck();
                        };
                        pipeline.AddLast("message", Handler);
                    }));

                // Not awaited. The continuation runs when the connect finishes, and a failure
                // arrives there as task.Exception, not in the catch blocks below.
                ClientBootstrap.ConnectAsync(connectEndPoint)
                .ContinueWith((Task<IChannel> task) =>
                {
                    if (task.Exception != null)
                    {
                        //連線不成功時，進行監控重連
                        Reconnect(connectEndPoint);
                    }
                    else
                    {
                        //連線成功
                        ConnectStatus = true;
                        // Kept for Shutdown, which closes it.
                        boundChannel = task.Result;
                        // OnDisConnected with false means a connection was made; Reconnect raises
                        // it the same way.
                        OnDisConnected?.Invoke(boundChannel, false);
                    }
                });
                // Returns at once, so the caller's Wait does not wait for the connection.
                await Task.CompletedTask;
            }
            catch (DotNetty.Transport.Channels.ConnectException)
            {
                //連線不成功時，進行監控重連
                Reconnect(connectEndPoint);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// 關閉所有通訊通道
        /// </summary>
        public async void Shutdown()
        {
            try
            {
                // boundChannel is null when no connect has succeeded; the event loop group is
                // still shut down in finally.
                if (boundChannel != null)
                    await boundChannel.CloseAsync();
            }
            finally
            {
                // Quiet period of 100 ms, at most 1 second. Once the group is shutting down, any
                // Reconnect loop exits at its next check.
                await eventLoopGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// 封包連線不在運作時，進行重新連線行為
        /// </summary>
        /// <param name="connectEndPoint">目標的實體端點</param>
        private void Reconnect(System.Net.EndPoint connectEndPoint)
        {
            // The loop runs on its own task until a connect succeeds or Shutdown stops the event
            // loop group.
            Task.Run(async () =>
            {
                while (!eventLoopGroup.IsShuttingDown)
                {
                    try
                    {
                        //並非連線成功，只是確認有反應
                        if (connectEndPoint.CheckConnect(4000))
                        {
                            //延遲結束必須等待本行完畢
                            boundChannel = await ClientBootstrap.ConnectAsync(connectEndPoint);
                            // Reached only when ConnectAsync completed without throwing, so
                            // boundChannel holds the new channel.
                            ConnectStatus = true;
                            OnDisConnected?.Invoke(boundChannel, false);
                            // The finally block still runs on break, so the task ends only after
                            // one more 2-second delay.
                            break;
                        }
                    }
                    catch (DotNetty.Transport.Channels.ConnectException)
                    {
                        // A refused connect is retried; the finally block still applies the delay
                        // first.
                        continue;
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.Message);
                        continue;
                    }
                    finally
                    {
                        // Spaces the attempts: every pass, successful or not, waits 2 seconds
                        // before the next check.
                        await Task.Delay(2000);
                    }
                }

            });
        }

        /// <summary>
        /// 將資料由 TCP 通道寫出至串流
        /// </summary>
        /// <param name="buff">資料的緩衝區</param>
        /// <returns>送出 byte 數量</returns>
        public int Send(byte[] buff)
        {
            // Without a context there is no channel to write to, so the payload is reported as
            // DisConnected and -1 is returned.
            if (ChannelContext != null)
            {
                if (buff.Length > MaxWriteAreaSize)
                {
                    // Payloads over 262144 bytes are refused before a serial is taken. The return
                    // value -262144 lets callers tell this case from the -1 of the disconnected
                    // case.
                    OnSendCompleted?.Invoke(ChannelContext, (buff, DataSendResultType.OverSize_Max_262144_Bytes));
                    return -MaxWriteAreaSize;
                }
                else
                {
                    var SerialNumber = 1;
                    var TimestampCurrent = DateTime.Now.ToString("HHmmss");
                    // A serial is the current second as HHmmss plus a prefix that counts sends
                    // within that second. Within one second the prefix runs from 1 to 2001 and
                    // then wraps to 1; a new second restarts it at 1.
                    if (TimestampCurrent == SerialNumberTimestamp)
                    {
                        //超過時進行重置
                        if (SerialNumberPrefix > 2000)
                            SerialNumberPrefix = 1;
                        else
                            SerialNumberPrefix++;
                    }
                    else
                    {
                        SerialNumberPrefix = 1;
                        SerialNumberTimestamp = TimestampCurrent;
                    }

                    // Prefix and timestamp are joined as text: prefix 12 at 09:30:15 gives
                    // "12093015", which is 12093015. The prefix is at least 1, so the hour's
                    // leading zero stays within the last six digits, and the largest value,
                    // 2001235959, fits in an int.
                    SerialNumber = int.Parse($"{SerialNumberPrefix}{SerialNumberTimestamp}");
                    // Queued before the write, so SerialNumberCheck can match an acknowledgement
                    // that arrives quickly; SerialNumberCheck takes the same lock.
                    lock (SendQueue) SendQueue.AddLast((SerialNumber, buff));

                    // Capacity starts at the payload length; WriteBytes grows the buffer for the
                    // extra 4 serial bytes.
                    var Databuffer = Unpooled.Buffer(buff.Length);
                    // Frame body is the serial as 4 bytes in BitConverter's machine byte order,
                    // then the payload; LengthFieldPrepender adds the length ahead of both.
                    Databuffer.WriteBytes(BitConverter.GetBytes(SerialNumber).Concat(buff).ToArray());
                    // Not awaited. The return value counts payload bytes handed to the channel,
                    // not the 4 serial bytes, and not bytes the peer has confirmed.
                    ChannelContext.WriteAndFlushAsync(Databuffer);
                    return buff.Length;
                }
            }
            else
            {
                // ChannelContext is null here, so the event's sender is null.
                OnSendCompleted?.Invoke(ChannelContext, (buff, DataSendResultType.DisConnected));
                return -1;
            }
        }

        #endregion 連線模組

        #region 背景作業

        /// <summary>
        /// 確認傳送的資料狀態：1 完成 2 超時了 3 斷線
        /// 此處為獨立工作執行續 必須有最大 10 筆 確認資料封包
        /// </summary>
        private void SerialNumberCheck()
        {
            // The flag is checked and set under the queue lock, so each client runs one check at a
            // time.
            lock (SendQueue)
            if (WorkBackground == false)
            {
                // An empty SendQueue starts no task and leaves WorkBackground false.
                if (SendQueue.Count > 0)
                {
                    WorkBackground = true;
                    // The batch runs off the caller's thread. WorkBackground stays true until its
                    // finally block, so further signals return at once.
                    Task.Run(() =>
                    {
                        //超過 10 筆 要求狀態確認時，應該要分批處理 10 一批
                        Dictionary<int, byte[]> SendQueueMin = new Dictionary<int, byte[]>();
                        // Per-pass working sets, filled from the shared queues under their locks.
                        List<int> ReceiveQueueMin = new List<int>();

                        try
                        {
                            // Moves up to 10 of the oldest entries into SendQueueMin, keyed by
                            // serial, so acknowledgements are matched by dictionary lookup.
                            lock (SendQueue)
                            while (SendQueue.Count > 0 && SendQueueMin.Count < 10)
                            {
                                var FirstNode = SendQueue.First;
                                SendQueueMin.Add(FirstNode.Value.Item1, FirstNode.Value.Item2);
                                SendQueue.RemoveFirst();
                            }

                            if (ReceiveQueue.Count > 0)
                            {
                                // Up to 10 acknowledgements are matched against this batch; an
                                // acknowledgement for an item outside the batch is kept while the
                                // item still waits in SendQueue.
                                lock (ReceiveQueue)
                                while (ReceiveQueue.Count > 0 && ReceiveQueueMin.Count < 10)
                                {
                                    var RFirstNode = ReceiveQueue.First;
                                    ReceiveQueueMin.Add(RFirstNode.Value);
                                    ReceiveQueue.RemoveFirst();
                                }

                                foreach (var receive in ReceiveQueueMin)
                                {
                                    // A matched acknowledgement removes its payload from the
                                    // batch, so that payload is neither requeued nor timed out
                                    // below.
                                    if (SendQueueMin.ContainsKey(receive)) //通過
                                    {
                                        var TempBuff = SendQueueMin[receive];
                                        SendQueueMin.Remove(receive);

                                        OnSendCompleted?.Invoke(ChannelContext, (TempBuff, DataSendResultType.Success));
                                    }
                                    else
                                    {
                                        //接到回傳的 4 秒後到達，發出網路流量阻塞，進行超時處理
                                        string item = receive.ToString();
                                        // The last six digits are the HHmmss part of the serial:
                                        // 12093015 gives "093015".
                                        string SubHHmmss = item.Substring(item.Length - 6, 6);
                                        DateTime SendDateTime = DateTime.ParseExact(SubHHmmss, "HHmmss", null);
                                        // Both times are parsed from HHmmss strings onto today's
                                        // date, so only the time of day is compared.
                                        DateTime CurrentDateTime = DateTime.ParseExact(DateTime.Now.ToString("HHmmss"), "HHmmss", null);
                                        // Midnight wrap: a send at 23:59:58 checked at 00:00:01
                                        // moves the current time to the next day, giving an age of
                                        // 3 seconds instead of a large negative one.
                                        if (CurrentDateTime.Hour <= 0 && SendDateTime.Hour > 0)
                                        {
                                            CurrentDateTime = CurrentDateTime.AddDays(1);
                                        }
                                        // Unmatched acknowledgements younger than 4 seconds, or
                                        // whose item still waits, go back to the front for the
                                        // next pass; others are dropped.
                                        lock (SendQueue)
                                        if ((CurrentDateTime - SendDateTime).TotalSeconds < 4 || SendQueue.Any(s => s.Item1 == receive))
                                        {
                                            //放回等待接收中
                                            lock (ReceiveQueue) ReceiveQueue.AddFirst(receive);
                                        }
                                    }
                                }
                            }

                            // What is left in SendQueueMin got no acknowledgement in this pass.
                            if (SendQueueMin.Count > 0)
                            {
                                foreach (var item in SendQueueMin)
                                {
                                    string SerialNumberText = item.Key.ToString();
                                    string SubHHmmss = SerialNumberText.Substring(SerialNumberText.Length - 6, 6);
                                    DateTime SendDateTime = DateTime.ParseExact(SubHHmmss, "HHmmss", null);
                                    DateTime CurrentDateTime = DateTime.ParseExact(DateTime.Now.ToString("HHmmss"), "HHmmss", null);
                                    if (CurrentDateTime.Hour <= 0 && SendDateTime.Hour > 0)
                                    {
                                        CurrentDateTime = CurrentDateTime.AddDays(1);
                                    }
                                    // A payload younger than 4 seconds, counted from its serial's
                                    // second, goes back for another pass; AddFirst puts it ahead
                                    // of newer sends, with the batch's order reversed. At 4
                                    // seconds or more it is reported as TimeOut and dropped.
                                    if ((CurrentDateTime - SendDateTime).TotalSeconds < 4)
                                    {
                                        //還在等待回覆的，重新放回佇列中等待回覆
                                        lock (SendQueue) SendQueue.AddFirst((item.Key, item.Value));
                                    }
                                    else
                                    {
                                        OnSendCompleted?.Invoke(ChannelContext, (item.Value, DataSendResultType.TimeOut));
                                    }
                                }
                            }
                            SendQueueMin.Clear();
                            ReceiveQueueMin.Clear();
                        }
                        finally
                        {
                            // Cleared even if the batch throws, so later signals and the
                            // continuation can start a new pass.
                            WorkBackground = false;
                        }
                    }).ContinueWith((task) =>
                    {
                        // Passes keep chaining while anything waits. Entries leave SendQueue only
                        // as Success or TimeOut, so this repeats until each one is acknowledged or
                        // at least 4 seconds old.
                        if (SendQueue.Count > 0)
                        {
                            SerialNumberCheck();
                        }
                    });
                }
            }
        }

        #endregion 背景作業
    }
}
