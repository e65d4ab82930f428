namespace Weldatix.IO
{
	/// <summary>
	/// Handler of the FileSync events: the full path of the file and the operation it is held for.
	/// </summary>
	public delegate void FileSyncHandler(string path, FileSyncMode mode);
}
