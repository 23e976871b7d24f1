/*
 * Runs a two-node chain in one process to show a round trip. Node A sends each JSON argument down
 * to node B, B's handler adds a ReplyFrom field and calls it back up, and A's handler prints the
 * reply. A CountdownEvent counts three events per payload. One 15-second deadline bounds both the
 * connection wait and the reply wait, and the exit code is 0 only if every event arrived.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Garretor.DataLinkBus.DataFlow;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Garretor.DataLinkBus.DataFlow.Example
{
    /// <summary>
    /// 呼叫端提供的資料流配置
    /// </summary>
    class ExampleConfig : IDataFlowConfig
    {
        public int MultiChainPort { get; set; }
    }

    /// <summary>
    /// Builds a chain of two nodes on 127.0.0.1: A sends each JSON argument downstream, B adds a
    /// field and calls it back upstream.
    /// Usage: Example [MultiChainPort] [json ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var config = new ExampleConfig { MultiChainPort = 7100 };
            var payloads = args;
            // A first argument that parses as an int is taken as the port and left out of the
            // payloads. For example, "Example 7200 {"x":1}" gives port 7200 and one payload;
            // without a number, every argument is a payload on port 7100.
            if (args.Length > 0 && int.TryParse(args[0], out int port))
            {
                config.MultiChainPort = port;
                payloads = args.Skip(1).ToArray();
            }
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            ILogger logger = loggerFactory.CreateLogger("DataFlow");

            var group = new DataFlowGroupBase();
            group.AddFlowNode(config, "A", 1, null, "127.0.0.1", "127.0.0.1", logger);
            group.AddFlowNode(config, "B", 2, "127.0.0.1", "127.0.0.1", null, logger);
            IDataFlow a = group["A"], b = group["B"];

            // Each payload gives three events: A's send result, B's callback result and A's reply.
            var done = new CountdownEvent(payloads.Length * 3);
            b.Subscribe += (sender, e) =>
            {
                Console.WriteLine($"B received ({e.Item1}): {Encoding.UTF8.GetString(e.Item2)}");
                // b[sender] gives back the sender as FlowData, so the field is added to the
                // received data itself before it is called back up.
                FlowData flow = b[sender];
                flow["ReplyFrom"] = "B";
                b.CallBackToUpStream(flow);
            };
            a.Subscribe += (sender, e) =>
            {
                Console.WriteLine($"A received ({e.Item1}): {Encoding.UTF8.GetString(e.Item2)}");
                done.Signal();
            };
            a.OnSendCompleted += (sender, e) =>
            {
                Console.WriteLine($"A send result: {e.Item2}");
                done.Signal();
            };
            b.OnCallBackCompleted += (sender, e) =>
            {
                Console.WriteLine($"B callback result: {e.Item2}");
                done.Signal();
            };

            var deadline = DateTime.Now.AddSeconds(15);
            while (!(a.DownStreamConnectStatus && b.UpStreamConnectStatus) && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine($"Chain connected: {a.DownStreamConnectStatus && b.UpStreamConnectStatus}");

            foreach (var payload in payloads)
            {
                a.SendToDownStream(new FlowData { Value = JObject.Parse(payload) });
            }
            var remaining = deadline - DateTime.Now;
            // The remaining time is clamped at zero, so a slow connection leaves Wait only a
            // check. With no payloads the count starts at zero and Wait returns true at once.
            bool finished = done.Wait(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
            Console.WriteLine(finished ? "All replies received" : "Timed out waiting for replies");
            return finished ? 0 : 1;
        }
    }
}
