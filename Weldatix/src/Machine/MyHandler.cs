/*
 * Keeps the object delivered by a management ObjectReady event, so a caller can poll IsComplete
 * and then read ReturnObject.
 */
using System.Management;

namespace Weldatix.Machine
{
	public class MyHandler
	{
		private bool isComplete;
		private ManagementBaseObject returnObject;

		public void Done(object sender, ObjectReadyEventArgs e)
		{
			isComplete = true;
			returnObject = e.NewObject;
		}
		public bool IsComplete
		{
			get { return isComplete; }
		}
		public ManagementBaseObject ReturnObject
		{
			get { return returnObject; }
		}
	}
}
