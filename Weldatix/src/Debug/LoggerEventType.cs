namespace Weldatix.Debug
{
	/// <summary>
	/// Tipo di una entry del log
	/// </summary>
	public enum LoggerEventType
	{
		MESSAGE,
		WARNING,
		ERROR
	}
}
