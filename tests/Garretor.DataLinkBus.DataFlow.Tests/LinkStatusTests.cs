/*
 * Checks link state on both sides of a link: connect and drop events, a client that starts before
 * its server, reconnection after a server restarts, and closing of idle links. Connect and drop
 * are reported through Disconnected as a direction and a flag, with false for a new link and true
 * for a lost one. The handler tests drive ServerHandler and ClientHandler on DotNetty
 * EmbeddedChannels, so no socket is needed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using DotNetty.Buffers;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels.Embedded;
using Xunit;
using static Garretor.DataLinkBus.DataFlow.Tests.TestChain;

namespace Garretor.DataLinkBus.DataFlow.Tests
{
    public class LinkStatusTests
    {
        [Fact]
        public void ServerReportsClientConnectAndDrop()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27200), "A", 1, null, IP, IP, Logger);
            IDataFlow a = group["A"];
            var events = new ConcurrentQueue<(FlowDirectionType, bool)>();
            a.Disconnected += (s, e) => events.Enqueue(e);

            // A bare client at level 1 connects to A's server without any node of its own.
            var client = new TCPClientLan(Config(27200), 1, IP, Logger);
            Assert.True(WaitUntil(() => a.DownStreamConnectStatus && client.ConnectStatus));
            Assert.Equal((FlowDirectionType.DownStream, false), events.Last());

            int seen = events.Count;
            client.Shutdown();
            Assert.True(WaitUntil(() => !a.DownStreamConnectStatus && events.Count > seen));
            Assert.Equal((FlowDirectionType.DownStream, true), events.Last());
        }

        [Fact]
        public void ClientConnectsToServerStartedAfterIt()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27210), "B", 2, IP, IP, null, Logger);
            IDataFlow b = group["B"];
            // B starts before any server exists, so it is unconnected at first. It only links up
            // once A is added, which the test allows 15 seconds to happen.
            Assert.False(b.UpStreamConnectStatus);

            group.AddFlowNode(Config(27210), "A", 1, null, IP, IP, Logger);
            Assert.True(WaitUntil(() => b.UpStreamConnectStatus && group["A"].DownStreamConnectStatus, 15));
        }

        [Fact]
        public void ClientReconnectsAfterServerComesBack()
        {
            var server = new TCPServerLan(Config(27220), 1, IP, Logger);
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27220), "B", 2, IP, IP, null, Logger);
            IDataFlow b = group["B"];
            var events = new ConcurrentQueue<(FlowDirectionType, bool)>();
            b.Disconnected += (s, e) => events.Enqueue(e);
            Assert.True(WaitUntil(() => b.UpStreamConnectStatus && events.Count == 1));
            Assert.Equal((FlowDirectionType.UpStream, false), events.Single());

            server.Shutdown();
            Assert.True(WaitUntil(() => !b.UpStreamConnectStatus && events.Count == 2));
            Assert.Equal((FlowDirectionType.UpStream, true), events.Last());
            var results = new ConcurrentQueue<DataSendResultType>();
            b.OnCallBackCompleted += (s, e) => results.Enqueue(e.Item2);
            // While the server is down, a callback returns -1 and reports DisConnected right away.
            Assert.Equal(-1, b.CallBackToUpStream(new { Id = 1 }));
            Assert.Equal(new[] { DataSendResultType.DisConnected }, results);

            server = new TCPServerLan(Config(27220), 1, IP, Logger);
            // The restarted server holds the port, so a second server on the same port throws.
            Assert.ThrowsAny<Exception>(() => new TCPServerLan(Config(27220), 1, IP, Logger));
            Assert.True(WaitUntil(() => b.UpStreamConnectStatus && events.Count == 3, 15));
            Assert.Equal((FlowDirectionType.UpStream, false), events.Last());
            server.Shutdown();
        }

        [Fact]
        public void IdleLinkIsClosedAloneAndFramesAreReleased()
        {
            var server = new TCPServerLan(Config(27230), 1, IP, Logger);
            var client = new TCPClientLan(Config(27230), 1, IP, Logger);
            Assert.True(WaitUntil(() => server.ConnectStatus && client.ConnectStatus));
            var events = new ConcurrentQueue<bool>();
            server.OnDisConnected += (s, e) => events.Enqueue(e);

            // Two more server links whose reader-idle ticks are fired here.
            var idle = new EmbeddedChannel();
            idle.Pipeline.AddLast(new ServerHandler(server, Logger));
            // Five reader-idle ticks close this channel, while the single tick on the fresh
            // channel below leaves it open.
            for (int i = 0; i < 5; i++)
                idle.Pipeline.FireUserEventTriggered(IdleStateEvent.FirstReaderIdleStateEvent);
            Assert.False(idle.Open);
            // Closing the idle channel leaves the real client link up and raises no OnDisConnected
            // event.
            Assert.True(server.ConnectStatus);
            Assert.Empty(events);
            var fresh = new EmbeddedChannel();
            fresh.Pipeline.AddLast(new ServerHandler(server, Logger));
            fresh.Pipeline.FireUserEventTriggered(IdleStateEvent.FirstReaderIdleStateEvent);
            Assert.True(fresh.Open);

            // Heartbeat, acknowledgement and data frames on both sides.
            foreach (var channel in new[] { fresh, new EmbeddedChannel(new ClientHandler(client, Logger, _ => { })) })
                foreach (var frame in new[] { "HB", "\u0001\0\0\0", "\u0001\0\0\0{}" })
                {
                    var buffer = Unpooled.WrappedBuffer(Encoding.UTF8.GetBytes(frame));
                    channel.WriteInbound(buffer);
                    // A reference count of 0 shows that the handler released each inbound buffer,
                    // whatever the kind of frame.
                    Assert.Equal(0, buffer.ReferenceCount);
                }
            client.Shutdown();
            server.Shutdown();
        }
    }
}
