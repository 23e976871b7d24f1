/*
 * Connects one node of the data link bus to its neighbours. DataFlowBase owns an optional client
 * link to the upstream node and an optional server link for the downstream node, and
 * DataFlowGroupBase keeps such nodes by name. Payloads arriving on either link are decoded as
 * UTF-8 JSON into a FlowData and raised through Subscribe with their direction. Send results come
 * back through OnCallBackCompleted or OnSendCompleted. Outgoing entities are serialized to UTF-8
 * JSON and handed to the matching link, or reported as having no link when that link was never
 * created.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace Garretor.DataLinkBus.DataFlow
{
    public class DataFlowBase : IDataFlow
    {
        #region--------Enum-参数 + Properties-属性  -------
        private ILogger _logger;

        private readonly TCPClientLan UpStreamLan;

        private readonly TCPServerLan DownStreamLan;

        /// <summary>
        /// 上游网关是否连接
        /// </summary>
        public bool UpStreamConnectStatus { get { return UpStreamLan != null ? UpStreamLan.ConnectStatus : false; } }

        /// <summary>
        /// 下游网关是否连接
        /// </summary>
        public bool DownStreamConnectStatus { get { return DownStreamLan != null ? DownStreamLan.ConnectStatus : false; } }

        /// <summary>
        /// 将对象转为FlowData，非FlowData时返回空数据
        /// </summary>
        /// <param name="value"></param>
        public FlowData this[object value]
        {
            get
            {
                // Any value that is not a FlowData yields a fresh FlowData around an empty
                // JObject, so its name indexer and Add work at once. For example, this[null]["id"]
                // returns null rather than throwing.
                if (value is FlowData flow)
                {
                    return flow;
                }
                return new FlowData() { Value = new JObject() };
            }
        }
        #endregion
        #region--------Delegate-委托 + Event-事件  -------
        /// <summary>
        /// 消息处理结果事件
        /// </summary>
        public event EventHandler<(FlowDirectionType, byte[])> Subscribe;
        /// <summary>
        /// 链路中通信异常导致的失败都会通知
        /// </summary>
        public event EventHandler<(FlowDirectionType, bool)> Disconnected;
        /// <summary>
        /// 向上游网关发送的回调消息
        /// </summary>
        public event EventHandler<(byte[], DataSendResultType)> OnCallBackCompleted;
        /// <summary>
        /// 向下游网关发送的主动发送的消息
        /// </summary>
        public event EventHandler<(byte[], DataSendResultType)> OnSendCompleted;
        #endregion

        #region--------Constructor-构造函数  -------
        public DataFlowBase(IDataFlowConfig config, int Sequence, string FrontIP, string CurrentIP, string NextIP, ILogger logger)
        {
            _logger = logger;
            // The upstream client link exists only when FrontIP is given, and it uses the sequence
            // one below this node's: node 3 connects with sequence 2. The downstream server link
            // listens on CurrentIP with this node's own sequence. It exists only when NextIP is
            // non-empty, and NextIP is only checked for emptiness here.
            if (!string.IsNullOrEmpty(FrontIP))
            {
                UpStreamLan = new TCPClientLan(config, Sequence - 1, FrontIP, logger);
                UpStreamLan.OnDisConnected += UpStreamLan_OnDisConnected;
                UpStreamLan.OnReceive += UpStreamLan_OnReceive;
                UpStreamLan.OnSendCompleted += UpStreamLan_OnSendCompleted;
            }
            if (!string.IsNullOrEmpty(NextIP))
            {
                DownStreamLan = new TCPServerLan(config, Sequence, CurrentIP, logger);
                DownStreamLan.OnDisConnected += DownStreamLan_OnDisConnected;
                DownStreamLan.OnReceive += DownStreamLan_OnReceive;
                DownStreamLan.OnSendCompleted += DownStreamLan_OnSendCompleted;
            }
        }

        #endregion
        #region -----EventHandler-事件  -------
        private void UpStreamLan_OnSendCompleted(object sender, (byte[], DataSendResultType) e)
        {
            FlowData data = new FlowData();
            // The sent bytes are parsed back into a JObject, so they must be UTF-8 JSON text of an
            // object or JObject.Parse throws. That FlowData is the sender, and e passes on the raw
            // bytes and the result.
            data.Value = JObject.Parse(Encoding.UTF8.GetString(e.Item1));
            try { OnCallBackCompleted?.Invoke(data, e); } catch (Exception ex) { throw ex; }
        }
        private void UpStreamLan_OnReceive(object sender, byte[] e)
        {
            FlowData data = new FlowData();
            // Payload bytes become a FlowData that is passed as the sender of Subscribe, with the
            // direction and the raw bytes in the argument tuple.
            data.Value = JObject.Parse(Encoding.UTF8.GetString(e));
            try { Subscribe?.Invoke(data, (FlowDirectionType.UpStream, e)); } catch (Exception ex) { throw ex; }
        }
        private void UpStreamLan_OnDisConnected(object sender, bool e)
        {
            // Disconnected passes the link itself as sender and forwards the flag received from
            // it.
            try { Disconnected?.Invoke(UpStreamLan, (FlowDirectionType.UpStream, e)); } catch (Exception ex) { throw ex; }
        }
        private void DownStreamLan_OnSendCompleted(object sender, (byte[], DataSendResultType) e)
        {
            FlowData data = new FlowData();
            data.Value = JObject.Parse(Encoding.UTF8.GetString(e.Item1));
            try { OnSendCompleted?.Invoke(data, e); } catch (Exception ex) { throw ex; }
        }
        private void DownStreamLan_OnReceive(object sender, byte[] e)
        {
            FlowData data = new FlowData();
            data.Value = JObject.Parse(Encoding.UTF8.GetString(e));
            try { Subscribe?.Invoke(data, (FlowDirectionType.DownStream, e)); } catch (Exception ex) { throw ex; }
        }
        private void DownStreamLan_OnDisConnected(object sender, bool e)
        {
            try { Disconnected?.Invoke(DownStreamLan, (FlowDirectionType.DownStream, e)); } catch (Exception ex) { throw ex; }
        }
        #endregion
        #region -----Func/Action + BasicMethod-方法  -------
        /// <summary>
        /// 回调给上游网关（DataFlowEntity类型应与上游网关的OnCallBack处理类型一致）
        /// </summary>
        /// <param name="entity">数据处理实体</param>
        public int CallBackToUpStream(object entity)
        {
            byte[] data;
            if (entity is FlowData flow)
            {
                // A FlowData is serialized through its Value, so the wire carries the JSON object
                // and not the wrapper. Any other entity goes through JsonConvert as it is.
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(flow.Value));
            }
            else
            {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entity));
            }
            if (UpStreamLan != null)
            {
                // The link's Send result is returned unchanged.
                return UpStreamLan.Send(data);
            }
            else
            {
                // Without an upstream link nothing is sent. OnCallBackCompleted is raised with the
                // entity itself as sender and WithoutUpStream, and -65535 is returned.
                try { OnCallBackCompleted?.Invoke(entity, (data, DataSendResultType.WithoutUpStream)); } catch (Exception ex) { throw ex; }
                return -65535;
            }
        }
        /// <summary>
        /// 向下游网关发送数据（DataFlowEntity类型应与下游网关的OnReceive处理类型一致）
        /// </summary>
        /// <param name="entity">数据处理实体</param>
        public int SendToDownStream(object entity)
        {
            byte[] data;
            if (entity is FlowData flow)
            {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(flow.Value));
            }
            else
            {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entity));
            }
            if (DownStreamLan != null)
            {
                // The link's Send result is returned unchanged.
                return DownStreamLan.Send(data);
            }
            else
            {
                // A missing downstream link is reported through OnSendCompleted with the
                // WithoutDownStream result.
                try { OnSendCompleted?.Invoke(entity, (data, DataSendResultType.WithoutDownStream)); } catch (Exception ex) { throw ex; }
                // -65535 is also the value CallBackToUpStream returns when its link is missing.
                return -65535;
            }
        }
        #endregion
    }
    /// <summary>
    /// DataFlow流动集团
    /// </summary>
    public class DataFlowGroupBase : IDataFlowGroup
    {
        /// <summary>
        /// 以列表的下标和值获取
        /// </summary>
        /// <param name="index">按NodeSequence从小排大的节点下标，从0开始</param>
        public IDataFlow this[int index]
        {
            get
            {
                // The index counts entries in the dictionary's enumeration order. Any index at or
                // past Count gives null, while a negative index makes ElementAt throw.
                if (index < DataFlows.Count)
                    return DataFlows.ElementAt(index).Value;
                return null;
            }
        }
        /// <summary>
        /// 以节点名和节点类型获取
        /// </summary>
        /// <param name="index">节点名</param>
        public IDataFlow this[string index]
        {
            get
            {
                // Names are matched with the dictionary's default comparer, which is
                // case-sensitive, and an unknown name gives null.
                if (DataFlows.ContainsKey(index))
                    return DataFlows[index];
                return null;
            }
        }
        /// <summary>
        /// 集团节点
        /// </summary>
        private System.Collections.Generic.Dictionary<string, IDataFlow> DataFlows = new System.Collections.Generic.Dictionary<string, IDataFlow>();
        /// <summary>
        /// 添加流路节点
        /// </summary>
        /// <param name="config">数据流通巴士配置文件</param>
        /// <param name="NodeName">节点名</param>
        /// <param name="Sequence">顺序（从1开始，上游网关连接本节点需要用到）</param>
        /// <param name="FrontIP">上游网关——称为下游IP</param>
        /// <param name="CurrentIP">本节点——称为下游IP</param>
        /// <param name="NextIP">下游网关——称为上游IP</param>
        /// <param name="logger">数据流通巴士日志记录器</param>
        public void AddFlowNode(IDataFlowConfig config, string NodeName, int Sequence, string FrontIP, string CurrentIP, string NextIP, ILogger logger)
        {
            // The duplicate check runs before a DataFlowBase is built, so a repeated name throws
            // without constructing links for it.
            if (DataFlows.ContainsKey(NodeName))
            {
                throw new Exception("DataLinkBusConfig-Group NodeName Repeats！");
            }
            DataFlows.Add(NodeName, new DataFlowBase(config, Sequence, FrontIP, CurrentIP, NextIP, logger));
        }
    }
}
