/*
 * Event data for Logger's events, copying type, time and text from a LoggerEntry; ToString uses
 * the same tab-separated format. It does not derive from EventArgs.
 */
using System;

namespace Weldatix.Debug
{
	public class LoggerMsgEventArgs
	{
		LoggerEventType type;
		string msg;
		DateTime date;

		public LoggerEventType Type {
			get {
				return type;
			}
		}

		public string Msg {
			get {
				return msg;
			}
		}
		
		public DateTime Date {
			get {
				return date;
			}
		}

		public LoggerMsgEventArgs(LoggerEntry entry)
		{
			type = entry.Type;
			date = entry.Date;
			msg = entry.Msg;
		}

		public override string ToString() {
			return date.ToString()+"."+date.Millisecond+"\t"+type.ToString()+"\t"+msg;
		}
	}
}
