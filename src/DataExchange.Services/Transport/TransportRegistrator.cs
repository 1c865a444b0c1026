namespace DataExchange.Transport
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using DataExchange.Types;

    /// <summary>
    /// Reads the registration info of the server transports from table DESite
    /// </summary>
    public class TransportRegistrator : DataExchangeServiceProvider
    {
        /// <summary>
        /// Gets the registration info from the publication row
        /// </summary>
        /// <param name="row">Row of table DESite</param>
        /// <returns>Columns of the row by name as strings</returns>
        public IDictionary<string, string> GetRegistrationInfo(DataRow row)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in row.Table.Columns)
            {
                result[column.ColumnName] = row[column].ToString();
            }
            return result;
        }

        /// <summary>
        /// Re-reads the registration info of the publication
        /// </summary>
        /// <param name="registrationCode">Identifier of the DESite row</param>
        /// <returns>Registration info or null, when the row is not found</returns>
        public IDictionary<string, string> GetRegistrationInfo(string registrationCode)
        {
            IDictionary<string, string> result = null;
            string sql = String.Format("SELECT DESite.* FROM DESite (nolock) WHERE DESite.id={0}", Int32.Parse(registrationCode));
            DataTable table = this.DataExchangeService.ExternalService.GetSqlDataTable("DESite", sql, null) as DataTable;
            if (table != null && table.Rows.Count > 0)
            {
                result = GetRegistrationInfo(table.Rows[0]);
            }
            return result;
        }
    }
}
