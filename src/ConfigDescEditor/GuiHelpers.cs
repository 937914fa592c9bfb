namespace PritaRel.GuiTools
{
    using Gtk;

    /// <summary>
    /// File and folder choosers.
    /// </summary>
    public static class GuiHelpers
    {
        /// <summary>
        /// The file chosen to read, or null when cancelled.
        /// </summary>
        /// <param name="x_filters">Pairs of a filter's name and its pattern.</param>
        /// <param name="x_fileName">The file selected at start, or null.</param>
        /// <param name="x_folder">The folder shown at start, or null.</param>
        public static string PickFileToRead(string x_title, string[] x_filters, string x_fileName, Window x_parent, string x_folder)
        {
            return Pick(x_title, x_parent, FileChooserAction.Open, @"Open", x_filters, x_fileName, x_folder);
        }

        /// <summary>
        /// The file chosen to write, or null when cancelled; the caller asks before overwriting.
        /// </summary>
        public static string PickFileToWrite(string x_title, string[] x_filters, string x_fileName, Window x_parent, string x_folder)
        {
            return Pick(x_title, x_parent, FileChooserAction.Save, @"Save", x_filters, x_fileName, x_folder);
        }

        /// <summary>
        /// The folder chosen, or null when cancelled.
        /// </summary>
        public static string PickDirectory(string x_title)
        {
            return Pick(x_title, null, FileChooserAction.SelectFolder, @"Select", new string[0], null, null);
        }

        private static string Pick(string x_title, Window x_parent, FileChooserAction x_action, string x_accept,
            string[] x_filters, string x_fileName, string x_folder)
        {
            FileChooserDialog l_dialog = new FileChooserDialog(x_title, x_parent, x_action,
                @"Cancel", ResponseType.Cancel, x_accept, ResponseType.Accept);
            for (int i = 0; i + 1 < x_filters.Length; i += 2)
            {
                FileFilter l_filter = new FileFilter { Name = x_filters[i] };
                l_filter.AddPattern(x_filters[i + 1]);
                l_dialog.AddFilter(l_filter);
            }
            if (x_folder != null)
                l_dialog.SetCurrentFolder(x_folder);
            if (x_fileName != null)
                l_dialog.SetFilename(x_fileName);
            string l_result = l_dialog.Run() == (int)ResponseType.Accept ? l_dialog.Filename : null;
            l_dialog.Destroy();
            return l_result;
        }
    }
}
