/*
 * Supplies what the caller would normally provide: a loopback address, a logger that discards
 * output, an IDataFlowConfig that only carries MultiChainPort, and a polling wait used for
 * asynchronous results.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garretor.DataLinkBus.DataFlow.Tests
{
    /// <summary>
    /// The caller's part for tests: a config, a logger and a bounded wait.
    /// </summary>
    static class TestChain
    {
        public const string IP = "127.0.0.1";

        public static readonly ILogger Logger = NullLogger.Instance;

        public static IDataFlowConfig Config(int multiChainPort) => new TestConfig { MultiChainPort = multiChainPort };

        /// <summary>
        /// Polls the condition every 50 ms. It returns true as soon as the condition holds, and
        /// false only when the condition is still false after the deadline, which is 10 seconds by
        /// default.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        class TestConfig : IDataFlowConfig
        {
            public int MultiChainPort { get; set; }
        }
    }
}
