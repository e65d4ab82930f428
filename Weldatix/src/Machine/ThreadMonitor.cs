/*
 * Logs thread details of running processes through log4net and builds text reports of them. An
 * instance runs its own background thread, which every period lists the current process's threads
 * and marks IDs not seen on the previous pass. Start must be called after construction, and
 * Dispose clears the loop flag and interrupts the sleep to end the thread. The static methods scan
 * all processes, or one by ID, and either log each thread's start time, CPU time and priority or
 * build the same data, plus thread state, into one string.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using ThreadState = System.Diagnostics.ThreadState;

namespace Weldatix.Machine {
	
	public class ThreadMonitor {

		private static log4net.ILog log = log4net.LogManager.GetLogger("ThreadsListener");

		private Thread thread;
		private bool ancora;
		/// <summary>
		/// Period in seconds: _Run multiplies it by 1000 for Thread.Sleep, so 5 gives 5000 ms.
		/// </summary>
		private int sleepTime;
		/// <summary>
		/// Thread IDs read on the previous pass of ListWorikingThreads; each pass replaces the
		/// whole list.
		/// </summary>
		private ArrayList oldThreadsIds = new ArrayList();

		public ThreadMonitor(int periodTime)
		{
			thread = new Thread(new ThreadStart(_Run));
			thread.Name = "[" + thread.ManagedThreadId + "]" + "ThreadMonitor";
			ancora = true;
			sleepTime = periodTime;
		}

		public void Start()
		{
			thread.Start();
		}

		public void Dispose()
		{
			ancora = false;
			// Interrupting wakes a sleeping monitor with ThreadInterruptedException, which _Run
			// catches to end at once instead of after the current sleep.
			thread.Interrupt();
		}

		private void _Run()
		{
			try {
				while(ancora) {
					ListWorikingThreads();
					Thread.Sleep(sleepTime*1000);
				}
			} catch(ThreadInterruptedException) {
			}
		}

		public static void ListAllWorikingThreads()
		{
			Process[] allProc = Process.GetProcesses();
			if(allProc == null) {
				log.Error("null allProc");
			}
			foreach(Process proc in allProc) {
				// A process that has exited, or whose threads this account may not read, is logged
				// and the pass goes on with the next one.
				try {
					ProcessThreadCollection myThreads = proc.Threads;
					log.Debug("process: " + proc.ProcessName + " id: " + proc.Id);
					// A null thread collection ends the whole scan here, not just this process.
					if(myThreads == null) {
						log.Error("myThreads is null. This is not implemented under mono");
						return;
					}
					foreach(ProcessThread thread in myThreads) {
						DateTime startTime = thread.StartTime;
						TimeSpan cpuTime = thread.TotalProcessorTime;
						int priority = thread.BasePriority;
						log.Debug("  thread:  " + thread.Id);
						log.Debug("    started: " + startTime.ToString());
						log.Debug("    CPU time: " + cpuTime);
						log.Debug("    priority: " + priority);
					}
				} catch(Exception e) {
					log.Error("Cannot list the threads of process " + proc.Id + ": " + e.Message);
				}
			}
			return;
		}

		public static string GetAllWorikingThreads()
		{
			// -1 matches every process in the filter of GetWorikingThreads.
			return GetWorikingThreads(-1);
		}

		/// <summary>
		/// An ID that matches no process yields an empty string.
		/// </summary>
		public static string GetWorikingThreads(int pid)
		{
			Process[] allProc = Process.GetProcesses();
			string strAllThreads = "";
			foreach(Process proc in allProc) {
				if(pid == -1 || pid == proc.Id) {
					// A process that has exited, or whose threads this account may not read, gets a line
					// that says so, and the listing goes on.
					try {
						ProcessThreadCollection myThreads = proc.Threads;
						strAllThreads += "process: " + proc.ProcessName + " id: " + proc.Id + "\n";
						if(myThreads == null) {
							// This message replaces all text built so far.
							return "myThreads is null. This is not implemented under mono";
						}
						foreach(ProcessThread thread in myThreads) {
							DateTime startTime = thread.StartTime;
							TimeSpan cpuTime = thread.TotalProcessorTime;
							int priority = thread.BasePriority;
							ThreadState state = thread.ThreadState;
							strAllThreads += "  thread:  " + thread.Id + "\n";
							strAllThreads += "    started: " + startTime.ToString() + "\n";
							strAllThreads += "    CPU time: " + cpuTime + "\n";
							strAllThreads += "    priority: " + priority + "\n";
							strAllThreads += "    thread state: " + state.ToString() + "\n";
						}
					} catch(Exception e) {
						strAllThreads += "process id: " + proc.Id + " not readable: " + e.Message + "\n";
					}
				}
			}
			return strAllThreads;
		}

		/// <summary>
		/// Compares against the IDs from the previous call, whether that call came from _Run or
		/// from outside.
		/// </summary>
		public void ListWorikingThreads()
		{
			Process proc = Process.GetCurrentProcess();
			ArrayList newOldThreadsIds = new ArrayList();
			ProcessThreadCollection myThreads = proc.Threads;

			log.Debug("process: " + proc.ProcessName + " id: " + proc.Id);
			// A thread that exits while it is read, or can't be read, ends this pass, not the monitor.
			try {
				foreach(ProcessThread thread in myThreads) {
					DateTime startTime = thread.StartTime;
					TimeSpan cpuTime = thread.TotalProcessorTime;
					int priority = thread.BasePriority;
					ThreadState state = thread.ThreadState;

					// On the first pass the list is empty, so every thread is logged as new.
					if(!oldThreadsIds.Contains(thread.Id))
						log.Debug("!!!New thread");

					log.Debug("  thread:  " + thread.Id);
					log.Debug("    started: " + startTime.ToString());
					log.Debug("    CPU time: " + cpuTime);
					log.Debug("    priority: " + priority);
					log.Debug("    thread state: " + state.ToString());
					newOldThreadsIds.Add(thread.Id);
				}
			} catch(Exception e) {
				log.Error("Cannot list the working threads: " + e.Message);
			}
			// Also runs after a failed pass, so the next pass compares only against the IDs read
			// before the failure.
			oldThreadsIds = newOldThreadsIds;
			log.Debug("Number of working threads: " + newOldThreadsIds.Count);
		}

	}
}
