namespace PritaRel.Tools
{
    using System;

    /// <summary>
    /// General helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The exception's type, message and stack trace, inner exceptions included, as one text.
        /// </summary>
        public static string ExceptionToString(Exception x_exception)
        {
            return x_exception?.ToString() ?? "";
        }
    }
}
