namespace DataExchange.Tasks
{
    using System.Data;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Manager of the tasks
    /// </summary>
    public class TaskManager : DataExchangeServiceProvider, ITaskManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly TaskManager current = new TaskManager();

        /// <summary>
        /// Loaded table DETask
        /// </summary>
        private DataTable taskList = null;

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static TaskManager Current
        {
            get { return current; }
        }

        /// <summary>
        /// Loads table DETask
        /// </summary>
        public void UpdateTaskList()
        {
            DataTable table = this.DataExchangeService.ExternalService.GetSqlDataTable("DETask", null, null) as DataTable;
            if (table != null)
            {
                this.taskList = table;
            }
        }
    }
}
