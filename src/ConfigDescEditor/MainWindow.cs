/*
 * Provides the main window of a GTK editor for a JSON configuration description: a tree of
 * DataInfo nodes on the left and a properties panel on the right that is rebuilt each time the
 * selection changes. The tree store and the DataInfo tree are kept in step by hand, each row
 * holding a display name in column 0 and its DataInfo in column 1. Every handler that inserts,
 * moves, removes or edits data first changes the DataInfo, then patches the affected rows, then
 * calls CheckAndChangeTitle to flag the file as modified. The menu drives loading, naming and
 * moving through events, and reads the current root lazily through a callback. CreateGui must run
 * before any selection or edit handler, because they all use the store, the root and the tooltip
 * dictionary it sets up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using Gtk;
using Gdk;

using PritaRel.Tools;
using PritaRel.Config;
using PritaRel.Graphics;

namespace PritaRel
{
    namespace ConfigDescEditor
    {
        public class MainWindow : Gtk.Window
        {
            const int _BTN_MIN_HEIGHT = 30;
            /// <summary>
            /// Horizontal padding, in pixels, used when packing the properties title and each name
            /// label.
            /// </summary>
            const int _PROP_PADDING = 10;
            const int _PROP_MIN_WIDTH = 150;
            const int _PROP_MIN_HEIGHT = 25;
            const int _WIN_WIDTH = 1000;
            /// <summary>
            /// The caption is followed by the current file name and, once the data has changed, by
            /// a '*' (see CheckAndChangeTitle).
            /// </summary>
            const string m_descFilename = "config-desc.json";
            const string m_fileNameCaption = " JSON Desc. File : ";
            /// <summary>
            /// Tree view, tree store and properties container are recreated by CreateGui on every
            /// load, so any handler that reads them must run after that call.
            /// </summary>
            TreeView m_treeView;
            TreeStore m_treeStore;
            VBox m_propertiesCont;
            Label m_helpLabel;

            /// <summary>
            /// Maps reflection members (properties, types and enum fields) to help text. Lookups
            /// use FirstOrDefault on key equality, so a missing key yields a null Value and callers
            /// fall back to "no help" or an empty string.
            /// </summary>
            Dictionary<System.Reflection.MemberInfo, string> m_toolTip;
            /// <summary>
            /// Wraps the loaded DescTreeRoot. It is null until the first CreateGui, so
            /// getDataLambda and UpdateToolTipDictionary must not run before then.
            /// </summary>
            DataInfo m_dataInfoRoot;
            Menu m_menu;
            Label m_fileNameLabel;
            /// <summary>
            /// Item recorded by "Copy Fields" and read by "Paste Fields". It is reset to null
            /// whenever an array or an array item is removed, so it never refers to data that has
            /// left the tree.
            /// </summary>
            DataInfo m_dataInfoCopied;
            public UserInput UserInput { get; private set; }
            static void delete_event(object obj, DeleteEventArgs args)
            {
                Gtk.Application.Quit();
            }

            /// <summary>
            /// Construction order matters: the message box main-thread hook and UserInput are set
            /// up first, because every later step, including the exception handlers and
            /// l_safeExecute, reports through UserInput.
            /// </summary>
            public MainWindow() : base(Gtk.WindowType.Toplevel)
            {
                // set main thread 
                FlexibleMessageBox.MainThreadHandle = new MainThread(x_action => Gtk.Application.Invoke((a, c) => x_action()));
                // set user input prompt callback
                UserInput = new UserInput((x_text, x_title, x_buttons) => FlexibleMessageBox.Show(x_text, x_title, x_buttons));
                // DataInfo reports through this static property, so it is shared by every DataInfo
                // instance.
                DataInfo.UserInput = UserInput;

                // handle exceptions
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    // An unhandled exception on the app domain is shown and then ends the process
                    // with exit code 1.
                    UserInput.ShowAlways(e.ExceptionObject as Exception, "An exception occurred", UserInputChoices.Ok);
                    Environment.Exit(1);
                };
                GLib.ExceptionManager.UnhandledException += (args) =>
                {
                    // GLib exceptions, by contrast, are shown but the application keeps running,
                    // because ExitApplication is cleared first.
                    args.ExitApplication = false;
                    UserInput.ShowAlways(args.ExceptionObject as Exception, "An exception occurred", UserInputChoices.Ok);
                };
                // Runs an action and turns any exception into an error dialog whose text reads "An
                // error occurred while <x_msg>!", so a failing build of the GUI does not escape
                // the constructor or the load callback.
                Action<System.Action, string> l_safeExecute = (x_action, x_msg) =>
                {
                    try
                    {
                        x_action();
                    }
                    catch (Exception e)
                    {
                        UserInput.ShowAlways(e, $"An error occurred while {x_msg}!", UserInputChoices.Ok);
                    }
                };
                // create UI
                VBox l_mainVBox = new VBox();
                // main menu
                MenuBar mb = new Gtk.MenuBar();
                AccelGroup agr = new AccelGroup();
                AddAccelGroup(agr);
                // add menus
                l_mainVBox.PackStart(mb, false, false, 0);
                // Read lazily, so the menu always gets the root of the most recently loaded
                // description rather than the one that existed when the menu was built.
                Func<DescTreeRoot> getDataLambda = () => (DescTreeRoot)m_dataInfoRoot.Data;
                m_menu = new Menu(getDataLambda, mb, agr, this);

                // Version
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                string l_version = String.Format(" Version : {0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
                HBox l_versHBox = new HBox();
                l_mainVBox.Add(l_versHBox);
                Label l_versionLabel = new Label(l_version);
                Alignment alVers = new Alignment(0.0f, 0.5f, 0f, 0f) { l_versionLabel };
                l_versHBox.Add(alVers);

                // json desc filename
                HBox l_fileNameHBox = new HBox();
                l_mainVBox.Add(l_fileNameHBox);
                // filename
                m_fileNameLabel = new Label() { Markup = "<span font='12'><b>" + m_fileNameCaption + "</b></span>" };
                Alignment alFile = new Alignment(0.0f, 0.5f, 0f, 0f) { m_fileNameLabel };
                l_fileNameHBox.Add(alFile);

                // user shapes and add user description
                HBox l_descHBox = new HBox();
                // Empty box that keeps the window at 1000x500 until the first loaded description
                // replaces it in OnConfigLoaded.
                l_descHBox.SetSizeRequest(_WIN_WIDTH, 500);
                l_mainVBox.Add(l_descHBox);


                // help info
                m_helpLabel = new Label("");
                // Packed at the end so the help text stays at the bottom of the window below the
                // description area.
                l_mainVBox.PackEnd(m_helpLabel, false, false, 0);

                // callback when a new data desc has been loaded
                m_menu.OnConfigLoaded += (x_configDesc) =>
                {
                    // replace config desc
                    if (m_treeView != null)
                        m_treeView.Destroy();
                    // Old children are destroyed before the box itself so no widget of the
                    // previous description survives the reload.
                    foreach (Widget l_child in l_descHBox.Children)
                    {
                        l_child.Destroy();
                    }
                    l_mainVBox.Remove(l_descHBox);
                    l_descHBox.Destroy();
                    // The help label is removed and re-created after the new description box is
                    // added, so PackEnd keeps it below that box.
                    l_mainVBox.Remove(m_helpLabel);
                    m_helpLabel.Destroy();
                    // l_descHBox is a captured local that is reassigned here, so the next reload
                    // removes and destroys the box built on this pass.
                    l_safeExecute(() =>
                    {
                        l_descHBox = CreateGui(x_configDesc);
                        l_mainVBox.Add(l_descHBox);
                        // help info
                        m_helpLabel = new Label("");
                        // Fixed width and line wrapping let long help text from the XML
                        // descriptions flow over several lines.
                        m_helpLabel.SetSizeRequest(980, 75);
                        m_helpLabel.LineWrap = true;
                        m_helpLabel.SetAlignment(0.02f, 0.0f);
                        l_mainVBox.PackEnd(m_helpLabel, false, false, 5);
                    }, "building GUI for config description");
                    ShowAll();
                };

                // callback when off line data filename changed
                m_menu.OnFileNameChanged += (x_filename) =>
                {
                    // The window title shows only the file name, while the label below the menu
                    // shows the full path.
                    Title = "Json Config Desc Editor : " + System.IO.Path.GetFileName(x_filename);
                    m_fileNameLabel.Markup = "<span font='12'><b>" + m_fileNameCaption + "</b>" + x_filename + "</span>";
                };

                // Menu-driven moves act on whatever row is selected in the tree, exactly as the
                // Move buttons do.
                m_menu.OnEditMove += (x_up) => OnMove(x_up);

                // don't forget to close everything...
                DeleteEvent += (sender, a) =>
                {
                    Debug.WriteLine("OnDeleteEvent");
                    // When CheckFileChanged returns false, RetVal is set to true, which tells GTK
                    // to keep the window open; otherwise the window closes and the main loop is
                    // stopped.
                    if (!m_menu.CheckFileChanged("Quit", true))
                    {
                        a.RetVal = true;
                    }
                    else
                    {
                        a.RetVal = false;
                        Gtk.Application.Quit();
                    }
                };

                Add(l_mainVBox);
                // Starts with a new, empty description through the menu, and reports any failure
                // instead of letting it escape the constructor.
                l_safeExecute(() =>
                {
                    // set title bar
                    m_menu.OnNew();
                }, "creating menus");
                ShowAll();
            }

            /// <summary>
            /// Inserts a new item next to the array item x_di, optionally pasting its content
            /// (x_paste). When InsertArrayItem returns null, nothing is changed. The parent row is
            /// renamed because its display name is refreshed from the parent DataInfo, and the new
            /// row goes at the item's ArrayItemIndex. This relies on every child of an array having
            /// a row, in the same order as Children.
            /// </summary>
            void Insert(DataInfo x_di, TreeIter x_iter, bool x_paste)
            {
                DataInfo l_newDi = x_di.InsertArrayItem(x_paste);
                if (l_newDi != null)
                {
                    TreeIter l_parent;
                    m_treeStore.IterParent(out l_parent, x_iter);
                    m_treeStore.SetValue(l_parent, 0, x_di.Parent.DisplayName);
                    // InsertWithValues fills column 0 with the name and column 1 with the
                    // DataInfo, matching the store's two columns; the new item's subtree is then
                    // built under it.
                    TreeIter l_newChildIter = m_treeStore.InsertWithValues(l_parent, l_newDi.ArrayItemIndex, l_newDi.DisplayName, l_newDi);
                    AddChildrenToTreeStore(l_newDi, l_newChildIter);
                    // Every later sibling is now one index further on, so its row is renamed.
                    for (int i = l_newDi.ArrayItemIndex + 1; i < x_di.Parent.Children.Count; ++i)
                    {
                        // For example, if the new item's index is 2 and the parent now has 6
                        // children, rows 3, 4 and 5 get fresh names.
                        TreeIter l_iter;
                        m_treeStore.IterNthChild(out l_iter, l_parent, i);
                        m_treeStore.SetValue(l_iter, 0, x_di.Parent.Children.ElementAt(i).DisplayName);
                    }
                    CheckAndChangeTitle();
                }
            }

            /// <summary>
            /// Moves the item that is selected in the tree, not the item a panel was built for, one
            /// place up or down. DataInfo.Move returns the index of the upper of the two swapped
            /// slots, below -1 when the move is impossible, or -1 when nothing is to be done, which
            /// is ignored silently. It also fills l_movedDi with the two items in their new order.
            /// </summary>
            void OnMove(bool x_up)
            {
                // is selected
                TreeIter l_iter;
                TreeModel l_model;
                if (m_treeView.Selection.GetSelected(out l_model, out l_iter))
                {
                    DataInfo l_di = (DataInfo)m_treeStore.GetValue(l_iter, 1);
                    DataInfo[] l_movedDi = new DataInfo[2]; // up, down
                    int l_newIndex = l_di.Move(x_up, ref l_movedDi);
                    if (l_newIndex < -1)
                        UserInput.Show($"Object selected in the tree panel ({l_di.DisplayName}) is impossible to move", "Move object");
                    else if (l_newIndex >= 0)
                    {
                        TreeIter l_iterParent;
                        m_treeStore.IterParent(out l_iterParent, l_iter);
                        TreeIter[] l_newIter = new TreeIter[2]; // up, down
                        // Both rows are removed at the same index, because removing the first
                        // shifts the second into its place. If Move returns 2, rows 2 and 3 are
                        // dropped, and then rebuilt with l_movedDi[0] at 2 and l_movedDi[1] at 3,
                        // together with their subtrees.
                        for (int i = 0; i < 2; i++)
                        {
                            m_treeStore.IterNthChild(out l_newIter[i], l_iterParent, l_newIndex);
                            m_treeStore.Remove(ref l_newIter[i]);
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            l_newIter[i] = m_treeStore.InsertWithValues(l_iterParent, l_newIndex + i, l_movedDi[i].DisplayName, l_movedDi[i]);
                            AddChildrenToTreeStore(l_movedDi[i], l_newIter[i]);
                        }
                        // The moved item ends in the upper slot when moving up and in the lower
                        // slot when moving down. It is selected again so a repeated Move keeps
                        // acting on the same item, and the panel is rebuilt on its new row.
                        TreeIter l_iterNew = l_newIter[x_up ? 0 : 1];
                        // The parent is looked up again from the new iterator, because l_iter and
                        // the old parent iterator may no longer be valid after the rows were
                        // removed.
                        m_treeStore.IterParent(out l_iterParent, l_iterNew);
                        m_treeView.ExpandToPath(m_treeStore.GetPath(l_iterParent));
                        m_treeView.Selection.SelectIter(l_iterNew);
                        UpdatePropertiesBox(l_iterNew);
                        CheckAndChangeTitle();
                    }
                }
                else
                    UserInput.Show("No Object is selected in the tree panel, impossible to move", "Move object");
            }

            /// <summary>
            /// Builds the tree and properties area for a newly loaded description and resets the
            /// editor state that hangs off it. m_dataInfoRoot must be assigned before
            /// UpdateToolTipDictionary, which reads its member list.
            /// </summary>
            HBox CreateGui(DescTreeRoot x_descTree)
            {
                HBox l_descHBox = new HBox();
                l_descHBox.SetSizeRequest(_WIN_WIDTH, 500);
                // desc tree
                m_treeView = new TreeView();
                TreeViewColumn column = new TreeViewColumn();
                column.Title = "Node Tree";
                CellRendererText cellrt = new CellRendererText();
                column.PackStart(cellrt, true);
                column.AddAttribute(cellrt, "text", 0);
                m_treeView.AppendColumn(column);
                // Column 0 holds the text shown by the single renderer, and column 1 holds the
                // DataInfo that every handler reads back with GetValue(iter, 1).
                m_treeStore = new TreeStore(typeof(String), typeof(DataInfo));
                m_dataInfoRoot = new DataInfo(x_descTree);
                UpdateToolTipDictionary(m_dataInfoRoot);
                // The root row is labeled with fixed text rather than a DataInfo display name, and
                // it is never renamed by the edit handlers.
                TreeIter l_rootIter = m_treeStore.AppendValues("Config Desc Root", m_dataInfoRoot);
                AddChildrenToTreeStore(m_dataInfoRoot, l_rootIter);
                m_treeView.Model = m_treeStore;
                ScrolledWindow l_sw = new ScrolledWindow();
                l_descHBox.PackStart(l_sw, true, true, 0);
                l_sw.Add(m_treeView);
                // properties
                VBox l_propVBox = new VBox();
                Label l_propLabel = new Label() { Markup = "<b>Properties</b>" };
                l_propVBox.PackStart(l_propLabel, false, false, _PROP_PADDING);
                // Shared container that UpdatePropertiesBox empties and refills for each selected
                // row.
                m_propertiesCont = new VBox(false, 0);
                l_propVBox.PackStart(m_propertiesCont, false, false, 0);
                l_descHBox.Add(l_propVBox);
                // callback on tree selection
                m_treeView.CursorChanged += OnTreeCursorChanged;

                TreeIter iter;
                // Selects the root row, which is the first row of the store.
                if (m_treeStore.GetIterFirst(out iter))
                {
                    m_treeView.Selection.SelectIter(iter);
                }

                return l_descHBox;
            }

            /// <summary>
            /// Recursively appends a row for each child that is not a leaf. All children of an
            /// array, leaves included, get a row, so simple array items appear in the tree. Other
            /// leaves are shown only in the properties panel. Rows are appended in Children order,
            /// so under an array the row index equals the child index, which Insert, OnMove and the
            /// remove handlers rely on when they call IterNthChild.
            /// </summary>
            void AddChildrenToTreeStore(DataInfo x_dataInfo, TreeIter x_iter)
            {
                foreach (DataInfo l_di in x_dataInfo.Children.Where(c => !c.IsLeaf || x_dataInfo.IsArray))
                {
                    TreeIter l_childIter = m_treeStore.AppendValues(x_iter, l_di.DisplayName, l_di);
                    AddChildrenToTreeStore(l_di, l_childIter);
                }
            }

            /// <summary>
            /// Also called with null arguments after an edit asks for a parent refresh, which
            /// rebuilds the panel for the current selection.
            /// </summary>
            void OnTreeCursorChanged(object sender, EventArgs e)
            {
                TreeIter l_iter;
                TreeModel l_model;
                if (m_treeView.Selection.GetSelected(out l_model, out l_iter))
                {
                    UpdatePropertiesBox(l_iter);
                }
            }

            /// <summary>
            /// Rebuilds the whole tooltip dictionary from the XML help named below and the member
            /// list of m_dataInfoRoot; the x_di argument is not read. It is called again after data
            /// is created, or after the first item is added to an array, when the root's member
            /// list may have grown.
            /// </summary>
            void UpdateToolTipDictionary(DataInfo x_di)
            {
                // load tool tips
                string l_xmlPath = "PritaRel.Config.Xml";
                m_toolTip = XmlConfigDoc.FillHelpFromXmlConfigDoc(l_xmlPath, m_dataInfoRoot.MemberInfoList);
            }

            /// <summary>
            /// Rebuilds the properties panel for one row. A node without data gets only a Create
            /// button. An array gets Remove and one Add button per item type. An array item gets
            /// the remove, insert, move, copy and paste buttons. Then, for a node that is not an
            /// array, name/value rows are added for a leaf itself or for each leaf child. Every
            /// button handler patches the tree rows it affects and then rebuilds the panel or
            /// selects another row.
            /// </summary>
            void UpdatePropertiesBox(TreeIter x_iter)
            {
                m_helpLabel.Text = "";
                // clear
                foreach (Widget child in m_propertiesCont.Children)
                {
                    child.Destroy();
                }
                HBox l_propHBox = new HBox();
                DataInfo l_dataInfo = (DataInfo)m_treeStore.GetValue(x_iter, 1);
                if (l_dataInfo.Data == null)
                {
                    Button l_btn = new Button("Create");
                    // create data in the class
                    l_btn.Pressed += (sender, e) =>
                    {
                        // After CreateData the row is renamed, its subtree is added under the same
                        // iterator, and the panel is rebuilt, which now takes the data branch.
                        l_dataInfo.CreateData();
                        // update tooltip
                        UpdateToolTipDictionary(l_dataInfo);
                        // change tree view
                        m_treeStore.SetValue(x_iter, 0, l_dataInfo.DisplayName);
                        AddChildrenToTreeStore(l_dataInfo, x_iter);
                        // change properties
                        UpdatePropertiesBox(x_iter);
                        CheckAndChangeTitle();
                    };
                    // Help for a missing node is looked up by its MemberInfo, the property that
                    // holds it, because there is no data whose type could be used.
                    string l_description = m_toolTip.FirstOrDefault(x_m => x_m.Key == l_dataInfo.MemberInfo).Value ?? "no help";
                    l_btn.TooltipText = $"Create `{l_dataInfo.JsonName}`\n{l_dataInfo.JsonName} = {l_description}";
                    l_propHBox.PackStart(l_btn, false, false, 0);
                    m_propertiesCont.Add(l_propHBox);
                    m_helpLabel.Text = l_dataInfo.JsonName + " = " + l_description;

                }
                else
                {
                    // update help label
                    if (l_dataInfo.IsArray)
                    {
                        Button l_btnRemove = new Button("Remove");
                        l_btnRemove.Pressed += (sender, e) =>
                        {
                            if (UserInput.Show($"Are you sure you want to remove '{l_dataInfo.DisplayName}'?", "Remove Array", UserInputChoices.YesNo) == UserInputResponse.SelectionOne)
                            {
                                // The child count is read before ClearData, which then leaves
                                // nothing to count. It equals the number of rows because every
                                // array child has one.
                                int nChild = l_dataInfo.Children.Count;
                                // clear all data
                                l_dataInfo.ClearData();
                                m_dataInfoCopied = null;
                                // Update tree panel
                                m_treeStore.SetValue(x_iter, 0, l_dataInfo.DisplayName);
                                // Rows are removed from the last to the first so the lower indexes
                                // stay valid while removing.
                                for (int i = nChild - 1; i >= 0; i--)
                                {
                                    TreeIter l_iter;
                                    m_treeStore.IterNthChild(out l_iter, x_iter, i);
                                    m_treeStore.Remove(ref l_iter);
                                }
                                // update properties panel
                                UpdatePropertiesBox(x_iter);
                                CheckAndChangeTitle();
                            }
                        };
                        l_propHBox.PackStart(l_btnRemove, false, false, 0);
                        // add data in the class
                        foreach (Type l_itemType in l_dataInfo.ItemTypes)
                        {
                            // One Add button per allowed item type, so an array of several item
                            // types offers a choice of what to append.
                            Button l_btnAdd = new Button($"Add Item `{l_itemType.GetFriendlyName()}`");
                            l_btnAdd.Pressed += (sender, e) =>
                            {
                                // add child class object
                                DataInfo l_di = l_dataInfo.AddArrayItem(l_itemType);
                                if (l_di != null)
                                {
                                    // The first item added to an array refreshes the tooltips,
                                    // because the item type's members may not have been in the
                                    // root's member list before.
                                    if (l_dataInfo.Children.Count == 1)
                                        UpdateToolTipDictionary(l_di);
                                    // change tree view
                                    m_treeStore.SetValue(x_iter, 0, l_dataInfo.DisplayName);
                                    TreeIter l_childIter = m_treeStore.AppendValues(x_iter, l_di.DisplayName, l_di);
                                    AddChildrenToTreeStore(l_di, l_childIter);
                                    CheckAndChangeTitle();
                                }
                            };
                            // Array help is keyed by the array's MemberInfo, while the item
                            // buttons below use the item's DataType.
                            string l_description = m_toolTip.FirstOrDefault(x_m => x_m.Key == l_dataInfo.MemberInfo).Value ?? "no help";
                            l_btnAdd.TooltipText = $"Add Item of type `{l_itemType.GetFriendlyName()}` in '{l_dataInfo.JsonName}'\n{l_dataInfo.JsonName} = {l_description}";
                            m_helpLabel.Text = $"{l_dataInfo.JsonName} = {l_description}";
                            l_propHBox.PackStart(l_btnAdd, false, false, 0);
                        }
                    }
                    // Array items get an extra button set, which also applies when the item is
                    // itself an array.
                    if (l_dataInfo.Parent?.IsArray == true)
                    {
                        Button l_btnRemove = new Button("Remove");
                        // remove data in the class
                        l_btnRemove.Pressed += (sender, e) =>
                        {
                            if (UserInput.Show($"Are you sure you want to remove '{l_dataInfo.DisplayName}'?",
                                "Remove children", UserInputChoices.YesNo) == UserInputResponse.SelectionOne)
                            {
                                // Update tree panel
                                TreeIter l_parent;
                                // The parent iterator is taken before the row is removed, because
                                // x_iter is no longer valid afterwards.
                                m_treeStore.IterParent(out l_parent, x_iter);
                                // RemoveArrayItem returns the removed index, so rows from that
                                // index onward are the ones that moved up by one.
                                int l_childIndex = l_dataInfo.Parent.RemoveArrayItem(l_dataInfo);
                                m_dataInfoCopied = null;
                                m_treeStore.Remove(ref x_iter);
                                m_treeStore.SetValue(l_parent, 0, l_dataInfo.Parent.DisplayName);
                                // Both columns are rewritten so each row's DataInfo matches the
                                // child now at that index. For example, removing index 1 of 4
                                // rewrites rows 1 and 2 with children 1 and 2.
                                m_treeStore.SetValue(l_parent, 1, l_dataInfo.Parent);
                                for (int i = l_childIndex; i < l_dataInfo.Parent.Children.Count; ++i)
                                {
                                    TreeIter l_iter;
                                    m_treeStore.IterNthChild(out l_iter, l_parent, i);
                                    m_treeStore.SetValue(l_iter, 0, l_dataInfo.Parent.Children.ElementAt(i).DisplayName);
                                    m_treeStore.SetValue(l_iter, 1, l_dataInfo.Parent.Children.ElementAt(i));
                                }
                                // update properties panel
                                m_treeView.Selection.SelectIter(l_parent);
                                UpdatePropertiesBox(l_parent);
                                CheckAndChangeTitle();
                            }
                        };

                        // insert array item
                        Button l_btnInsUp = new Button("Insert Up");
                        l_btnInsUp.Pressed += (sender, e) => Insert(l_dataInfo, x_iter, false);
                        // insert and paste array item
                        Button l_btnInsPasteUp = new Button("Insert/Paste Up");
                        l_btnInsPasteUp.Pressed += (sender, e) => Insert(l_dataInfo, x_iter, true);
                        // move array item up
                        Button l_btnMoveUp = new Button("Move Up");
                        l_btnMoveUp.Pressed += (sender, e) => OnMove(true);
                        // move array item down
                        Button l_btnMoveDown = new Button("Move Down");
                        l_btnMoveDown.Pressed += (sender, e) => OnMove(false);
                        // copy fields
                        Button l_btnCopyFields = new Button("Copy Fields");
                        // Only records the reference; the panel is not rebuilt, so Paste Fields
                        // buttons already shown keep their state.
                        l_btnCopyFields.Pressed += (sender, e) => m_dataInfoCopied = l_dataInfo;
                        // paste fields
                        Button l_btnPasteFields = new Button("Paste Fields");
                        l_btnPasteFields.Pressed += (sender, e) =>
                        {
                            if (UserInput.Show($"Are you sure you want to paste fields of `{m_dataInfoCopied.DisplayName}` into `{l_dataInfo.DisplayName}`?",
                                "Paste Fields", UserInputChoices.YesNo) == UserInputResponse.SelectionOne)
                            {
                                // Reached only when the button is sensitive, that is when the
                                // copied item was set, had the same DataType and was not this item
                                // at the time the panel was built.
                                l_dataInfo.PasteFields(m_dataInfoCopied);
                                // change tree view
                                m_treeStore.SetValue(x_iter, 0, l_dataInfo.DisplayName);
                                // change properties
                                UpdatePropertiesBox(x_iter);
                                CheckAndChangeTitle();
                            }
                        };
                        string l_copyDispName = "";
                        // Pasting is enabled only between two distinct items of the same type; in
                        // every other case the button is greyed out and its tooltip shows an empty
                        // source name.
                        if (m_dataInfoCopied != null && m_dataInfoCopied.DataType == l_dataInfo.DataType && m_dataInfoCopied != l_dataInfo)
                            l_copyDispName = m_dataInfoCopied.DisplayName;
                        else
                            l_btnPasteFields.Sensitive = false;
                        string l_description = m_toolTip.FirstOrDefault(x_m => x_m.Key == l_dataInfo.DataType).Value ?? "no help";
                        m_helpLabel.Text = $"{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";
                        l_propHBox.PackStart(l_btnRemove, false, false, 0);
                        l_btnRemove.TooltipText = $"Remove `{l_dataInfo.DisplayName}` \n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnInsUp, false, false, 0);
                        l_btnInsUp.TooltipText = $"Insert an item above `{l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnInsPasteUp, false, false, 0);
                        l_btnInsPasteUp.TooltipText = $"Insert an item above and paste fields and all sub-objects of {l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnMoveUp, false, false, 0);
                        l_btnMoveUp.TooltipText = $"Move up `{l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnMoveDown, false, false, 0);
                        l_btnMoveDown.TooltipText = $"Move down `{l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnCopyFields, false, false, 0);
                        l_btnCopyFields.TooltipText = $"Copy `{l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";

                        l_propHBox.PackStart(l_btnPasteFields, false, false, 0);
                        l_btnPasteFields.TooltipText = $"Paste fields of `{l_copyDispName}` into `{l_dataInfo.DisplayName}`\n{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";
                    }
                    // Fallback help by data type for any node that no branch above described, such
                    // as a plain object that is neither an array nor an array item.
                    if (m_helpLabel.Text == "")
                    {
                        string l_description = m_toolTip.FirstOrDefault(x_m => x_m.Key == l_dataInfo.DataType).Value ?? "no help";
                        m_helpLabel.Text = $"{l_dataInfo.DataType.GetFriendlyName()} = {l_description}";
                    }
                    m_propertiesCont.Add(l_propHBox);

                    // name and value titles
                    HBox l_titleBox = new HBox();
                    Label l_nameTitle = new Label() { Markup = "<b>Name</b>" };
                    l_nameTitle.SetSizeRequest(_PROP_MIN_WIDTH, _PROP_MIN_HEIGHT);
                    Alignment al = new Alignment(0.0f, 0.5f, 0f, 0f) { l_nameTitle };
                    l_titleBox.PackStart(al, false, false, _PROP_PADDING);
                    Label l_valueTitle = new Label() { Markup = "<b>Value</b>" };
                    l_valueTitle.SetAlignment(0.0f, 0.5f);
                    l_titleBox.Add(l_valueTitle);
                    m_propertiesCont.Add(l_titleBox);
                    // Arrays get no name/value rows; their items are edited through their own tree
                    // rows.
                    if (!l_dataInfo.IsArray)
                    {
                        if (l_dataInfo.IsLeaf)
                        {
                            AddProperty(x_iter, l_dataInfo);
                        }
                        else
                        {
                            // Only leaf children appear here; non-leaf children have their own
                            // rows in the tree.
                            foreach (DataInfo l_di in l_dataInfo.Children.Where(c => c.IsLeaf))
                            {
                                AddProperty(x_iter, l_di);
                            }
                        }
                    }
                }
                m_propertiesCont.ShowAll();
            }

            /// <summary>
            /// Adds one name/value row for a leaf. Enums, recognized by a base type of Enum, and
            /// bools get a combo box, and any other type gets a text entry. Enum value descriptions
            /// are appended to the name label's tooltip.
            /// </summary>
            void AddProperty(TreeIter x_iter, DataInfo x_dataInfo)
            {
                HBox l_propHBox = new HBox();
                Widget l_label;
                Widget l_alignedLabel = CreateLabel(x_dataInfo, out l_label);
                l_propHBox.PackStart(l_alignedLabel, false, false, _PROP_PADDING);
                Widget l_propWidg;
                string l_boxToolTip = "";
                if (x_dataInfo.DataType.BaseType == typeof(Enum) || x_dataInfo.DataType == typeof(bool))
                {
                    l_propWidg = CreateListBox(x_dataInfo, ref l_boxToolTip);
                    if (l_boxToolTip != "")
                        l_label.TooltipText = l_label.TooltipText + l_boxToolTip;
                }
                else
                    l_propWidg = CreateEntry(x_dataInfo, x_iter);
                l_propHBox.Add(l_propWidg);
                m_propertiesCont.Add(l_propHBox);
            }

            /// <summary>
            /// Marks the file as changed and appends a single '*' to the title and file label. The
            /// check on the last character stops repeated edits from adding more stars.
            /// </summary>
            void CheckAndChangeTitle()
            {
                m_menu.FileChanged = true;
                if (Title[Title.Length - 1] != '*')
                {
                    Title = Title + "*";
                    m_fileNameLabel.Markup = "<span font='12'><b>" + m_fileNameCaption + "</b>" + m_menu.FileName + "*</span>";
                }
            }

            /// <summary>
            /// Returns the aligned wrapper for packing and passes the inner label out, so the
            /// caller can extend its tooltip. Simple array items are labeled with their type's
            /// friendly name instead of their display name.
            /// </summary>
            Widget CreateLabel(DataInfo x_data, out Widget x_label)
            {
                string l_labelName = x_data.IsSimpleArrayItem ? x_data.DataType.GetFriendlyName() : x_data.DisplayName;
                Label l_lab = new Label(l_labelName);
                l_lab.SetSizeRequest(_PROP_MIN_WIDTH, _PROP_MIN_HEIGHT);
                l_lab.SetAlignment(1.0f, 0.5f);
                l_lab.TooltipText = m_toolTip.FirstOrDefault(x_m => x_m.Key == x_data.MemberInfo).Value ?? "";
                x_label = l_lab;
                Alignment al = new Alignment(0.0f, 0.5f, 0f, 0f) { l_lab };
                return al;
            }

            /// <summary>
            /// Edits are committed when the entry loses focus, not on each keystroke.
            /// </summary>
            Entry CreateEntry(DataInfo x_data, TreeIter x_iter)
            {
                // entry property
                Entry l_entry = new Entry(x_data.Data?.ToString() ?? "");
                l_entry.SetSizeRequest(_PROP_MIN_WIDTH, _PROP_MIN_HEIGHT);
                l_entry.FocusOutEvent += (sender, e) =>
                {
                    // update data
                    string l_replacedText;
                    // UpdateData reports what needs refreshing and returns in l_replacedText the
                    // text the entry must show. The entry is always reset to it, so rejected input
                    // is reverted to the stored value.
                    DataInfo.RefreshType l_refChanges = x_data.UpdateData(l_entry.Text, out l_replacedText);
                    // file has changed
                    m_menu.FileChanged |= l_refChanges != DataInfo.RefreshType.None;
                    if (l_refChanges == DataInfo.RefreshType.RefreshParent)
                        OnTreeCursorChanged(null, null);
                    // update display
                    if (m_menu.FileChanged)
                    {
                        CheckAndChangeTitle();
                        if (x_data.NameDisplayLevel > 0)
                        {
                            // A simple array item has its own row; any other leaf has no row, so
                            // the row of its parent, whose name may show this value, is renamed
                            // instead.
                            m_treeStore.SetValue(x_iter, 0, x_data.IsSimpleArrayItem ? x_data.DisplayName : x_data.Parent.DisplayName);
                        }
                    }
                    // make sure direct user data input is correct, if not revert previous value
                    l_entry.Text = l_replacedText;
                };
                return l_entry;
            }

            /// <summary>
            /// Builds a combo box of the enum names, or of "True" and "False" for a bool, which
            /// match how the current value prints. x_toolTip is reset and then collects one line
            /// per enum field that has help text.
            /// </summary>
            ComboBox CreateListBox(DataInfo x_data, ref string x_toolTip)
            {
                string[] l_array;
                x_toolTip = "";
                if (x_data.DataType.BaseType == typeof(Enum))
                {
                    l_array = Enum.GetNames(x_data.DataType);
                    foreach (var l_el in x_data.DataType.GetFields())
                    {
                        string l_desc = m_toolTip.FirstOrDefault(x_m => x_m.Key == l_el).Value ?? "";
                        if (l_desc != "")
                            x_toolTip += "\n" + l_el.Name + " : " + l_desc;
                    }
                }
                else
                    l_array = new string[] { "True", "False" };

                ComboBox l_cbBox = new ComboBox(l_array);
                // An empty or unknown value gives index -1, leaving the combo with no active
                // entry.
                int l_selIndex = Array.IndexOf(l_array, x_data.Data?.ToString() ?? "");
                if (l_selIndex >= 0)// defend against invalid enum value in config
                    l_cbBox.Active = l_selIndex;
                l_cbBox.SetSizeRequest(_PROP_MIN_WIDTH, _PROP_MIN_HEIGHT);
                // Captured by the Changed handler below; it swallows exactly the one Changed event
                // raised by a revert.
                bool l_skipComboRefresh = false;
                l_cbBox.Changed += (sender, e) =>
                {
                    if (l_skipComboRefresh)
                    {
                        l_skipComboRefresh = false; // to avoid re-entrant when reverting combo box, this solve it
                        return;
                    }
                    TreeIter iter;
                    l_cbBox.GetActiveIter(out iter);
                    string l_active = (string)l_cbBox.Model.GetValue(iter, 0);
                    // update data
                    string l_replacedText;
                    // The combo's selected text is passed through the same UpdateData path as
                    // typed text.
                    DataInfo.RefreshType l_refChanges = x_data.UpdateData(l_active, out l_replacedText);
                    if (l_refChanges == DataInfo.RefreshType.Cancel)
                    {
                        int l_index = Array.IndexOf(l_array, l_replacedText);
                        // The flag must be set before Active is assigned, because the assignment
                        // raises Changed right away; with no assignment, no Changed is swallowed.
                        if (l_index >= 0)
                        {
                            l_skipComboRefresh = true;// to avoid re-entrant when reverting combo box, this test solve it
                            l_cbBox.Active = l_index;
                        }
                        return;
                    }

                    // file has changed
                    m_menu.FileChanged |= l_refChanges != DataInfo.RefreshType.None;
                    if (l_refChanges == DataInfo.RefreshType.RefreshParent)
                        OnTreeCursorChanged(null, null);
                    // update display
                    if (m_menu.FileChanged)
                        CheckAndChangeTitle();
                };
                return l_cbBox;
            }
        }
    }
}
