namespace PritaRel.GuiTools
{
    using Gtk;

    /// <summary>
    /// Builds menus.
    /// </summary>
    public static class GuiMenu
    {
        /// <summary>
        /// A new menu and the menu item that opens it, to be added to a menu bar.
        /// </summary>
        public static Menu AddSubMenu(string x_label, out MenuItem x_menuItem)
        {
            Menu l_menu = new Menu();
            x_menuItem = new MenuItem(x_label) { Submenu = l_menu };
            return l_menu;
        }

        /// <summary>
        /// Appends an item that runs x_action; with an accelerator group, x_key and x_modifiers
        /// run it too.
        /// </summary>
        public static void AddMenuItem(Menu x_menu, string x_label, System.Action x_action, char x_key = '\0',
            AccelGroup x_accelGroup = null, Gdk.ModifierType x_modifiers = 0)
        {
            MenuItem l_item = new MenuItem(x_label);
            l_item.Activated += (sender, e) => x_action();
            if (x_accelGroup != null)
                l_item.AddAccelerator("activate", x_accelGroup, new AccelKey((Gdk.Key)x_key, x_modifiers, AccelFlags.Visible));
            x_menu.Append(l_item);
        }
    }
}
