/*
 * Builds the File, Edit and Util menus on a given menu bar and carries out their actions for the
 * editor window: loading a JSON configuration descriptor, saving it through a write-verify-write
 * sequence, and dumping variable CSV files. The descriptor tree is not stored here; it is fetched
 * through the constructor's function at each save or dump, while loaded trees are handed out
 * through OnConfigLoaded. FileName and FileChanged track the open document, and CheckFileChanged
 * runs before New, Open and Quit so unsaved edits are offered a save first.
 */
namespace PritaRel.ConfigDescEditor
{
    using System;
    using System.IO;
    using Gtk;
    using GuiTools;
    using Tools;
    using Config;

    internal class Menu
    {
        /// <summary>
        /// Cursors created by name from the window's display; the load and save paths switch to the
        /// wait cursor and restore the default one afterwards.
        /// </summary>
        private Gdk.Cursor m_watchCursor;
        private Gdk.Cursor m_defaultCursor;

        // parent window
        private MainWindow m_win = null;

        /// <summary>
        /// Returns the editor's current descriptor tree; it is called at each save and dump, so
        /// each one sees the latest edits.
        /// </summary>
        private Func<DescTreeRoot> m_descFunc;

        /// <summary>
        /// Raised with true by Move Up and false by Move Down; nothing moves unless a handler is
        /// attached.
        /// </summary>
        public event Action<bool> OnEditMove;
        /// <summary>
        /// Raised with the new path after a successful Open or Save, and with an empty string after
        /// New.
        /// </summary>
        public event Action<string> OnFileNameChanged;
        public event Action<DescTreeRoot> OnConfigLoaded;

        /// <summary>
        /// Only cleared in this class, after a successful load or save; it has to be set true
        /// elsewhere on edits for CheckFileChanged to prompt.
        /// </summary>
        public bool FileChanged { get; set; } = false;
        /// <summary>
        /// Empty means the document has no file yet, which sends Save to Save As.
        /// </summary>
        public string FileName { get; private set; } = "";

        public Menu(Func<DescTreeRoot> x_descFunc, MenuBar x_menubar, AccelGroup x_accelGroup, MainWindow x_win)
        {
            m_descFunc = x_descFunc;

            // add sub-menu to the menu-bar
            x_menubar.Add(CreateFileMenu(x_accelGroup));

            // add control sub-menu to the menu-bar
            x_menubar.Add(CreateEditMenu());

            // add control sub-menu to the menu-bar
            x_menubar.Add(CreateUtilMenu());

            // save
            m_watchCursor = Gdk.Cursor.NewFromName(x_win.Display, "wait");
            m_defaultCursor = Gdk.Cursor.NewFromName(x_win.Display, "default");
            m_win = x_win;
        }

        public void WatchCursor()
        {
            // Restored by DefaultCursor on success and on the handled failures in open and OnSave.
            m_win.RootWindow.Cursor = m_watchCursor;
        }

        public void DefaultCursor()
        {
            m_win.RootWindow.Cursor = m_defaultCursor;
        }

        #region File Menu stuff

        /// <summary>
        /// File Menu
        /// </summary>
        private MenuItem CreateFileMenu(Gtk.AccelGroup x_accelGroup)
        {
            // sub-menu control
            Gtk.Menu subMenu = GuiMenu.AddSubMenu("File", out MenuItem menuItem);

            // Shortcuts are Ctrl+N, Ctrl+O, Ctrl+S and Ctrl+Q; Save As reuses the S key with Mod1
            // (usually Alt) added, so it stays distinct from Save.
            GuiMenu.AddMenuItem(subMenu, "New", () => OnNew(), 'n', x_accelGroup, Gdk.ModifierType.ControlMask);
            GuiMenu.AddMenuItem(subMenu, "Open", () => OnOpen(), 'o', x_accelGroup, Gdk.ModifierType.ControlMask);
            GuiMenu.AddMenuItem(subMenu, "Save", () => OnSave(), 's', x_accelGroup, Gdk.ModifierType.ControlMask);
            GuiMenu.AddMenuItem(subMenu, "Save As", () => OnSaveAs(), 's', x_accelGroup, Gdk.ModifierType.Mod1Mask | Gdk.ModifierType.ControlMask);
            GuiMenu.AddMenuItem(subMenu, "Quit", OnQuit, 'q', x_accelGroup, Gdk.ModifierType.ControlMask);

            return menuItem;
        }

