/*
 * Builds SQL literals as text: strings get single quotes and backslashes doubled, and date parts
 * are unpadded, so month three gives 3.
 */
using System;

namespace Weldatix.Data
{
	public class DBHelper
	{
		public DBHelper() {
		}

		public static string FormatString(string s) {
			return "'" + s.Replace("'","''").Replace("\\","\\\\") + "'";
		}

		public static string FormatDateTime(DateTime dt) {
			return "'" + string.Format("{0}-{1}-{2} {3}:{4}:{5}",dt.Year,dt.Month,
				dt.Day,dt.Hour,dt.Minute,dt.Second) + "'";
		}
	}
}
