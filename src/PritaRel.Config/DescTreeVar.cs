namespace PritaRel.Config
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A node that takes a number of bits in its group's layout.
    /// </summary>
    public abstract class DescTreeBitArrayNode : DescTreeNode
    {
        /// <summary>
        /// The number of bits the node takes.
        /// </summary>
        public int BitSize;
    }

    /// <summary>
    /// A variable: its name, type, range, default value and size in bits.
    /// </summary>
    public class DescTreeVar : DescTreeBitArrayNode
    {
        /// <summary>
        /// The types of a variable, named as the .NET types that hold them.
        /// </summary>
        public enum VarType
        {
            /// <summary>
            /// Signed 8 bits.
            /// </summary>
            SByte,

            /// <summary>
            /// Unsigned 8 bits.
            /// </summary>
            Byte,

            /// <summary>
            /// Signed 16 bits.
            /// </summary>
            Int16,

            /// <summary>
            /// Unsigned 16 bits.
            /// </summary>
            UInt16,

            /// <summary>
            /// Signed 32 bits.
            /// </summary>
            Int32,

            /// <summary>
            /// Unsigned 32 bits.
            /// </summary>
            UInt32,

            /// <summary>
            /// Signed 64 bits.
            /// </summary>
            Int64,
        }

        /// <summary>
        /// A variable of the given type, with the type's full range, 0 as default and the type's
        /// size in bits.
        /// </summary>
        public DescTreeVar(VarType x_type)
        {
            Type l_type = GetType(x_type);
            Type = x_type;
            Min = Convert.ToInt64(l_type.GetField("MinValue").GetValue(null));
            Max = Convert.ToInt64(l_type.GetField("MaxValue").GetValue(null));
            Default = Convert.ChangeType(0, l_type);
            BitSize = GetBitSize(x_type);
        }

        /// <summary>
        /// The variable's name, the last part of its path.
        /// </summary>
        public string Name;

        /// <summary>
        /// The variable's type.
        /// </summary>
        public VarType Type { get; set; }

        /// <summary>
        /// The smallest value.
        /// </summary>
        public long Min { get; set; }

        /// <summary>
        /// The largest value.
        /// </summary>
        public long Max { get; set; }

        /// <summary>
        /// The value the variable starts with, between Min and Max.
        /// </summary>
        public object Default { get; set; }

        /// <summary>
        /// The .NET type that holds a variable of the given type.
        /// </summary>
        public static Type GetType(VarType x_type)
        {
            return System.Type.GetType("System." + x_type, true);
        }

        private static int GetBitSize(VarType x_type)
        {
            return Marshal.SizeOf(GetType(x_type)) * 8;
        }

        /// <summary>
        /// Throws when Min is greater than Max, Default is outside Min..Max, or BitSize is outside
        /// 1..the size of the type; the message says what is wrong.
        /// </summary>
        public static void CheckDescTreeVarCoherence(DescTreeVar x_var)
        {
            long l_default = Convert.ToInt64(x_var.Default);
            int l_typeBitSize = GetBitSize(x_var.Type);
            if (x_var.Min > x_var.Max)
                throw new ArgumentException($"Variable '{x_var.Name}': Min {x_var.Min} is greater than Max {x_var.Max}");
            if (l_default < x_var.Min || l_default > x_var.Max)
                throw new ArgumentException($"Variable '{x_var.Name}': Default {l_default} is outside {x_var.Min}..{x_var.Max}");
            if (x_var.BitSize < 1 || x_var.BitSize > l_typeBitSize)
                throw new ArgumentException($"Variable '{x_var.Name}': BitSize {x_var.BitSize} is outside 1..{l_typeBitSize} of {x_var.Type}");
        }
    }
}
