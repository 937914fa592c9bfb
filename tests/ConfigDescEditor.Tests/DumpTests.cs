/*
 * Checks the two CSV dumps that ConfigUtils writes for the first device of a tree built from the
 * two-variable descriptor: one with bit layout, one with paths only, each with a caller-chosen
 * separator.
 */
namespace PritaRel.ConfigDescEditor.Tests
{
    using System.IO;
    using Config;
    using Xunit;

    public class DumpTests
    {
        [Fact]
        public void LayoutDumpGivesEachVariableItsOffset()
        {
            string l_file = Path.GetTempFileName();
            var l_tree = new DataTreeRoot(DescriptorTests.TwoVariableDescriptor());

            ConfigUtils.WriteVariablesLayout(l_file, l_tree.Devices[0], ";");

            // Offsets add up the earlier sizes: Speed takes bits 0 to 6 (size 7), so Position
            // starts at bit 7 and takes 32 bits.
            Assert.Equal(new[] { "Path;Type;BitOffset;BitSize", "Motor.Speed;Byte;0;7", "Motor.Position;Int32;7;32" }, File.ReadAllLines(l_file));
            // The dump must leave the board's parameter and USB variable lists empty.
            Assert.Empty(l_tree.Board.Parameters);
            Assert.Empty(l_tree.Board.UsbSettings.Settings.Variables);
        }

        [Fact]
        public void PathDumpGivesEachVariableItsPath()
        {
            string l_file = Path.GetTempFileName();
            var l_tree = new DataTreeRoot(DescriptorTests.TwoVariableDescriptor());

            ConfigUtils.WriteVariablesPath(l_file, l_tree.Devices[0], ",");

            Assert.Equal(new[] { "Path,Type", "Motor.Speed,Byte", "Motor.Position,Int32" }, File.ReadAllLines(l_file));
        }
    }
}
