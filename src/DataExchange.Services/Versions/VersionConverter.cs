namespace DataExchange.Versions
{
    using DataExchange.Root;

    /// <summary>
    /// Converter of the version specific data
    /// </summary>
    public class VersionConverter : IVersionConverterRoot
    {
        /// <summary>
        /// Converter of this copy of the assembly
        /// </summary>
        private static readonly VersionConverter current = new VersionConverter();

        /// <summary>
        /// Converter of the root version
        /// </summary>
        private IVersionConverterRoot baseConverter = null;

        /// <summary>
        /// Gets the converter of this copy of the assembly
        /// </summary>
        public static VersionConverter Current
        {
            get { return current; }
        }

        /// <summary>
        /// Keeps the converter of the root version
        /// </summary>
        /// <param name="baseConverter">Converter of the root version or null</param>
        public void Initialize(IVersionConverterRoot baseConverter)
        {
            this.baseConverter = baseConverter;
        }

        #region IVersionConverterRoot Members
        /// <summary>
        /// Hands the data to the converter of the root version, else returns it unchanged
        /// </summary>
        /// <param name="rootVersion">Root version</param>
        /// <param name="currentVersion">Current version</param>
        /// <param name="dataType">Type of the data</param>
        /// <param name="data">Data to prepare</param>
        /// <returns>Prepared data</returns>
        public object PrepareVersionSpecificData(string rootVersion, string currentVersion, string dataType, object data)
        {
            object result = data;
            if (this.baseConverter != null)
            {
                result = this.baseConverter.PrepareVersionSpecificData(rootVersion, currentVersion, dataType, data);
            }
            return result;
        }
        #endregion
    }
}
