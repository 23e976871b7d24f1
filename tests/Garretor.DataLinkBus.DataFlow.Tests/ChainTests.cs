/*
 * Checks a DataFlowGroupBase chain end to end on the loopback address. Nodes are looked up by name
 * and index, data goes from A down to B and replies go from B up to A, and one server node reaches
 * several clients. Each test uses its own MultiChainPort so that tests running side by side do not
 * share listeners. Results arrive on event threads, so they are gathered in concurrent queues and
 * polled with WaitUntil.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Garretor.DataLinkBus.DataFlow.Tests.TestChain;

namespace Garretor.DataLinkBus.DataFlow.Tests
{
    public class ChainTests
    {
        [Fact]
        public void GroupFindsNodesByNameAndIndexAndRejectsRepeatedNames()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27000), "A", 1, null, IP, null, Logger);
            group.AddFlowNode(Config(27000), "B", 2, null, IP, null, Logger);

            // Indexes follow the order nodes were added. An index or name past the known nodes
            // gives null rather than throwing.
            Assert.Same(group["A"], group[0]);
            Assert.Same(group["B"], group[1]);
            Assert.NotSame(group[0], group[1]);
            Assert.Null(group[2]);
            Assert.Null(group["C"]);
            // A repeated name is refused even with a different level number, so names must be
            // unique within a group.
            var ex = Assert.Throws<Exception>(() => group.AddFlowNode(Config(27000), "A", 3, null, IP, null, Logger));
            Assert.Equal("DataLinkBusConfig-Group NodeName Repeats！", ex.Message);
        }

        [Fact]
        public void SendToDownStreamReachesNodeBelow()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27010), "A", 1, null, IP, IP, Logger);
            group.AddFlowNode(Config(27010), "B", 2, IP, IP, null, Logger);
            IDataFlow a = group["A"], b = group["B"];
            var received = new ConcurrentQueue<(FlowDirectionType, JObject)>();
            // b[s] wraps the sender as FlowData, so its Value is the JObject that A sent.
            b.Subscribe += (s, e) => received.Enqueue((e.Item1, (JObject)b[s].Value));
            var results = new ConcurrentQueue<DataSendResultType>();
            a.OnSendCompleted += (s, e) => results.Enqueue(e.Item2);
            Assert.True(WaitUntil(() => a.DownStreamConnectStatus && b.UpStreamConnectStatus));

            var entity = new { Id = 7, Name = "sensor" };
            // The returned count is the UTF-8 byte length of the entity's JSON:
            // {"Id":7,"Name":"sensor"} is 24 bytes, so 24 is expected.
            Assert.Equal(Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(entity)), a.SendToDownStream(entity));
            Assert.True(WaitUntil(() => received.Count == 1 && results.Count == 1));
            // B tags data from A with UpStream, the side it arrived from, not the direction it
            // travelled.
            Assert.Equal(FlowDirectionType.UpStream, received.Single().Item1);
            Assert.Equal(7, (int)received.Single().Item2["Id"]);
            Assert.Equal("sensor", (string)received.Single().Item2["Name"]);
            Assert.Equal(DataSendResultType.Success, results.Single());

            // A FlowData is sent with its Value as it stands rather than being wrapped again.
            a.SendToDownStream(new FlowData { Value = JObject.Parse("{\"Temp\":21.5}") });
            Assert.True(WaitUntil(() => received.Count == 2 && results.Count == 2));
            Assert.Equal(21.5, (double)received.Last().Item2["Temp"]);
            Assert.Equal(DataSendResultType.Success, results.Last());

            // A burst of sends while the acknowledgements are being checked.
            for (int i = 0; i < 30; i++)
                a.SendToDownStream(new { Id = i });
            // Two earlier sends plus thirty in the burst give 32 results, and every one must be
            // Success.
            Assert.True(WaitUntil(() => results.Count == 32));
            Assert.All(results, r => Assert.Equal(DataSendResultType.Success, r));
        }

        [Fact]
        public void ServerDeliversToEveryConnectedClient()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27030), "A", 1, null, IP, IP, Logger);
            IDataFlow a = group["A"];
            int connects = 0;
            // A Disconnected event with false marks a new link. The handler is attached before B
            // and C are added, so both of their connects are counted.
            a.Disconnected += (s, e) => { if (e == (FlowDirectionType.DownStream, false)) Interlocked.Increment(ref connects); };
            group.AddFlowNode(Config(27030), "B", 2, IP, IP, null, Logger);
            // C has the same level and upstream address as B, so both become clients of A's one
            // server.
            group.AddFlowNode(Config(27030), "C", 2, IP, IP, null, Logger);
            IDataFlow b = group["B"], c = group["C"];
            var received = new ConcurrentQueue<string>();
            b.Subscribe += (s, e) => received.Enqueue("B");
            c.Subscribe += (s, e) => received.Enqueue("C");
            var results = new ConcurrentQueue<DataSendResultType>();
            a.OnSendCompleted += (s, e) => results.Enqueue(e.Item2);
            Assert.True(WaitUntil(() => connects >= 2 && b.UpStreamConnectStatus && c.UpStreamConnectStatus));
            // The server registers an accepted link just after the client sees it connected.
            Thread.Sleep(200);

            Assert.True(a.SendToDownStream(new { Id = 1 }) > 0);
            Assert.True(WaitUntil(() => received.Count == 2));
            Assert.Equal(new[] { "B", "C" }, received.OrderBy(n => n));
            // The first of the two acknowledgements completes the send.
            Assert.True(WaitUntil(() => results.Count == 1));
            Assert.Equal(DataSendResultType.Success, results.Single());
        }

        [Fact]
        public void CallBackToUpStreamReachesNodeAbove()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27020), "A", 1, null, IP, IP, Logger);
            group.AddFlowNode(Config(27020), "B", 2, IP, IP, null, Logger);
            IDataFlow a = group["A"], b = group["B"];
            var received = new ConcurrentQueue<(FlowDirectionType, JObject)>();
            a.Subscribe += (s, e) => received.Enqueue((e.Item1, (JObject)a[s].Value));
            var results = new ConcurrentQueue<DataSendResultType>();
            b.OnCallBackCompleted += (s, e) => results.Enqueue(e.Item2);
            Assert.True(WaitUntil(() => a.DownStreamConnectStatus && b.UpStreamConnectStatus));

            var reply = new FlowData { Value = new JObject() };
            reply["Ack"] = true;
            Assert.True(b.CallBackToUpStream(reply) > 0);
            Assert.True(WaitUntil(() => received.Count == 1 && results.Count == 1));
            // A receives the reply tagged DownStream, the side it arrived from.
            Assert.Equal(FlowDirectionType.DownStream, received.Single().Item1);
            Assert.True((bool)received.Single().Item2["Ack"]);
            Assert.Equal(DataSendResultType.Success, results.Single());
        }
    }
}
