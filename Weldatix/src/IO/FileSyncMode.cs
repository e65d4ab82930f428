namespace Weldatix.IO
{
	/// <summary>
	/// The operation for which FileSync holds a file.
	/// </summary>
	public enum FileSyncMode
	{
		Open,
		MoveFrom,
		MoveTo,
		CopyFrom,
		CopyTo,
		Delete
	}
}
