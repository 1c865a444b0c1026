namespace DataExchange.Transformation
{
    using DataExchange.Interfaces;

    /// <summary>
    /// Manager of the transformations
    /// </summary>
    public class TransformationManager : ITransformationManager
    {
        /// <summary>
        /// Manager of this copy of the assembly
        /// </summary>
        private static readonly TransformationManager current = new TransformationManager();

        /// <summary>
        /// Gets the manager of this copy of the assembly
        /// </summary>
        public static TransformationManager Current
        {
            get { return current; }
        }
    }
}
