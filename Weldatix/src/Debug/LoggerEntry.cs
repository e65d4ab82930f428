/*
 * Holds one log record: type, time and text. ToString writes the culture-formatted date, a dot and
 * unpadded milliseconds (5 ms gives .5), then the type and message separated by tabs.
 */
using System;

namespace Weldatix.Debug
{
	/// <summary>
	/// Singola entry del log
	/// </summary>
	public class LoggerEntry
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

		public LoggerEntry(LoggerEventType type, DateTime date, string msg) {
			this.type = type;
			this.date = date;
			this.msg = msg;
		}
		
		public override string ToString() {
			return date.ToString()+"."+date.Millisecond+"\t"+type.ToString()+"\t"+msg;
		}
	}
}
