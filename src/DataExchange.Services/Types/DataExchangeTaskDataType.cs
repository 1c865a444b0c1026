namespace DataExchange.Types
{
    /// <summary>
    /// Type of the custom data of a task
    /// </summary>
    public enum DataExchangeTaskDataType
    {
        /// <summary>
        /// Object, stored as XML
        /// </summary>
        Object,
        /// <summary>
        /// XML text
        /// </summary>
        Xml,
        /// <summary>
        /// Binary data as text
        /// </summary>
        Binary,
        /// <summary>
        /// Text
        /// </summary>
        Text
    }
}
