using System.Diagnostics;

namespace Weldatix.Linux
{
    /// <summary>
    /// Runs a program on this machine, waits for it and keeps what it printed on standard output.
    /// </summary>
    public class LinuxCommand
    {
        string program;
        string arguments;
        bool parse = true;
        string stdOut;

        /// <summary>
        /// When true the command line is handed to /bin/sh, which parses it (quotes, globs, ~);
        /// when false the program is started directly with the arguments as given.
        /// </summary>
        public bool Parse
        {
            get { return parse; }
            set { parse = value; }
        }

        public string StdOut
        {
            get { return stdOut; }
        }

        public LinuxCommand(string program, string arguments)
        {
            this.program = program;
            this.arguments = arguments;
        }

        public void Run()
        {
            ProcessStartInfo info = new ProcessStartInfo(parse ? "/bin/sh" : program, parse ? "" : arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = parse;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                if (parse)
                {
                    process.StandardInput.WriteLine(program + " " + arguments);
                    process.StandardInput.Close();
                }
                stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
