namespace DataExchange.Admissions
{
    using DataExchange.Interfaces;

    /// <summary>
    /// Manager of the admissions
    /// </summary>
    public class AdmissionManager : IAdmissionManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly AdmissionManager current = new AdmissionManager();

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static AdmissionManager Current
        {
            get { return current; }
        }
    }
}
