namespace PritaRel.Config
{
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Writes a group's variables as CSV files.
    /// </summary>
    public static class ConfigUtils
    {
        /// <summary>
        /// Writes, or overwrites, a header line and a line per variable: its path, type, bit
        /// offset and bit size.
        /// </summary>
        public static void WriteVariablesLayout(string x_file, DataTreeArray x_group, string x_separator)
        {
            File.WriteAllLines(x_file, new[] { string.Join(x_separator, "Path", "Type", "BitOffset", "BitSize") }
                .Concat(x_group.Variables.Select(v => string.Join(x_separator, v.Path, v.Type, v.BitOffset, v.BitSize))));
        }

        /// <summary>
        /// Writes, or overwrites, a header line and a line per variable: its path and type.
        /// </summary>
        public static void WriteVariablesPath(string x_file, DataTreeArray x_group, string x_separator)
        {
            File.WriteAllLines(x_file, new[] { string.Join(x_separator, "Path", "Type") }
                .Concat(x_group.Variables.Select(v => string.Join(x_separator, v.Path, v.Type))));
        }
    }
}
