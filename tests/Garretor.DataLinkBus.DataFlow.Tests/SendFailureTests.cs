/*
 * Checks how sends fail and what they return: with no stream at all, with no connected peer, with
 * data that is too large, and with acknowledgements that never arrive. Each failure returns a
 * negative number from the send call and also raises the matching result through OnSendCompleted
 * or OnCallBackCompleted.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Garretor.DataLinkBus.DataFlow.Tests.TestChain;

namespace Garretor.DataLinkBus.DataFlow.Tests
{
    public class SendFailureTests
    {
        [Fact]
        public void NodeWithoutLinksReportsMissingStream()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27100), "Alone", 1, null, IP, null, Logger);
            IDataFlow node = group["Alone"];
            var callBacks = new ConcurrentQueue<DataSendResultType>();
            var sends = new ConcurrentQueue<DataSendResultType>();
            node.OnCallBackCompleted += (s, e) => callBacks.Enqueue(e.Item2);
            node.OnSendCompleted += (s, e) => sends.Enqueue(e.Item2);

            // A node with neither neighbour returns -65535 in both directions, and each direction
            // reports its own missing stream.
            Assert.Equal(-65535, node.CallBackToUpStream(new { Id = 1 }));
            Assert.Equal(-65535, node.SendToDownStream(new { Id = 1 }));
            Assert.Equal(new[] { DataSendResultType.WithoutUpStream }, callBacks);
            Assert.Equal(new[] { DataSendResultType.WithoutDownStream }, sends);
        }

        [Fact]
        public void UnconnectedAndOversizedSendsAreRejected()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27110), "A", 1, null, IP, IP, Logger);
            IDataFlow a = group["A"];
            var sends = new ConcurrentQueue<DataSendResultType>();
            a.OnSendCompleted += (s, e) => sends.Enqueue(e.Item2);

            // A's server has no client yet.
            Assert.Equal(-1, a.SendToDownStream(new { Id = 1 }));
            Assert.Equal(new[] { DataSendResultType.DisConnected }, sends);

            group.AddFlowNode(Config(27110), "B", 2, IP, IP, null, Logger);
            IDataFlow b = group["B"];
            var callBacks = new ConcurrentQueue<DataSendResultType>();
            b.OnCallBackCompleted += (s, e) => callBacks.Enqueue(e.Item2);
            Assert.True(WaitUntil(() => a.DownStreamConnectStatus && b.UpStreamConnectStatus));
            // 262144 characters plus the JSON wrapper go past the limit. Both directions then
            // return -262144 and report OverSize_Max_262144_Bytes.
            var big = new { Data = new string('x', 262144) };
            Assert.Equal(-262144, a.SendToDownStream(big));
            Assert.Equal(-262144, b.CallBackToUpStream(big));
            Assert.Equal(DataSendResultType.OverSize_Max_262144_Bytes, sends.Last());
            Assert.Equal(new[] { DataSendResultType.OverSize_Max_262144_Bytes }, callBacks);
        }

        [Fact]
        public void UnacknowledgedSendTimesOut()
        {
            // A plain listener accepts B's link on A's port; it acknowledges only what the test writes.
            var listener = new TcpListener(IPAddress.Parse(IP), 27131);
            listener.Start();
            try
            {
                var group = new DataFlowGroupBase();
                // With base port 27130, B must reach the listener on 27131 for its link to come
                // up, which is the port the comment above calls A's.
                group.AddFlowNode(Config(27130), "B", 2, IP, IP, null, Logger);
                IDataFlow b = group["B"];
                var results = new ConcurrentQueue<DataSendResultType>();
                b.OnCallBackCompleted += (s, e) => results.Enqueue(e.Item2);
                Assert.True(WaitUntil(() => b.UpStreamConnectStatus));

                using var peer = listener.AcceptTcpClient();
                // The receive timeout stops the read loop from blocking for ever if fewer frames
                // arrive.
                peer.ReceiveTimeout = 10000;
                var stream = peer.GetStream();

                // Eleven sends at once; the listener acknowledges only the last.
                var watch = Stopwatch.StartNew();
                for (int i = 1; i <= 11; i++)
                    Assert.True(b.CallBackToUpStream(new { Id = i }) > 0);
                for (int frames = 0; frames < 11;)
                {
                    var head = new byte[4];
                    stream.ReadExactly(head);
                    // Each frame starts with a 4-byte big-endian length, followed by that many
                    // bytes.
                    var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(head)];
                    stream.ReadExactly(frame);
                    // Frames of four bytes or fewer are not counted as data. The acknowledgement
                    // is a frame of length 4 holding the first four bytes of the eleventh data
                    // frame.
                    if (frame.Length > 4 && ++frames == 11)
                        stream.Write(new byte[] { 0, 0, 0, 4 }.Concat(frame.Take(4)).ToArray());
                }
                // Ten sends get no acknowledgement and must report TimeOut, and only the
                // acknowledged one reports Success. The elapsed time between 3 and 8 seconds
                // bounds when the timeouts fire.
                Assert.True(WaitUntil(() => results.Count == 11, 12));
                Assert.Equal(10, results.Count(r => r == DataSendResultType.TimeOut));
                Assert.Single(results, r => r == DataSendResultType.Success);
                Assert.InRange(watch.Elapsed.TotalSeconds, 3, 8);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
