namespace PritaRel.Config
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The layout of a descriptor's variables, group by group.
    /// </summary>
    public class DataTreeRoot
    {
        /// <summary>
        /// Lays out the variables of the descriptor's devices, user set/get groups and board.
        /// </summary>
        public DataTreeRoot(DescTreeRoot x_desc)
        {
            Devices = Lay(x_desc.Devices);
            UpdateUserSetGet = Lay(x_desc.UpdateUserSetGet);
            Board = new DataTreeBoard(x_desc.Board);
        }

        /// <summary>
        /// The variables of each device.
        /// </summary>
        public IReadOnlyList<DataTreeArray> Devices { get; }

        /// <summary>
        /// The variables of each user set/get group.
        /// </summary>
        public IReadOnlyList<DataTreeArray> UpdateUserSetGet { get; }

        /// <summary>
        /// The variables of the board.
        /// </summary>
        public DataTreeBoard Board { get; }

        internal static IReadOnlyList<DataTreeArray> Lay(IEnumerable<DescTreeGroup> x_groups)
        {
            return (x_groups ?? Enumerable.Empty<DescTreeGroup>()).Select(g => new DataTreeArray(g)).ToList();
        }
    }

    /// <summary>
    /// The variables of the board's parameter partitions and USB settings.
    /// </summary>
    public class DataTreeBoard
    {
        internal DataTreeBoard(DescTreeBoard x_board)
        {
            Parameters = DataTreeRoot.Lay(x_board?.Parameters).Select(a => new DataTreeParameters(a)).ToList();
            UsbSettings = new DataTreeUsbSettings(new DataTreeArray(x_board?.UsbSettings));
        }

        /// <summary>
        /// The variables of each parameter partition.
        /// </summary>
        public IReadOnlyList<DataTreeParameters> Parameters { get; }

        /// <summary>
        /// The variables of the USB settings.
        /// </summary>
        public DataTreeUsbSettings UsbSettings { get; }
    }

    /// <summary>
    /// A parameter partition's variables.
    /// </summary>
    public class DataTreeParameters
    {
        internal DataTreeParameters(DataTreeArray x_parameters)
        {
            Name = x_parameters.Name;
            Parameters = x_parameters;
        }

        /// <summary>
        /// The partition's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The partition's variables.
        /// </summary>
        public DataTreeArray Parameters { get; }
    }

    /// <summary>
    /// The USB settings' variables.
    /// </summary>
    public class DataTreeUsbSettings
    {
        internal DataTreeUsbSettings(DataTreeArray x_settings)
        {
            Name = x_settings.Name;
            Settings = x_settings;
        }

        /// <summary>
        /// The USB settings' name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The USB settings' variables.
        /// </summary>
        public DataTreeArray Settings { get; }
    }

    /// <summary>
    /// A group's variables, each starting where the one before it ends.
    /// </summary>
    public class DataTreeArray
    {
        internal DataTreeArray(DescTreeGroup x_group)
        {
            Name = x_group?.Name;
            int l_bitOffset = 0;
            foreach (DescTreeVar l_var in x_group?.Variables ?? Enumerable.Empty<DescTreeVar>())
            {
                m_variables.Add(new DataTreeVar(Name + "." + l_var.Name, l_var.Type, l_bitOffset, l_var.BitSize));
                l_bitOffset += l_var.BitSize;
            }
        }

        private readonly List<DataTreeVar> m_variables = new List<DataTreeVar>();

        /// <summary>
        /// The group's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The variables, in the order of the layout.
        /// </summary>
        public IReadOnlyList<DataTreeVar> Variables => m_variables;
    }

    /// <summary>
    /// A variable's place in its group.
    /// </summary>
    public class DataTreeVar
    {
        internal DataTreeVar(string x_path, DescTreeVar.VarType x_type, int x_bitOffset, int x_bitSize)
        {
            Path = x_path;
            Type = x_type;
            BitOffset = x_bitOffset;
            BitSize = x_bitSize;
        }

        /// <summary>
        /// The group's name and the variable's name, joined by '.'.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// The variable's type.
        /// </summary>
        public DescTreeVar.VarType Type { get; }

        /// <summary>
        /// The bit the variable starts at in its group.
        /// </summary>
        public int BitOffset { get; }

        /// <summary>
        /// The number of bits the variable takes.
        /// </summary>
        public int BitSize { get; }
    }
}
