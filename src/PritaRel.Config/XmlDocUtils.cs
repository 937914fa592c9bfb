namespace PritaRel.Config
{
    using System;
    using System.Reflection;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Reads compiler-generated XML documentation.
    /// </summary>
    public static class XmlDocUtils
    {
        /// <summary>
        /// The id of a type, field or property in an XML documentation file: "T:", "F:" or "P:"
        /// and its full name, nested types joined by '+'.
        /// </summary>
        public static string getXmlName(MemberInfo x_member)
        {
            if (x_member is Type l_type)
                return "T:" + l_type.FullName;
            return (x_member is FieldInfo ? "F:" : "P:") + x_member.DeclaringType.FullName + "." + x_member.Name;
        }

        /// <summary>
        /// The comment's text with its white space folded into single spaces.
        /// </summary>
        public static string CleanUpComment(string x_comment)
        {
            return Regex.Replace(x_comment, @"\s+", " ").Trim();
        }
    }
}
