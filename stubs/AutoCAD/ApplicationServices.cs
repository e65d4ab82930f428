// Stand-in for AutoCAD's managed API: the application, its documents, the editor (the console
// stands for the command line) and the save dialog as AutoCAD asks for a file with FILEDIA off.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application
    {
        static readonly DocumentCollection documentManager = new DocumentCollection();

        public static DocumentCollection DocumentManager
        {
            get { return documentManager; }
        }
    }

    public class DocumentCollection
    {
        /// <summary>The drawing the commands run on; the host sets it.</summary>
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(string name, Database database)
        {
            Name = name;
            Database = database;
            Editor = new Editor();
        }

        /// <summary>The drawing's path.</summary>
        public string Name { get; private set; }

        public Database Database { get; private set; }

        public Editor Editor { get; private set; }

        /// <summary>Text sent to the command line that the host has not run yet.</summary>
        public string PendingInput { get; set; }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            PendingInput += command;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public sealed class Application
    {
        public static DocumentCollection DocumentManager
        {
            get { return ApplicationServices.Application.DocumentManager; }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel = -5002,
        OK = 5100
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; private set; }

        public string StringResult { get; private set; }
    }

    public class KeywordCollection : System.Collections.Generic.List<string>
    {
        public string Default { get; set; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string messageAndKeywords)
        {
            Message = messageAndKeywords;
            Keywords = new KeywordCollection();
        }

        public string Message { get; private set; }

        public bool AllowNone { get; set; }

        public KeywordCollection Keywords { get; private set; }
    }

    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Asks on the console until the answer is a keyword (case ignored) or empty for the
        /// default; the end of input cancels.
        /// </summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                Console.Write(options.Message + " [" + string.Join("/", options.Keywords) + "]"
                    + (options.Keywords.Default == null ? "" : " <" + options.Keywords.Default + ">") + ": ");
                string line = Console.ReadLine();
                if (line == null)
                    return new PromptResult(PromptStatus.Cancel, "");
                line = line.Trim();
                if (line == "" && options.Keywords.Default != null)
                    return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                string keyword = options.Keywords.Find(k => string.Equals(k, line, StringComparison.OrdinalIgnoreCase));
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword);
            }
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class SaveFileDialog
    {
        public enum SaveFileDialogFlags
        {
            DoNotTransferRemoteFiles = 1
        }

        string title;
        string defaultName;
        string extension;

        public SaveFileDialog(string title, string defaultName, string extension, string dialogName, SaveFileDialogFlags flags)
        {
            this.title = title;
            this.defaultName = defaultName;
            this.extension = extension;
        }

        public string Filename { get; private set; }

        /// <summary>
        /// Asks for the file on the console: an empty line takes the default name, a path gets the
        /// extension when it has none, the end of input cancels.
        /// </summary>
        public System.Windows.Forms.DialogResult ShowDialog()
        {
            Console.Write(title + " - file name <" + defaultName + ">: ");
            string line = Console.ReadLine();
            if (line == null)
                return System.Windows.Forms.DialogResult.Cancel;
            line = line.Trim();
            Filename = line == "" ? defaultName : System.IO.Path.HasExtension(line) ? line : line + "." + extension;
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}
