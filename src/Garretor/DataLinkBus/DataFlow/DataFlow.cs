using System;

namespace Garretor.DataLinkBus.DataFlow
{
    #region 傳送結果

    /// <summary>
    /// <para>表示資料傳送結果的類型值</para>
    /// </summary>
    public enum DataSendResultType : ushort
    {
        /// <summary>
        /// 傳送成功
        /// </summary>
        Success = 1,

        /// <summary>
        /// 超時
        /// </summary>
        TimeOut = 2,

        /// <summary>
        /// 斷線
        /// </summary>
        DisConnected = 3,

        /// <summary>
        /// 無上游
        /// </summary>
        WithoutUpStream = 4,

        /// <summary>
        /// 無下游
        /// </summary>
        WithoutDownStream = 5,

        /// <summary>
        /// 超過最大長度 262144 bytes
        /// </summary>
        OverSize_Max_262144_Bytes = 6,
    }

    #endregion 傳送結果

    #region 流向

    /// <summary>
    /// <para>表示封包流向的類型值</para>
    /// </summary>
    public enum FlowDirectionType : ushort
    {
        /// <summary>
        /// 上游
        /// </summary>
        UpStream = 1,

        /// <summary>
        /// 下游
        /// </summary>
        DownStream,
    }

    #endregion 流向

    #region 基本模型

    /// <summary>
    /// <para>表示資料帶封包的 TCP 基本連線模型</para>
    /// </summary>
    public interface IDataFlow
    {
        /// <summary>
        /// 事件: 收到資料 => 由背景 TCP 所接收來的
        /// </summary>
        event EventHandler<(FlowDirectionType, byte[])> Subscribe;

        /// <summary>
        /// 事件: 斷線通知 => 觸發時，封包剖析時應該清空
        /// </summary>
        event EventHandler<(FlowDirectionType, bool)> Disconnected;

        /// <summary>
        /// 事件: 回呼上游傳送狀態完畢
        /// </summary>
        event EventHandler<(byte[], DataSendResultType)> OnCallBackCompleted;

        /// <summary>
        /// 事件: 傳送下游传送狀態完畢 
        /// </summary>
        event EventHandler<(byte[], DataSendResultType)> OnSendCompleted;

        /// <summary>
        /// 目前連線狀態 上游
        /// </summary>
        bool UpStreamConnectStatus { get; }

        /// <summary>
        /// 目前連線狀態 下游
        /// </summary>
        bool DownStreamConnectStatus { get; }

        /// <summary>
        /// 取得 DataParsing 階層傳遞傳遞對象 
        /// </summary>
        /// <param name="value">索引值</param>
        FlowData this[object value] { get; }

        /// <summary>
        /// 發送資料至上游
        /// </summary>
        /// <param name="entity">資料實體</param>
        int CallBackToUpStream(object entity);

        /// <summary>
        /// 發送資料至下游
        /// </summary>
        /// <param name="entity">資料實體</param>
        int SendToDownStream(object entity);
    }

    /// <summary>
    /// <para>表示資料流配置基底</para>
    /// </summary>
    public interface IDataFlowConfig
    {
        /// <summary>
        /// 資料鍊起始通訊埠 TCP hex 序號，單鏈模式，port 固定等於 配置的 DataFlowHexPort，多鏈模式，port=配置的 DataFlowHexPort+(序號-1)*2 ，遞增一組為 1上1下
        /// </summary>
        int MultiChainPort { get; set; }
    }

    /// <summary>
    /// <para>表示資料流群模型</para>
    /// </summary>
    public interface IDataFlowGroup
    {
        /// <summary>
        /// 取得指定順序的資料流模型
        /// </summary>
        /// <param name="index">順序</param>
        IDataFlow this[int index] { get; }

        /// <summary>
        /// 取得指定順序的資料流模型
        /// </summary>
        /// <param name="index">順序</param>
        IDataFlow this[string index] { get; }
    }
    #endregion 基本模型
}