        /// <summary>
        /// Edit Menu
        /// </summary>
        private MenuItem CreateEditMenu()
        {
            // sub-menu control
            Gtk.Menu subMenu = GuiMenu.AddSubMenu("Edit", out MenuItem menuItem);

            GuiMenu.AddMenuItem(subMenu, "Move Up", () => { OnEditMove?.Invoke(true); });
            GuiMenu.AddMenuItem(subMenu, "Move Down", () => { OnEditMove?.Invoke(false); });

            return menuItem;
        }


        /// <summary>
        /// Util Menu
        /// </summary>
        private MenuItem CreateUtilMenu()
        {
            // sub-menu control
            Gtk.Menu subMenu = GuiMenu.AddSubMenu("Util", out MenuItem menuItem);

            // Both items ask for a directory and write one file per array or parameter set found
            // in the current tree.
            GuiMenu.AddMenuItem(subMenu, "Dump Variables Layout", OnDumpVariablesLayout);
            GuiMenu.AddMenuItem(subMenu, "Dump Variables Path", OnDumpVariablesPath);

            return menuItem;
        }





        public void OnNew()
        {
            // Stops if the user cancels, or picks Save and that save fails.
            if (!CheckFileChanged("New configuration descriptor")) return;

            // The template path is relative, so it is resolved against the process working
            // directory; on success FileName is cleared so a later Save asks for a new name
            // instead of writing over the template.
            if (open(@"config-desc-default.json"))
            {
                FileName = "";
                OnFileNameChanged?.Invoke("");
            }
        }

        /// <summary>
        /// Open
        /// </summary>
        private bool open(string x_filename)
        {
            WatchCursor();
            // loadConfig shows its own error dialog, so a null tree here only needs the cursor
            // restored.
            DescTreeRoot tree = loadConfig(x_filename);
            if (tree != null)
            {
                // Cleared before the event is raised, so handlers start from an unchanged
                // document.
                FileChanged = false;
                OnConfigLoaded?.Invoke(tree);
                DefaultCursor();
                return true;                                    
            }

            DefaultCursor();
            return false;
        }




        // Load Config tree
        private DescTreeRoot loadConfig(string x_filename, bool x_verify = false)
        {
            DescTreeRoot tree = null;
            try
            {
                tree = JsonConverter.LoadConfigDescTree(x_filename, true);
            }
            catch (Exception ex)
            {
                // The verify message, used during save, gives the full path and says nothing was
                // saved; the plain read message gives only the file name.
                string exceptionMessage = (x_verify) ?
                    string.Format(@"Error verifying JSON description file '{0}' before save attempt (File NOT saved)", x_filename) :
                    string.Format(@"Error reading JSON description file '{0}'", Path.GetFileName(x_filename));
                // The inner exception's message is preferred when present, since it usually
                // carries the underlying cause.
                string errorMessage = (ex.InnerException == null) ? ex.Message : ex.InnerException.Message;
                m_win.UserInput.Show($"{exceptionMessage} : \n{errorMessage}", @"Load Descriptor");
                return null;
            }

            return tree;
        }



