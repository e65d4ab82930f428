namespace Weldatix.Remoting
{
    /// <summary>
    /// Event with no arguments, relayed by RemoteEmptyEventWrapper.
    /// </summary>
    public delegate void RemoteEmptyEventHandler();
}
