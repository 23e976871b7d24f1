using Newtonsoft.Json.Linq;

namespace Garretor.DataLinkBus.DataFlow.Extensions
{
    /// <summary>
    /// 封包處理常規方法
    /// </summary>
    public static class FlowDataExtensions
    {
        /// <summary>
        /// 取得封包內容
        /// </summary>
        /// <typeparam name="TEntity">類型</typeparam>
        /// <param name="flowData">流資料封包</param>
        /// <returns>傳回目標之實體資料</returns>
        public static TEntity Translate<TEntity>(this FlowData flowData) where TEntity : class, new()
        {
            try
            {
                // A Value that is not yet TEntity is converted from its JSON; a failed conversion
                // lands in the catch and returns null rather than an exception.
                return flowData.Value as TEntity ?? flowData.Value.TypeCast<TEntity>();
            }
            catch
            {
                return default(TEntity);
            }
        }
        /// <summary>
        /// 強制類型轉換數值 T 方法; 依據 object to T
        /// </summary>
        /// <typeparam name="TValue">類型</typeparam>
        /// <param name="value">數值</param>
        /// <returns>轉換後的數值</returns>
        public static TValue TypeCast<TValue>(this object value)
        {
            // Only JToken values are converted; any other object, even one already of type TValue,
            // returns the default value.
            if (value is JToken token) //Newtonsoft Convert to T
            {
                return token.ToObject<TValue>();
            }
            else
            {
                return default(TValue);
            }
        }
    }
}