        /// <summary>
        /// Open
        /// </summary>
        private void OnOpen()
        {
            if (!CheckFileChanged("Open configuration descriptor")) return;

            // Starts the file dialog in the current file's folder, or the dialog's own default
            // when no file is open.
            string initDir = string.IsNullOrWhiteSpace(FileName) ? null : Path.GetDirectoryName(FileName);
            string filename = GuiHelpers.PickFileToRead(@"Choose a JSON configuration descriptor file to open", new[] { @"JSON file", @"*.json" },
                null, m_win, initDir);
            if (!string.IsNullOrWhiteSpace(filename))
            {
                // FileName and the event change only when the load succeeds, so a failed open
                // keeps the previous name.
                if (open(filename))
                {
                    FileName = filename;
                    OnFileNameChanged?.Invoke(filename);
                }
            }
        }



        /// <summary>
        /// Save
        /// </summary>
        private bool OnSave()
        {
            if (string.IsNullOrWhiteSpace(FileName))
                return OnSaveAs();

            WatchCursor();

            // The tree is first written to FileName plus ".test" and read back with verify on;
            // only if it parses is the old file copied to ".old" (overwriting any earlier backup)
            // and the real file written. For example, saving cfg.json writes cfg.json.test, then
            // cfg.json.old, then cfg.json.
            try
            {
                // save tmp file
                JsonConverter.WriteConfigDescTree(FileName + ".test", m_descFunc.Invoke());

                // verify file can be loaded by cdb
                DescTreeRoot tree = loadConfig(FileName + ".test", true);
                // A tree that fails to read back stops the save before the real file or its backup
                // is touched; loadConfig has already shown the error.
                if (tree == null)
                {
                    DefaultCursor();
                    return false;
                }

                // save
                if (System.IO.File.Exists(FileName)) System.IO.File.Copy(FileName, FileName + ".old", true);
                JsonConverter.WriteConfigDescTree(FileName, m_descFunc.Invoke());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A folder or file that can't be written: nothing more is written, and the user
                // is told.
                DefaultCursor();
                m_win.UserInput.Show($"Error writing JSON description file '{Path.GetFileName(FileName)}' (File NOT saved) : \n{ex.Message}", @"Save Descriptor");
                return false;
            }

            DefaultCursor();

            // Success clears the changed flag and re-raises the name so listeners refresh even
            // when the name is unchanged.
            FileChanged = false;
            OnFileNameChanged?.Invoke(FileName);
            return true;
        }



        private bool OnSaveAs()
        {
            // Stays false when the dialog is cancelled or overwriting is declined.
            bool res = false;
            string initDir = string.IsNullOrWhiteSpace(FileName) ? null : Path.GetDirectoryName(FileName);
            string filename = GuiHelpers.PickFileToWrite(@"Choose a JSON configuration descriptor file to save as", new[] { @"JSON file", @"*.json" },
                null, m_win, initDir);
            if (!string.IsNullOrWhiteSpace(filename))
            {
                // overwrite existing ?
                if (System.IO.File.Exists(filename))
                {
                    // Any answer other than Yes drops the chosen name; Yes is the preselected
                    // answer.
                    if (m_win.UserInput.Show("Overwrite existing file?", @"Save Descriptor", UserInputChoices.YesNo, UserInputResponse.Yes) != UserInputResponse.Yes)
                        filename = null;
                }

                // save
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    // FileName is set before OnSave, which therefore writes to the chosen file
                    // instead of reopening Save As.
                    FileName = filename;
                    res = OnSave();
                }
            }

            return res;
        }




