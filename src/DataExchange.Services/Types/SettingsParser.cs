namespace DataExchange.Types
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Reads the settings of the host
    /// </summary>
    public static class SettingsParser
    {
        /// <summary>
        /// Gets the application setting converted to the type
        /// </summary>
        /// <typeparam name="T">Type of the setting</typeparam>
        /// <param name="name">Name of the setting</param>
        /// <param name="defaultValue">Value, when the setting is missing or not convertible</param>
        /// <returns>Value of the setting</returns>
        public static T GetAppSetting<T>(string name, T defaultValue)
        {
            T result = defaultValue;
            string value = DataExchangeServiceProvider.GlobalDataExchangeService.ExternalService.GetAppSetting(name);
            if (value != null)
            {
                try
                {
                    result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            return result;
        }
    }
}
