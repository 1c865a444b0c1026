namespace DataExchange.Types
{
    using System;

    /// <summary>
    /// Base of the objects, that are reached across application domains
    /// </summary>
    public class RemotingObject : MarshalByRefObject
    {
    }
}
