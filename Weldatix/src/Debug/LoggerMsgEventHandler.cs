namespace Weldatix.Debug
{
	/// <summary>
	/// Handler of the Logger events; sender is the Logger that added the entry.
	/// </summary>
	public delegate void LoggerMsgEventHandler(object sender, LoggerMsgEventArgs e);
}
