using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.IO;
using PritaRel.Config;

namespace PritaRel.ConfigDescEditor
{
    /// <summary>
    /// Builds help text for members from a compiler-generated XML documentation file.
    /// </summary>
    static class XmlConfigDoc
    {
        /// <summary>
        /// Attempt to fill Tooltip 
        /// </summary>
        public static Dictionary<MemberInfo, string> FillHelpFromXmlConfigDoc(string x_file, IReadOnlyList<MemberInfo> x_members)
        {
            // Returns null for a null or empty list, but an empty dictionary when the file is
            // missing or nothing matches.
            if (x_members == null) return null;
            MemberInfo member = x_members.FirstOrDefault();
            if (member == null) return null;

            Dictionary<MemberInfo, string> res = new Dictionary<MemberInfo, string>();

            // file exists in meson [debug|release]/main
            if (File.Exists(x_file))
            {
                // Note: need ' after Name, otherwise will also select things like 'Class+Config_1'
                // E.g. "//member[@name='F:PritaRel.Config.Class.Field']", a prefix match would
                // also select "F:PritaRel.Config.Class.FieldReadOnly" when searching for Field
                //  '@' retrieves an attribute value, e.g. member/@name 
                XmlDocument doc = new XmlDocument();
                // No resolver, so external entities and DTDs named in the file are never fetched.
                doc.XmlResolver = null;
                doc.Load(x_file);

                // try to find matching file in xmldoc
                foreach (var member_ in x_members)
                {
                    string xmlName = XmlDocUtils.getXmlName(member_);
                    xmlName = xmlName.Replace(@"+", @"."); // C# xml doc uses "." instead of Type "+"
                    // The whole name must match, as the note above explains.
                    var nodeMember = doc.SelectSingleNode(@"//member[@name='" + xmlName + @"']");
                    if (nodeMember != null)
                    {
                        // found, get documentation summary
                        var nodeSummary = nodeMember.SelectSingleNode(@"summary");
                        if (nodeSummary != null)
                        {
                            string comment = XmlDocUtils.CleanUpComment(nodeSummary.InnerText);
                            // recover hard return as characters "\n" to a hard return
                            res.Add(member_, comment.Replace("\\n", "\n"));
                        }
                    }
                }
            }

            return res;
        }
    }
}
