namespace PritaRel.Config
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// Reads and writes configuration descriptors as JSON files.
    /// </summary>
    public static class JsonConverter
    {
        private static readonly JsonSerializerSettings m_settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
        };

        /// <summary>
        /// Reads a descriptor. A file that can't be read or parsed throws an exception whose inner
        /// exception tells why; with x_check, a variable that fails
        /// DescTreeVar.CheckDescTreeVarCoherence throws too.
        /// </summary>
        public static DescTreeRoot LoadConfigDescTree(string x_file, bool x_check)
        {
            DescTreeRoot l_root;
            try
            {
                l_root = JsonConvert.DeserializeObject<DescTreeRoot>(File.ReadAllText(x_file), m_settings)
                    ?? throw new InvalidDataException("The file holds no descriptor");
            }
            catch (Exception l_exception)
            {
                throw new InvalidDataException($"Cannot read the configuration descriptor '{x_file}'", l_exception);
            }

            if (x_check)
            {
                var l_groups = new IEnumerable<DescTreeGroup>[] { l_root.Devices, l_root.UpdateUserSetGet, l_root.Board?.Parameters, new[] { l_root.Board?.UsbSettings } };
                foreach (DescTreeVar l_var in l_groups.Where(g => g != null).SelectMany(g => g).Where(g => g?.Variables != null).SelectMany(g => g.Variables))
                {
                    DescTreeVar.CheckDescTreeVarCoherence(l_var);
                }
            }
            return l_root;
        }

        /// <summary>
        /// Writes a descriptor as indented JSON, enums by name.
        /// </summary>
        public static void WriteConfigDescTree(string x_file, DescTreeRoot x_root)
        {
            File.WriteAllText(x_file, JsonConvert.SerializeObject(x_root, m_settings));
        }
    }
}
