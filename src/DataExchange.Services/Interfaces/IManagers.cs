namespace DataExchange.Interfaces
{
    /// <summary>
    /// Manager of the data providers
    /// </summary>
    public interface IDataManager
    {
    }

    /// <summary>
    /// Manager of the tasks
    /// </summary>
    public interface ITaskManager
    {
    }

    /// <summary>
    /// Manager of the transformations
    /// </summary>
    public interface ITransformationManager
    {
    }

    /// <summary>
    /// Manager of the admissions
    /// </summary>
    public interface IAdmissionManager
    {
    }

    /// <summary>
    /// Creator of the client transports
    /// </summary>
    public interface IClientTransportCreator
    {
    }

    /// <summary>
    /// Manager of the packets
    /// </summary>
    public interface IPacketsManager
    {
    }
}
