/*
 * Drives the editor's DataInfo nodes over the default descriptor JSON from the test output folder,
 * and checks each edit by writing the tree to a temporary file with JsonConverter and loading it
 * again, so assertions see what would be saved rather than only the nodes. The constructor
 * replaces the static DataInfo.UserInput with a callback that records every message and returns
 * m_answer, so a test sets m_answer before an edit to choose the user's reply.
 * PlainValuesDescriptor adds cases the default file lacks, built in memory without JSON.
 */
namespace PritaRel.ConfigDescEditor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Config;
    using Tools;
    using Xunit;

    /// <summary>
    /// A descriptor with what the default one lacks: a List of plain values, a dictionary, and
    /// items whose constructor fills an inner list.
    /// </summary>
    public class PlainValuesDescriptor : DescTreeRoot
    {
        /// <summary>
        /// Holds a repeated "a", so results are read by position: moving index 2 up gives a, a, b.
        /// </summary>
        public List<string> Aliases = new List<string> { "a", "b", "a" };
        public Dictionary<string, TaggedItem> Named = new Dictionary<string, TaggedItem>();
        /// <summary>
        /// Its item's Tags (y, z) differ from the TaggedItem default (x), so a copied item can be
        /// told apart from a newly constructed one.
        /// </summary>
        public IReadOnlyList<TaggedItem> Tagged = new List<TaggedItem> { new TaggedItem { Tags = new List<string> { "y", "z" }.AsReadOnly() } };
    }

    public class TaggedItem
    {
        /// <summary>
        /// A new item built by its constructor has Tags x, as the dictionary add test expects.
        /// </summary>
        public IReadOnlyList<string> Tags = new List<string> { "x" }.AsReadOnly();
    }

    /// <summary>
    /// What the editor does through DataInfo, on the default descriptor loaded and written back with
    /// JsonConverter, as MainWindow and Menu join them.
    /// </summary>
    public class EditorTests
    {
        /// <summary>
        /// Text of every message the editor shows, in order.
        /// </summary>
        private readonly List<string> m_messages = new List<string>();
        /// <summary>
        /// Reply the fake prompt returns; tests change it before edits that ask the user.
        /// </summary>
        private UserInputResponse m_answer = UserInputResponse.Yes;

        public EditorTests()
        {
            // UserInput is static, so each test instance installs a callback bound to its own
            // message list and answer.
            DataInfo.UserInput = new UserInput((x_text, x_title, x_choices) =>
            {
                m_messages.Add(x_text);
                return m_answer;
            });
        }

        /// <summary>
        /// The default descriptor JSON and the XML doc are looked up beside the test assembly.
        /// </summary>
        private static string OutputFile(string x_name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, x_name);
        }

        private static DataInfo LoadDefault()
        {
            return new DataInfo(JsonConverter.LoadConfigDescTree(OutputFile("config-desc-default.json"), true));
        }

        /// <summary>
        /// The reload gives a fresh DescTreeRoot, so checks on it cover serialization as well as
        /// the edit.
        /// </summary>
        private static DescTreeRoot WriteBack(DataInfo x_root)
        {
            string l_file = Path.GetTempFileName();
            JsonConverter.WriteConfigDescTree(l_file, x_root.Root);
            return JsonConverter.LoadConfigDescTree(l_file, true);
        }

        private static DataInfo Child(DataInfo x_node, string x_name)
        {
            // Single throws when no child, or more than one, has that JSON name.
            return x_node.Children.Single(c => c.JsonName == x_name);
        }

        private static DataInfo Variables(DataInfo x_root)
        {
            // Variables node of the first device.
            return Child(Child(x_root, "Devices").Children[0], "Variables");
        }

        [Fact]
        public void EditingValuesRefusesWrongFormatAndRangeAndUndoesAnIncoherentMin()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_mode = Variables(l_root).Children[0];

            // "abc" is not a number: refused, and the shown text goes back to the stored "0".
            Assert.Equal(DataInfo.RefreshType.None, Child(l_mode, "Min").UpdateData("abc", out string l_shown));
            Assert.Equal("0", l_shown);
            // 256 is above the Byte maximum of 255, so it is refused.
            Assert.Equal(DataInfo.RefreshType.None, Child(l_mode, "Default").UpdateData("256", out l_shown));
            // A Min of 300 would exceed Max 255, so it is refused too; the three refusals give
            // three messages.
            Assert.Equal(DataInfo.RefreshType.None, Child(l_mode, "Min").UpdateData("300", out l_shown));
            Assert.Equal(3, m_messages.Count);
            // Max 100 is taken, and Default 50 then lies inside 0 to 100.
            Assert.Equal(DataInfo.RefreshType.RefreshField, Child(l_mode, "Max").UpdateData("100", out l_shown));
            Assert.Equal(DataInfo.RefreshType.RefreshField, Child(l_mode, "Default").UpdateData("50", out l_shown));

            DescTreeVar l_saved = WriteBack(l_root).Devices[0].Variables[0];
            // Range values come back as long, and Min is still 0 after the refused edits.
            Assert.Equal(new object[] { 0L, 100L, 50L }, new[] { l_saved.Min, l_saved.Max, l_saved.Default });
        }

        [Fact]
        public void ChangingTheTypeLoadsItsDefaultsOnOkAndKeepsTheOldTypeOnCancel()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_type = Child(Variables(l_root).Children[0], "Type");

            // With Cancel the edit returns Cancel, the field shows "Byte" again and the saved type
            // is unchanged.
            m_answer = UserInputResponse.Cancel;
            Assert.Equal(DataInfo.RefreshType.Cancel, l_type.UpdateData("Int16", out string l_shown));
            Assert.Equal("Byte", l_shown);
            Assert.Equal(DescTreeVar.VarType.Byte, WriteBack(l_root).Devices[0].Variables[0].Type);

            m_answer = UserInputResponse.SelectionOne;
            // Choosing to load the type's defaults rewrites sibling fields, so the parent row must
            // be refreshed: Int16 gives -32768 to 32767 and 16 bits.
            Assert.Equal(DataInfo.RefreshType.RefreshParent, l_type.UpdateData("Int16", out l_shown));

            DescTreeVar l_saved = WriteBack(l_root).Devices[0].Variables[0];
            Assert.Equal(new object[] { DescTreeVar.VarType.Int16, -32768L, 32767L, 16 },
                new object[] { l_saved.Type, l_saved.Min, l_saved.Max, l_saved.BitSize });
        }

        [Fact]
        public void AddingAnItemAppendsANewVariable()
        {
            DataInfo l_root = LoadDefault();

            // The default device has two variables, so the appended one gets index 2 and Byte
            // defaults (max 255, 8 bits).
            DataInfo l_added = Variables(l_root).AddArrayItem(typeof(DescTreeVar));

            Assert.Equal(2, l_added.ArrayItemIndex);
            IReadOnlyList<DescTreeVar> l_saved = WriteBack(l_root).Devices[0].Variables;
            Assert.Equal(3, l_saved.Count);
            Assert.Equal(new object[] { DescTreeVar.VarType.Byte, 255L, 8 }, new object[] { l_saved[2].Type, l_saved[2].Max, l_saved[2].BitSize });

            var l_plain = new PlainValuesDescriptor();
            // For a dictionary the new entry is stored under the key "New", with a value built by
            // its constructor.
            Child(new DataInfo(l_plain), "Named").AddArrayItem(typeof(KeyValuePair<string, TaggedItem>));
            Assert.Equal(new[] { "x" }, l_plain.Named["New"].Tags);
        }

        [Fact]
        public void InsertPasteUpCopiesTheItemWithItsVariablesAboveIt()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_device = Child(l_root, "Devices").Children[0];

            // true inserts a copy above the item, so the copy takes index 0 and the original moves
            // to 1.
            DataInfo l_copy = l_device.InsertArrayItem(true);

            Assert.Equal(new[] { 0, 1 }, new[] { l_copy.ArrayItemIndex, l_device.ArrayItemIndex });
            // The copy has its own Variables list, so editing one device does not change the
            // other.
            Assert.NotSame(((DeviceIndexData)l_device.Data).Variables, ((DeviceIndexData)l_copy.Data).Variables);
            IReadOnlyList<DeviceIndexData> l_saved = WriteBack(l_root).Devices;
            Assert.Equal(new[] { "Device", "Device" }, l_saved.Select(d => d.Name));
            Assert.Equal(new[] { "Mode", "Counter" }, l_saved[0].Variables.Select(v => v.Name));
            Assert.Equal(new long[] { 255, 65535 }, l_saved[0].Variables.Select(v => v.Max));

            var l_plain = new PlainValuesDescriptor();
            DataInfo l_plainRoot = new DataInfo(l_plain);
            // On a list of strings an empty string is inserted at the item's index, pushing the
            // old item down.
            DataInfo l_inserted = Child(l_plainRoot, "Aliases").Children[2].InsertArrayItem();
            Assert.Equal(new[] { "a", "b", "", "a" }, l_plain.Aliases);
            Assert.Equal(2, l_inserted.ArrayItemIndex);
            Child(l_plainRoot, "Tagged").Children[0].InsertArrayItem(true);
            // The copied Tagged item keeps y, z rather than the constructor's x.
            Assert.Equal(new[] { "y", "z" }, l_plain.Tagged[0].Tags);
        }

        [Fact]
        public void MovingAndRemovingItemsKeepTheNodesAndTheDataInStep()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_variables = Variables(l_root);
            var l_moved = new DataInfo[2];

            // The first item cannot move up (-1), and Board is not an array item (-2); moving the
            // second variable up returns its new index 0 and puts the moved node in l_moved[0].
            Assert.Equal(-1, l_variables.Children[0].Move(true, ref l_moved));
            Assert.Equal(-2, Child(l_root, "Board").Move(true, ref l_moved));
            Assert.Equal(0, l_variables.Children[1].Move(true, ref l_moved));
            Assert.Equal("Counter", ((DescTreeVar)l_moved[0].Data).Name);
            Assert.Equal(new[] { "Counter", "Mode" }, WriteBack(l_root).Devices[0].Variables.Select(v => v.Name));

            // After the move Counter is at index 0; removing it returns 0 and Mode shifts to index
            // 0 in both nodes and data.
            Assert.Equal(0, l_variables.RemoveArrayItem(l_variables.Children[0]));

            Assert.Equal("Mode", ((DescTreeVar)l_variables.Children[0].Data).Name);
            Assert.Equal(new[] { "Mode" }, WriteBack(l_root).Devices[0].Variables.Select(v => v.Name));

            var l_plain = new PlainValuesDescriptor();
            Assert.Equal(1, Child(new DataInfo(l_plain), "Aliases").Children[2].Move(true, ref l_moved));
            Assert.Equal(new[] { "a", "a", "b" }, l_plain.Aliases);
        }

        [Fact]
        public void PasteFieldsCopiesTheValuesOfAnItemOfTheSameType()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_variables = Variables(l_root);

            // A device cannot paste into a variable, so nothing changes and false is returned.
            Assert.False(l_variables.Children[1].PasteFields(Child(l_root, "Devices").Children[0]));
            // All fields are copied, Name included, so variable 1 becomes a second Mode.
            Assert.True(l_variables.Children[1].PasteFields(l_variables.Children[0]));

            DescTreeVar l_saved = WriteBack(l_root).Devices[0].Variables[1];
            Assert.Equal(new object[] { "Mode", DescTreeVar.VarType.Byte, 255L, 8 }, new object[] { l_saved.Name, l_saved.Type, l_saved.Max, l_saved.BitSize });
        }

        [Fact]
        public void RemoveAndCreateOfAMemberClearAndRebuildIt()
        {
            DataInfo l_root = LoadDefault();
            DataInfo l_devices = Child(l_root, "Devices");

            // ClearData sets the member to null, and null is what gets saved.
            l_devices.ClearData();
            Assert.Null(WriteBack(l_root).Devices);

            l_devices.CreateData();
            // CreateData builds an empty list on the null member; calling it again when the member
            // already exists throws.
            Assert.Throws<InvalidOperationException>(() => l_devices.CreateData());
            // A new device's Variables starts out null here, so CreateData gives it an empty list.
            l_devices.AddArrayItem(typeof(DeviceIndexData)).Children.Single(c => c.JsonName == "Variables").CreateData();
            Assert.Empty(Assert.Single(WriteBack(l_root).Devices).Variables);

            var l_plain = new PlainValuesDescriptor { Aliases = null };
            Child(new DataInfo(l_plain), "Aliases").CreateData();
            Assert.Empty(l_plain.Aliases);
        }

        [Fact]
        public void HelpComesFromTheSummariesOfTheBuiltXmlDoc()
        {
            DataInfo l_root = LoadDefault();

            // The help map is keyed by reflection members: types, fields and enum values.
            Dictionary<System.Reflection.MemberInfo, string> l_help = XmlConfigDoc.FillHelpFromXmlConfigDoc(OutputFile("PritaRel.Config.Xml"), l_root.MemberInfoList);

            Assert.Equal("A variable: its name, type, range, default value and size in bits.", l_help[typeof(DescTreeVar)]);
            Assert.Equal("The smallest value.", l_help.Single(h => h.Key.Name == "Min").Value);
            // The declaring type narrows the match to the VarType enum member named Byte.
            Assert.Equal("Unsigned 8 bits.", l_help.Single(h => h.Key.Name == "Byte" && h.Key.DeclaringType == typeof(DescTreeVar.VarType)).Value);
        }
    }
}
