/*
 * Extension helpers on EndPoint. CheckConnect probes whether a TCP connection to the endpoint
 * opens within a time limit. MapToIPv4EndPoint turns an IPv4-mapped IPv6 endpoint into a plain
 * IPv4 one, which ClientHandler uses for its reconnect address.
 */
using DotNetty.Handlers.Timeout;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace System.Net
{
    static class EndPointExtensions
    {
        /// <summary>
        /// 测试Tcp地址是否可用
        /// </summary>
        /// <param name="timeoutMilliseconds"></param>
        public static bool CheckConnect(this EndPoint endPoint, int timeoutMilliseconds = 4000)
        {
            // The BeginConnect callback runs on both success and failure, so the signal only ends
            // the wait, and socket.Connected decides the result.
            ManualResetEvent timeoutObject = new ManualResetEvent(false);
            Socket socket = new Socket(endPoint.AddressFamily, Sockets.SocketType.Stream, Sockets.ProtocolType.Tcp);
            try
            {
                socket.BeginConnect(endPoint, delegate (IAsyncResult result)
                {
                    try
                    {
                        // The callback can run after the finally block has disposed the event, so
                        // Set is guarded and its exception swallowed.
                        timeoutObject?.Set();
                    }
                    catch (Exception) { }
                },
                    socket);
                // WaitOne returns false after timeoutMilliseconds (default 4000), so an
                // unreachable host counts as unavailable rather than blocking.
                if (timeoutObject.WaitOne(timeoutMilliseconds))
                {
                    return socket.Connected;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                socket.Dispose();
                timeoutObject.Dispose();
            }
        }

        /// <summary>
        /// 映射到IPv4
        /// </summary>
        public static EndPoint MapToIPv4EndPoint(this EndPoint endPoint, out bool success)
        {
            // The cast throws for endpoints that are not IPEndPoint, such as DnsEndPoint.
            IPEndPoint ipPoint = (IPEndPoint)endPoint;
            if (ipPoint.AddressFamily == Sockets.AddressFamily.InterNetwork)
            {
                success = true;
                return endPoint;
            }
            if (ipPoint.Address.IsIPv4MappedToIPv6)
            {
                success = true;
                return new IPEndPoint(ipPoint.Address.MapToIPv4(), ipPoint.Port);
            }
            success = false;
            return endPoint;
        }
    }
}
