/*
 * Adds a menu entry that starts the O3DEXPORT command. On load, the extension prints a notice if a
 * drawing is open and waits for the application menu's first Opening event. It then adds an "O3D"
 * item under the Export entry, placed right after FBX if that item exists and otherwise at the
 * end. If there is no Export entry, it adds "Export to o3d" at the top level instead. The item's
 * icon comes from an .ico file beside the plugin assembly, and clicking the item sends the command
 * to the active drawing.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System.Windows.Input;
using System.Reflection;

namespace Weldatix.Plugins.Autocad.O3dPlugin
{
    public class MenuManager : IExtensionApplication
    {
        public void Initialize()
        {
            // With no drawing open there is no command line to write to, but the menu is still hooked.
            if (Application.DocumentManager.MdiActiveDocument != null)
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("o3dPlugin loaded. To export go to Menu->Export->O3D or type O3DEXPORT");
            ComponentManager.ApplicationMenu.Opening += ApplicationMenu_Opening;
        }

        public void Terminate()
        {
        }

        private void ApplicationMenu_Opening(object sender, EventArgs e)
        {
            // Unsubscribing first means the item is added once, on the first opening only, rather
            // than again each time the menu opens.
            ComponentManager.ApplicationMenu.Opening -= ApplicationMenu_Opening;
            AddMenuItem();
        }

        private void AddMenuItem()
        {
            try
            {
                var menu = ComponentManager.ApplicationMenu;
                ApplicationMenuItem rMenu = null;
                // If several entries are named Export, the last one found is used.
                foreach (var tab in menu.MenuContent.Items)
                {
                    if (tab.AutomationName == "Export")
                        rMenu = (ApplicationMenuItem)tab;
                }
                // Any exception in this block, such as a failed cast of a found entry, goes to the
                // catch below and is written to the command line only when a drawing is open.
                if (menu != null && menu.MenuContent != null )
                    {
                        //Add Command
                        var menuItem = new ApplicationMenuItem(); 
                        menuItem.Text = "O3D";
                        menuItem.Description = "Export the geometry to Synolin's o3d file format";
                        menuItem.LargeImage = GetIcon("Synolin.ico");
                        menuItem.CommandHandler = new AutoCADCommandHandler("O3DEXPORT");
                        if (rMenu != null)
                        {
                            RibbonItem fbx = null;
                                // The new item goes right after the FBX item, so if FBX is at
                                // index 2, O3D is inserted at index 3.
                                foreach (var tab1 in ((RibbonMenuItem)rMenu).Items)
                                {
                                    if (tab1.AutomationName == "FBX")
                                        fbx = tab1;
                                }
                            if(fbx != null)
                                ((RibbonMenuItem)rMenu).Items.Insert(((RibbonMenuItem)rMenu).Items.IndexOf(fbx) + 1, menuItem);
                            else
                                ((RibbonMenuItem)rMenu).Items.Add(menuItem);
                        }
                        else
                        {
                            // At the top level the item is not under an Export heading, so the
                            // longer text is used.
                            menuItem.Text = "Export to o3d";
                            menu.MenuContent.Items.Add(menuItem);
                        }
                    }
            }
            catch (System.Exception ex) { if (Application.DocumentManager.MdiActiveDocument != null) Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Error loading menu extension! " + ex.Message); }
        }

        System.Windows.Media.ImageSource GetIcon(string ico)
        {
            // The icon path is the directory of the running plugin assembly plus the given file
            // name.
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            path = path + "\\" + ico;

            
            if (System.IO.File.Exists(path))
            {
                using (System.IO.Stream icoStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(icoStream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    // OnLoad decodes the frames before the stream is closed. Only the first frame
                    // of the .ico is used, whatever sizes the file contains.
                    return decoder.Frames[0];
                }
            }
            // A missing icon file gives null, which leaves the menu item without a large image.
            return null;
        }
    }

    public class AutoCADCommandHandler : ICommand
    {
        private EventHandler _canExecuteChanged;
        private string _command = "";


        public AutoCADCommandHandler(string cmd)
        {
            _command = cmd;
        }

        /// <summary>
        /// The handlers are only stored and never raised, because CanExecute always returns true.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { _canExecuteChanged += value; }
            remove { _canExecuteChanged -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {

            // With no drawing open there is no command line to send the command to.
            if (!string.IsNullOrEmpty(_command) && Application.DocumentManager.MdiActiveDocument != null)
            {
                Document acDoc = Application.DocumentManager.MdiActiveDocument;
                // The trailing space submits the command as Enter would, and the last flag turns
                // off echoing of the command.
                acDoc.SendStringToExecute(_command + " ", false, false, false);
            }
        }
    }
}
