/*
 * Keeps the last 1000 log entries in a ring buffer and echoes each one to an optional file and to
 * the console. AddMessage, AddWarning and AddError stamp an entry with the current time, store it
 * through AddEntry, raise the matching event and then Received. The single instance comes from
 * Singleton, and a process-exit handler closes the log file.
 */
using System;
using System.IO;

namespace Weldatix.Debug
{
    //Classe per la gestione dei log

    public class Logger
    {
        static Logger singleton;

        string logFileName;
        LoggerEntry[] loggerList;
        /// <summary>
        /// start indexes the oldest stored entry and end the slot the next entry is written to.
        /// </summary>
        int start;
        int end;
        System.IO.StreamWriter writer = null;
        bool showInConsole;

        public System.Boolean ShowInConsole
        {
            get
            {
                return showInConsole;
            }
            set
            {
                showInConsole = value;
            }
        }

        public static Logger Singleton {
            get { 
				if (singleton==null)
					singleton = new Logger();
                return singleton;
            }
        }

        /// <summary>
        /// Logger capacity. Number of messages to store
        /// </summary>
        public int LoggerCapacity
        {
            get
            {
                return 1000;
            }
        }

        public string LogFileName
        {
            get
            {
                return logFileName;
            }
            set
            {
                // Setting a new name closes the current file first; the new file is overwritten
                // rather than appended, and null stops file output.
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
                logFileName = value;
                if (logFileName != null)
                {
					writer = new StreamWriter(logFileName,false);
                }
            }
        }

        public event LoggerMsgEventHandler Message;
        public event LoggerMsgEventHandler Error;
        public event LoggerMsgEventHandler Warning;
        public event LoggerMsgEventHandler Received;

        Logger()
        {
            loggerList = new LoggerEntry[LoggerCapacity];
            start = end = 0;
            // Ties the writer to the process lifetime: the file is closed on exit without an
            // explicit Close.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
            }
            writer = null;
        }

        protected void AddEntry(LoggerEntry entry)
        {
            // After the 1000th entry, end wraps to 0 and meets start, so start moves to 1 and slot
            // 0, the oldest entry, is the next one overwritten. A start of 1000 wraps to 0.
            loggerList[end++] = entry;
            if (writer != null)
            {
                writer.WriteLine(entry.ToString());
                // Flushing each line keeps the file current even if the process stops without
                // Close.
                writer.Flush();
            }
            if (end >= LoggerCapacity)
            {
                end = 0;
            }
            if (start == end)
            {
                start = end + 1;
            }
            if (start >= LoggerCapacity)
            {
                start = 0;
            }
            if (showInConsole)
            {
                Console.WriteLine(entry.ToString());
            }
        }

        protected void FireReceived(LoggerEntry entry)
        {
            if (Received != null)
            {
                Received(this, new LoggerMsgEventArgs(entry));
            }
        }

        /// <summary>
        /// Handlers run on the calling thread after the entry is stored and written; an exception
        /// from a handler reaches the caller and skips Received.
        /// </summary>
        public void AddMessage(string msg)
        {
            LoggerEntry entry = new LoggerEntry(LoggerEventType.MESSAGE, DateTime.Now, msg);
            AddEntry(entry);
            if (Message != null)
            {
                Message(this, new LoggerMsgEventArgs(entry));
            }
            FireReceived(entry);
        }

        public void AddWarning(string msg)
        {
            LoggerEntry entry = new LoggerEntry(LoggerEventType.WARNING,DateTime.Now,msg);
            AddEntry(entry);
            if (Warning != null) {
                Warning(this, new LoggerMsgEventArgs(entry));
            }
            FireReceived(entry);
        }

        public void AddError(string msg)
        {
            LoggerEntry entry = new LoggerEntry(LoggerEventType.ERROR, DateTime.Now, msg);
            AddEntry(entry);
            if (Error != null)
            {
                Error(this, new LoggerMsgEventArgs(entry));
            }
            FireReceived(entry);
        }

		void CurrentDomain_ProcessExit(object sender, System.EventArgs e)
		{
			Close();
		}
    }
}
