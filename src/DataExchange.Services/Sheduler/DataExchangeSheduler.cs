namespace DataExchange.Sheduler
{
    using System;
    using System.Threading;
    using DataExchange.Tasks;
    using DataExchange.Types;

    /// <summary>
    /// Sheduler of the data exchange: reloads the task list on a timer, between StartShedule and StopShedule
    /// </summary>
    public class DataExchangeSheduler : IDisposable
    {
        /// <summary>
        /// Period of the shedule, ms
        /// </summary>
        private const int shedulePeriod = 60000;

        /// <summary>
        /// Timer of the shedule, null while stopped
        /// </summary>
        private Timer timer = null;
        /// <summary>
        /// Sync obj
        /// </summary>
        private readonly object syncObj = new object();

        /// <summary>
        /// Creates the sheduler
        /// </summary>
        protected DataExchangeSheduler()
        {
        }

        /// <summary>
        /// Creates the sheduler of the service
        /// </summary>
        /// <returns>Stopped sheduler</returns>
        public static DataExchangeSheduler GetInstance()
        {
            // Each call gives a new sheduler, owned by the caller.
            return new DataExchangeSheduler();
        }

        /// <summary>
        /// Executes on each tick of the shedule
        /// </summary>
        protected virtual void OnShedule()
        {
            TaskManager.Current.UpdateTaskList();
        }

        /// <summary>
        /// Starts the shedule, its first tick at once
        /// </summary>
        public void StartShedule()
        {
            // The lock keeps concurrent Start and Stop calls from creating two timers or disposing
            // one twice.
            lock (syncObj)
            {
                // Starting while running is ignored and keeps the current timer.
                if (timer == null)
                {
                    // Due time 0 fires the first tick at once, then every 60000 ms. Ticks run on
                    // pool threads and can overlap if one outlasts the period.
                    timer = new Timer(delegate(object state)
                    {
                        // Each failing tick is logged, and the next tick still runs.
                        try
                        {
                            OnShedule();
                        }
                        catch (Exception ex)
                        {
                            DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger.LogException(this, ex);
                        }
                    }, null, 0, shedulePeriod);
                }
            }
        }

        /// <summary>
        /// Stops the shedule
        /// </summary>
        public void StopShedule()
        {
            lock (syncObj)
            {
                if (timer != null)
                {
                    // Dispose does not wait for a tick already running, so OnShedule may finish
                    // after StopShedule returns.
                    timer.Dispose();
                    // Clearing the field lets a later StartShedule create a new timer.
                    timer = null;
                }
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Ends the shedule
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose does nothing once the timer is null.
            StopShedule();
        }
        #endregion
    }

    /// <summary>
    /// Sheduler, that runs at absolute time
    /// </summary>
    public class AbsoluteTimeScheduler : DataExchangeSheduler
    {
    }

    /// <summary>
    /// Sheduler of the packets: updates the transport information on a timer
    /// </summary>
    public class PacketsSheduler : DataExchangeSheduler
    {
        /// <summary>
        /// Creates the sheduler of the packets
        /// </summary>
        /// <returns>Stopped sheduler</returns>
        public static new PacketsSheduler GetInstance()
        {
            // This hides the base GetInstance; only PacketsSheduler.GetInstance gives this type.
            return new PacketsSheduler();
        }

        /// <summary>
        /// Updates the transport information
        /// </summary>
        protected override void OnShedule()
        {
            DataExchange.Exchange.ExchangeManager.Current.UpdateTransportInformation(false);
        }
    }
}