        /// <summary>
        /// Quit
        /// </summary>
        private void OnQuit()
        {
            // The true flag only adds "before quiting" to the prompt; quitting happens only when
            // the check lets the action go on.
            if (CheckFileChanged("Quit", true))
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// File changed dialog. Opens a dialog box if the current file has has changed, and ask if changes
        /// should be saved.
        /// </summary>
        /// <returns>true if should continue, false if cancelled</returns>
        /// <remarks>
        /// The function can either return something (normal dialog, or can call Gtk.Application.Quit
        /// directly (quitDialog).
        /// </remarks>
        public bool CheckFileChanged(string x_title, bool x_quit = false)
        {
            bool cancelled = false;

            if (FileChanged)
            {
                // show dialog
                string txt = "The current configuration has changed,\ndo you want to save it" + (x_quit ? " before quiting?" : "?");
                // Cancel is the preselected response, so dismissing the dialog without a choice
                // keeps the user's work.
                UserInputResponse response = m_win.UserInput.Show(txt, x_title, UserInputChoices.SaveDiscardCancel, UserInputResponse.Cancel);

                switch (response)
                {
                    // when the "Save" button is clicked
                    case UserInputResponse.Default:
                    // Default and Save both save; a failed save, including a cancelled Save As,
                    // counts as cancelling the caller's action.
                    case UserInputResponse.Save:
                        cancelled = !OnSave();
                        break;

                    // when the "Cancel" button is clicked
                    case UserInputResponse.Cancel:
                        cancelled = true;
                        break;

                    // when the "Discard" button is clicked
                    case UserInputResponse.Discard:
                        // the changes are dropped, go on
                        break;

                    // Any response outside Save, Default, Cancel and Discard is rejected with an
                    // exception.
                    default:
                        throw new InvalidOperationException($"Unsupported user input response: {response}");
                }
            }

            return !cancelled;
        }




        private void OnDumpVariablesLayout()
        {
            string dir = GuiHelpers.PickDirectory(@"Select where to save Variables layout file(s)");
            if (dir != null)
            {
                // A DataTreeRoot is built from the current descriptor each time; files are
                // ';'-separated and named from each item's Name, so two items with the same Name
                // write the same file and the later one remains.
                var tree = new DataTreeRoot(m_descFunc());

                // devices
                foreach (var dtArray in tree.Devices)
                {
                    ConfigUtils.WriteVariablesLayout(Path.Combine(dir, string.Format(@"variables-layout-{0}.csv", dtArray.Name)), dtArray, @";");
                }


                // update set/get
                foreach (var dtArray in tree.UpdateUserSetGet)
                {
                    ConfigUtils.WriteVariablesLayout(Path.Combine(dir, string.Format(@"variables-layout-{0}.csv", dtArray.Name)), dtArray, @";");
                }


                // board
                foreach (DataTreeParameters dtParam in tree.Board.Parameters)
                {
                    // Board parameter sets are written as variables-path files, with the same
                    // naming as in OnDumpVariablesPath.
                    ConfigUtils.WriteVariablesPath(Path.Combine(dir, string.Format(@"variables-path-{0}.csv", dtParam.Name)), dtParam.Parameters, @";");
                }

                // The confirmation is shown once, after every file has been written.
                m_win.UserInput.Show(@"Variables layout file(s) saved", MessageSeverity.Information);
            }
        }




        private void OnDumpVariablesPath()
        {
            string dir = GuiHelpers.PickDirectory(@"Select where to save Variables path file(s)");
            if (dir != null)
            {
                var tree = new DataTreeRoot(m_descFunc());

                // devices
                foreach (var dtArray in tree.Devices)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(dir, string.Format(@"variables-path-{0}.csv", dtArray.Name)), dtArray, @";");
                }
                foreach (var dtArray in tree.UpdateUserSetGet)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(dir, string.Format(@"variables-path-{0}.csv", dtArray.Name)), dtArray, @";");
                }
                // board
                foreach (DataTreeParameters dtParam in tree.Board.Parameters)
                {
                    ConfigUtils.WriteVariablesPath(Path.Combine(dir, string.Format(@"variables-path-{0}.csv", dtParam.Name)), dtParam.Parameters, @";");
                }
                // One more file is written for the board USB settings, which the layout dump does
                // not include.
                var dtUsbSettings = tree.Board.UsbSettings;
                ConfigUtils.WriteVariablesPath(Path.Combine(dir, string.Format(@"variables-path-{0}.csv", dtUsbSettings.Name)), dtUsbSettings.Settings, @";");

                m_win.UserInput.Show(@"Variables path file(s) saved", MessageSeverity.Information);
            }
        }

        #endregion
    }
}
