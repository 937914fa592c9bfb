namespace PritaRel.Tools
{
    using System;

    /// <summary>
    /// The buttons offered to the user.
    /// </summary>
    public enum UserInputChoices
    {
        Ok,
        YesNo,
        OkCancel,
        SaveDiscardCancel,
    }

    /// <summary>
    /// The user's answer: the button pressed. SelectionOne is the first button, the same answer
    /// as Yes.
    /// </summary>
    public enum UserInputResponse
    {
        Default,
        SelectionOne,
        Yes = SelectionOne,
        No,
        Save,
        Discard,
        Cancel,
    }

    /// <summary>
    /// How serious a message is.
    /// </summary>
    public enum MessageSeverity
    {
        None,
        Information,
        Warning,
    }

    /// <summary>
    /// Asks the user through the prompt it was built with, which takes a text, a title and the
    /// choices and gives the answer. The prompt takes no default answer and no severity: a
    /// message without a title is titled by its severity.
    /// </summary>
    public class UserInput
    {
        private readonly Func<string, string, UserInputChoices, UserInputResponse> m_prompt;

        public UserInput(Func<string, string, UserInputChoices, UserInputResponse> x_prompt)
        {
            m_prompt = x_prompt;
        }

        public UserInputResponse Show(string x_text, string x_title, UserInputChoices x_choices = UserInputChoices.Ok,
            UserInputResponse x_defaultAnswer = UserInputResponse.Default, MessageSeverity x_severity = MessageSeverity.None)
        {
            return m_prompt(x_text, x_title, x_choices);
        }

        public UserInputResponse Show(string x_text, MessageSeverity x_severity)
        {
            return m_prompt(x_text, x_severity.ToString(), UserInputChoices.Ok);
        }

        public UserInputResponse Show(string x_text, string x_title, MessageSeverity x_severity)
        {
            return m_prompt(x_text, x_title, UserInputChoices.Ok);
        }

        /// <summary>
        /// Shows the exception with its stack trace and inner exceptions.
        /// </summary>
        public UserInputResponse ShowAlways(Exception x_exception, string x_title, UserInputChoices x_choices)
        {
            return m_prompt(Utils.ExceptionToString(x_exception), x_title, x_choices);
        }

        public UserInputResponse ShowAlways(string x_text, string x_title)
        {
            return m_prompt(x_text, x_title, UserInputChoices.Ok);
        }
    }
}
