/*
 * Listens on a derived port for TCP peers, frames each message as a 4-byte length, a 4-byte serial
 * and the payload, and tracks each send until it is acknowledged or timed out. The constructor
 * computes the port and waits for the bind, with a one-thread boss group accepting and a worker
 * group running connections. Send writes one frame to every context in ChannelContexts under a
 * single negative serial stored in SendQueue. SerialNumberCheck, started by each handler's
 * OnSerialNumberCheckback, matches SendQueue against ReceiveQueue in batches of 10 and reports
 * Success or TimeOut. Shutdown closes the listener and stops both groups.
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
    /// <para>表示 TCP 網路伺服器</para>
    /// </summary>
    public class TCPServerLan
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
        internal ConcurrentDictionary<int, IChannelHandlerContext> ChannelContexts = new ConcurrentDictionary<int, IChannelHandlerContext>();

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

        #region 伺服模型
        /// <summary>
        /// TCP 自建實例
        /// </summary>
        private List<IEventLoopGroup> eventLoopGroups = new List<IEventLoopGroup>();

        /// <summary>
        /// 資料流的伺服器模型
        /// </summary>
        /// <param name="config">配置</param>
        /// <param name="CurrentSequence">目前本體的序號</param>
        /// <param name="CurrentIP">目前本體的 IP 位址</param>
        /// <param name="logger">記錄器實例</param>
        public TCPServerLan(IDataFlowConfig config, int CurrentSequence, string CurrentIP, Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
            var ip = IPAddress.Parse(CurrentIP);
            //單鏈模式，port 固定等於 配置的 DataFlowHexPort，多鏈模式，port=配置的 DataFlowHexPort+(序號-1)*2 ，遞增一組為 1上1下
            var port = config.MultiChainPort + ((CurrentSequence - 1) * 2) + 1; //TCP port
            // Example: MultiChainPort 5000 and CurrentSequence 2 give 5000 + 2 + 1 = 5003, the
            // same port a TCPClientLan with TargetSequence 2 connects to.
            var local = new IPEndPoint(ip, port);
            // Waits for the bind, so a failed bind throws out of the constructor.
            RunServerAsync(local).Wait();
        }

        /// <summary>
        /// 啟動 TCP 實體伺服模式
        /// </summary>
        /// <param name="bindEndPoint">公開的實體端點</param>
        private async Task RunServerAsync(System.Net.EndPoint bindEndPoint)
        {
            // Process-wide settings, written before the event loop groups are created.
            Environment.SetEnvironmentVariable("io.netty.allocator.numHeapArenas", "0");
            Environment.SetEnvironmentVariable("io.netty.allocator.numDirectArenas", "0");
            // The boss group has one thread, which accepts connections; the worker group runs the
            // accepted channels.
            IEventLoopGroup bossGroup = new MultithreadEventLoopGroup(1);
            IEventLoopGroup workerGroup = new MultithreadEventLoopGroup();
            try
            {
                var serverBootstrap = new ServerBootstrap();
                // These options apply to the listening socket; a backlog of 100 bounds the
                // connections waiting to be accepted.
                serverBootstrap
                    .Group(bossGroup, workerGroup)
                    .Channel<TcpServerSocketChannel>()
                    .Option(DotNetty.Transport.Channels.ChannelOption.SoKeepalive, true)
                    .Option(DotNetty.Transport.Channels.ChannelOption.SoBacklog, 100)
                    .Handler(new LoggingHandler("SERVER-LSTN"))
                    .ChildHandler(new ActionChannelInitializer<IChannel>(channel =>
                    {
                        // Runs for each accepted connection, so each one gets its own framing
                        // pipeline and its own ServerHandler.
                        IChannelPipeline pipeline = channel.Pipeline;
                        pipeline.AddLast(new LoggingHandler("SERVER-CONN"));
                        // Same framing as the client: outbound data gets a 4-byte length, and
                        // inbound data is split into frames on that length, which is then
                        // stripped.
                        pipeline.AddLast("framing-enc", new LengthFieldPrepender(4));
                        //單一封包上限 = 長度欄位 4 bytes + 序號 4 bytes + 資料最大長度
                        pipeline.AddLast("framing-dec", new LengthFieldBasedFrameDecoder(MaxWriteAreaSize + sizeof(int) * 2, 0, 4, 0, 4));
                        // Raises a reader-idle event after 2 seconds without inbound data.
                        pipeline.AddLast(new IdleStateHandler(2, 0, 0));
                        // Each handler is given this server and the logger; its events are
                        // forwarded or turned into a serial number check.
                        var Handler = new ServerHandler(this, _logger);
                        Handler.OnReceive += (object sender, byte[] e) =>
                        {
                            OnReceive?.Invoke(sender, e);
                        };
                        Handler.OnDisConnected += (object sender, bool e) =>
                        {
                            OnDisConnected?.Invoke(sender, e);
                        };
                        // The int argument is ignored; any signal runs SerialNumberCheck.
                        Handler.OnSerialNumberCheckback += (object sender, int e) =>
                        {
                            SerialNumberCheck();
                        };
                        pipeline.AddLast("message", Handler);
                    }));

                // The groups are added before the bind, so Shutdown stops them even if it fails;
                // a failed bind throws out of the await into the catch below.
                eventLoopGroups.Add(bossGroup);
                eventLoopGroups.Add(workerGroup);
                // Awaited, unlike the client's connect, so the bind result is known before the
                // constructor returns.
                boundChannel = await serverBootstrap.BindAsync(bindEndPoint);
            }
            catch (DotNetty.Transport.Channels.ConnectException)
            {
                //此處單鏈連線不成功
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
                // Shutdown is async void and is not awaited, so the exception is rethrown while
                // the groups may still be stopping.
                Shutdown();
                throw;
            }
        }

        /// <summary>
        /// 關閉所有通訊通道
        /// </summary>
        public async void Shutdown()
        {
            try
            {
                // boundChannel stays null if the bind failed; the groups are still shut down in
                // finally.
                if (boundChannel != null)
                    await boundChannel.CloseAsync();
            }
            finally
            {
                List<Task> waitShutdown = new List<Task>();
                eventLoopGroups.ForEach(group =>
                {
                    // Each group gets a 100 ms quiet period and at most 1 second. All shutdowns
                    // are started before any of them is awaited.
                    waitShutdown.Add(group.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)));
                });
                await Task.WhenAll(waitShutdown);
            }
        }

        /// <summary>
        /// 將資料由 TCP 通道寫出至流
        /// </summary>
        /// <param name="buff">資料的緩衝區</param>
        /// <returns>送出的 byte 數量</returns>
        public int Send(byte[] buff)
        {
            // Needs at least one accepted connection; with none, the payload is reported as
            // DisConnected and -1 is returned.
            if (ChannelContexts.Count > 0)
            {
                if (buff.Length > MaxWriteAreaSize)
                {
                    // Payloads over the size limit return -262144 and take no serial. The sender
                    // of this event, and of every OnSendCompleted raised here, is the context
                    // dictionary.
                    OnSendCompleted?.Invoke(ChannelContexts, (buff, DataSendResultType.OverSize_Max_262144_Bytes));
                    return -MaxWriteAreaSize;
                }
                else
                {
                    var SerialNumber = 1;
                    var TimestampCurrent = DateTime.Now.ToString("HHmmss");
                    // Same time-based scheme as the client: the prefix counts sends within the
                    // current HHmmss second, from 1 to 2001, and restarts at 1 each new second.
                    if (TimestampCurrent == SerialNumberTimestamp)
                    {
                        //可能超過 65536 的 0~65535 範圍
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
                    // The leading minus makes every server serial negative: prefix 3 at 14:15:02
                    // gives -3141502, so it never equals a client's positive serial. The last six
                    // characters are still HHmmss.
                    SerialNumber = int.Parse($"-{SerialNumberPrefix}{SerialNumberTimestamp}");
                    // One SendQueue entry per Send, however many peers the frame goes to, so one
                    // matching acknowledgement completes it.
                    lock (SendQueue) SendQueue.AddLast((SerialNumber, buff));
                    ChannelContexts.ForEach(ChannelContext =>
                    {
                        // Each context gets its own buffer, since a written buffer is released by
                        // its pipeline and cannot be written again.
                        var Databuffer = Unpooled.Buffer(buff.Length);
                        Databuffer.WriteBytes(BitConverter.GetBytes(SerialNumber).Concat(buff).ToArray());
                        // The writes are not awaited; the return value is the payload length
                        // whatever the number of peers.
                        ChannelContext.Value.WriteAndFlushAsync(Databuffer);
                    });
                    return buff.Length;
                }
            }
            else
            {
                OnSendCompleted?.Invoke(ChannelContexts, (buff, DataSendResultType.DisConnected));
                return -1;
            }
        }

        #endregion 伺服模型

        #region 背景作業

        /// <summary>
        /// 確認傳送的資料狀態：1 完成 2 超時了 3 斷線
        /// 此處為獨立工作執行續 必須有最大 10 筆 確認資料封包
        /// </summary>
        private void SerialNumberCheck()
        {
            // The flag is checked and set under the queue lock, so each server runs one check at a
            // time.
            lock (SendQueue)
            if (WorkBackground == false)
            {
                if (SendQueue.Count > 0)
                {
                    WorkBackground = true;
                    // Runs the batch off the caller's thread; further signals return at once until
                    // WorkBackground is cleared.
                    Task.Run(() =>
                    {
                        //超過 10 筆 要求狀態確認時，應該要分批處理 10 一批
                        Dictionary<int, byte[]> SendQueueMin = new Dictionary<int, byte[]>();
                        List<int> ReceiveQueueMin = new List<int>();

                        try
                        {
                            // Takes up to 10 of the oldest sends, keyed by serial.
                            lock (SendQueue)
                            while (SendQueue.Count > 0 && SendQueueMin.Count < 10)
                            {
                                var FirstNode = SendQueue.First;
                                SendQueueMin.Add(FirstNode.Value.Item1, FirstNode.Value.Item2);
                                SendQueue.RemoveFirst();
                            }

                            if (ReceiveQueue.Count > 0)
                            {
                                // Takes up to 10 acknowledgements in arrival order.
                                lock (ReceiveQueue)
                                while (ReceiveQueue.Count > 0 && ReceiveQueueMin.Count < 10)
                                {
                                    var RFirstNode = ReceiveQueue.First;
                                    ReceiveQueueMin.Add(RFirstNode.Value);
                                    ReceiveQueue.RemoveFirst();
                                }

                                foreach (var receive in ReceiveQueueMin)
                                {
                                    // On a match the payload leaves the batch and is reported as
                                    // Success.
                                    if (SendQueueMin.ContainsKey(receive)) //通過
                                    {
                                        var TempBuff = SendQueueMin[receive];
                                        SendQueueMin.Remove(receive);

                                        OnSendCompleted?.Invoke(ChannelContexts, (TempBuff, DataSendResultType.Success));
                                    }
                                    else
                                    {
                                        //接到回傳的 4 秒後到達，發出網路流量阻塞，進行超時處理
                                        string item = receive.ToString();
                                        // The last six characters of a negative serial such as
                                        // -3141502 are "141502", the send time.
                                        string SubHHmmss = item.Substring(item.Length - 6, 6);
                                        DateTime SendDateTime = DateTime.ParseExact(SubHHmmss, "HHmmss", null);
                                        DateTime CurrentDateTime = DateTime.ParseExact(DateTime.Now.ToString("HHmmss"), "HHmmss", null);
                                        // Past midnight, a send at 23:59:59 checked at 00:00:02
                                        // moves the current time a day ahead, so the age comes out
                                        // as 3 seconds.
                                        if (CurrentDateTime.Hour <= 0 && SendDateTime.Hour > 0)
                                        {
                                            CurrentDateTime = CurrentDateTime.AddDays(1);
                                        }
                                        // An acknowledgement whose item still waits outside this
                                        // batch is kept too.
                                        lock (SendQueue)
                                        if ((CurrentDateTime - SendDateTime).TotalSeconds < 4 || SendQueue.Any(s => s.Item1 == receive))
                                        {
                                            //放回等待接收中
                                            lock (ReceiveQueue) ReceiveQueue.AddFirst(receive);
                                        }
                                    }
                                }
                            }

                            // Sends still unmatched after this pass.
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
                                    // A send younger than 4 seconds goes back to the front of
                                    // SendQueue for the next pass; an older one is reported as
                                    // TimeOut and dropped.
                                    if ((CurrentDateTime - SendDateTime).TotalSeconds < 4)
                                    {
                                        //還在等待回覆的，重新放回佇列中等待回覆
                                        lock (SendQueue) SendQueue.AddFirst((item.Key, item.Value));
                                    }
                                    else
                                    {
                                        OnSendCompleted?.Invoke(ChannelContexts, (item.Value, DataSendResultType.TimeOut));
                                    }
                                }
                            }
                            SendQueueMin.Clear();
                            ReceiveQueueMin.Clear();
                        }
                        finally
                        {
                            // Cleared in finally, so an exception in the batch cannot block later
                            // checks.
                            WorkBackground = false;
                        }

                    }).ContinueWith((task) => //繼續檢查是否有後續的檢查要優先執行
                    {
                        // Starts another pass while sends wait. Entries leave only as Success or
                        // TimeOut, so passes continue until the queue is empty.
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
