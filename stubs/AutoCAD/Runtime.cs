// Stand-in for AutoCAD's managed API: the plug-in's entry points.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Marks a static method as the command typed by GlobalName on the command line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    /// <summary>
    /// The class the host creates when it loads the plug-in.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
