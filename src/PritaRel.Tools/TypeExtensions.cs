namespace PritaRel.Tools
{
    using System;
    using System.Linq;

    /// <summary>
    /// Extensions of System.Type.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// The type's name as written in C#, generic arguments included: List&lt;DescTreeVar&gt;
        /// rather than List`1.
        /// </summary>
        public static string GetFriendlyName(this Type x_type)
        {
            if (!x_type.IsGenericType)
                return x_type.Name;
            string l_name = x_type.Name.Substring(0, x_type.Name.IndexOf('`'));
            return l_name + "<" + string.Join(", ", x_type.GetGenericArguments().Select(GetFriendlyName)) + ">";
        }
    }
}
