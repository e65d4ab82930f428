namespace Weldatix.Machine
{
    /// <summary>
    /// Result of a WMIHelper operation: error is true with its message on failure, false with an
    /// empty message on success.
    /// </summary>
    public delegate void NotifyHandler(bool error, string message);
}
