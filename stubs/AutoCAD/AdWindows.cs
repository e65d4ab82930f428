// Stand-in for AutoCAD's managed API: the application menu (a WPF control in AutoCAD). It
// compiles against WPF's reference assemblies; WPF does not run under Mono.
using System;
using System.Collections.Generic;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        static readonly ApplicationMenu applicationMenu = new ApplicationMenu();

        public static ApplicationMenu ApplicationMenu
        {
            get { return applicationMenu; }
        }
    }

    public class ApplicationMenu
    {
        public ApplicationMenu()
        {
            MenuContent = new ApplicationMenuContent();
        }

        public event EventHandler Opening;

        public ApplicationMenuContent MenuContent { get; private set; }
    }

    public class ApplicationMenuContent
    {
        public ApplicationMenuContent()
        {
            Items = new RibbonItemCollection();
        }

        public RibbonItemCollection Items { get; private set; }
    }

    public class RibbonItemCollection : List<RibbonItem>
    {
    }

    public class RibbonItem
    {
        public string AutomationName { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    public class RibbonMenuItem : RibbonItem
    {
        public RibbonMenuItem()
        {
            Items = new RibbonItemCollection();
        }

        public RibbonItemCollection Items { get; private set; }
    }

    public class ApplicationMenuItem : RibbonMenuItem
    {
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}
