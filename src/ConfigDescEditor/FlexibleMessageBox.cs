namespace PritaRel.Graphics
{
    using System;
    using System.Collections.Generic;
    using Gtk;
    using Tools;

    /// <summary>
    /// A modal message dialog with a button per choice. Its text wraps and scrolls, so that a long
    /// one, such as an exception's trace, stays readable.
    /// </summary>
    public static class FlexibleMessageBox
    {
        private static readonly Dictionary<UserInputChoices, (string, UserInputResponse)[]> m_buttons =
            new Dictionary<UserInputChoices, (string, UserInputResponse)[]>
            {
                { UserInputChoices.Ok, new[] { (@"OK", UserInputResponse.SelectionOne) } },
                { UserInputChoices.YesNo, new[] { (@"Yes", UserInputResponse.Yes), (@"No", UserInputResponse.No) } },
                { UserInputChoices.OkCancel, new[] { (@"OK", UserInputResponse.SelectionOne), (@"Cancel", UserInputResponse.Cancel) } },
                { UserInputChoices.SaveDiscardCancel, new[] { (@"Save", UserInputResponse.Save), (@"Discard", UserInputResponse.Discard), (@"Cancel", UserInputResponse.Cancel) } },
            };

        /// <summary>
        /// The GUI thread, where the dialog runs whatever thread shows it.
        /// </summary>
        public static MainThread MainThreadHandle { get; set; }

        /// <summary>
        /// Shows the dialog and waits for the answer: the button pressed, or Cancel when the
        /// dialog is closed.
        /// </summary>
        public static UserInputResponse Show(string x_text, string x_title, UserInputChoices x_choices)
        {
            return MainThreadHandle.Invoke(() =>
            {
                Dialog l_dialog = new Dialog(x_title, null, DialogFlags.Modal) { WindowPosition = WindowPosition.Center };
                foreach (var (l_label, l_response) in m_buttons[x_choices])
                    l_dialog.AddButton(l_label, (int)l_response);
                Label l_text = new Label(x_text) { Selectable = true, LineWrap = true, LineWrapMode = Pango.WrapMode.WordChar, Xalign = 0 };
                l_text.SetSizeRequest(560, -1);
                ScrolledWindow l_scroll = new ScrolledWindow();
                l_scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
                l_scroll.AddWithViewport(l_text);
                l_scroll.SetSizeRequest(580, Math.Min(l_text.SizeRequest().Height + 10, 400));
                l_dialog.VBox.PackStart(l_scroll, true, true, 5);
                l_dialog.ShowAll();
                int l_answer = l_dialog.Run();
                l_dialog.Destroy();
                return l_answer < 0 ? UserInputResponse.Cancel : (UserInputResponse)l_answer;
            });
        }
    }
}
