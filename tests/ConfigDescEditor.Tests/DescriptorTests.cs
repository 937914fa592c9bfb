/*
 * Tests the descriptor's JSON round trip, the wrapping of parse errors, the coherence check on
 * loading, the coherence rules of DescTreeVar and the ids that XmlDocUtils gives.
 * TwoVariableDescriptor builds the shared fixture: one device holding a Byte narrowed to 1..200
 * with default 10 and 7 bits, and an Int32 left with its constructor's full range. Each test
 * writes to its own temporary file.
 */
namespace PritaRel.ConfigDescEditor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Config;
    using Xunit;

    public class DescriptorTests
    {
        internal static DescTreeRoot TwoVariableDescriptor()
        {
            return new DescTreeRoot
            {
                Devices = new List<DeviceIndexData>
                {
                    new DeviceIndexData
                    {
                        Index = 3,
                        Name = "Motor",
                        Variables = new List<DescTreeVar>
                        {
                            new DescTreeVar(DescTreeVar.VarType.Byte) { Name = "Speed", Min = 1, Max = 200, Default = 10L, BitSize = 7 },
                            new DescTreeVar(DescTreeVar.VarType.Int32) { Name = "Position" },
                        },
                    },
                },
            };
        }

        [Fact]
        public void WrittenDescriptorLoadsBackWithItsValues()
        {
            string l_file = Path.GetTempFileName();
            JsonConverter.WriteConfigDescTree(l_file, TwoVariableDescriptor());

            DescTreeRoot l_loaded = JsonConverter.LoadConfigDescTree(l_file, true);

            DeviceIndexData l_device = Assert.Single(l_loaded.Devices);
            Assert.Equal(3, l_device.Index);
            Assert.Equal("Motor", l_device.Name);
            DescTreeVar l_speed = l_device.Variables[0];
            // Default is compared as 10L because Newtonsoft reads an integer into an object field
            // as a long.
            Assert.Equal(new object[] { "Speed", DescTreeVar.VarType.Byte, 1L, 200L, 10L, 7 },
                new object[] { l_speed.Name, l_speed.Type, l_speed.Min, l_speed.Max, l_speed.Default, l_speed.BitSize });
            Assert.Equal(DescTreeVar.VarType.Int32, l_device.Variables[1].Type);
            // The Int32 variable's Min came from the constructor's int.MinValue and must survive
            // the round trip unchanged.
            Assert.Equal(int.MinValue, l_device.Variables[1].Min);
            // Board was never set, so it is written as null and loads back as null.
            Assert.Null(l_loaded.Board);
        }

        [Fact]
        public void BrokenJsonThrowsWithTheParseErrorInside()
        {
            string l_file = Path.GetTempFileName();
            // The JSON stops in the middle of the array, so parsing fails and LoadConfigDescTree
            // wraps the parser's JsonException as the inner exception.
            File.WriteAllText(l_file, @"{ ""Devices"": [ ");

            Exception l_exception = Assert.ThrowsAny<Exception>(() => JsonConverter.LoadConfigDescTree(l_file, false));

            Assert.IsAssignableFrom<Newtonsoft.Json.JsonException>(l_exception.InnerException);
        }

        [Fact]
        public void IncoherentVariableIsRefusedOnACheckedLoadOnly()
        {
            DescTreeRoot l_desc = TwoVariableDescriptor();
            // The value 201 lies above Max 200, so only a checked load refuses it.
            l_desc.Devices[0].Variables[0].Default = 201L;
            string l_file = Path.GetTempFileName();
            JsonConverter.WriteConfigDescTree(l_file, l_desc);

            Assert.NotNull(JsonConverter.LoadConfigDescTree(l_file, false));
            Exception l_exception = Assert.ThrowsAny<Exception>(() => JsonConverter.LoadConfigDescTree(l_file, true));
            // The message names the variable, which lets the user find the fault.
            Assert.Contains("Speed", l_exception.Message);
        }

        [Fact]
        public void CoherenceRulesRefuseEachFault()
        {
            // Each case starts from an Int16 with range -5..5, default 0 and 16 bits, applies one
            // change, then runs the check.
            Func<Action<DescTreeVar>, Action> l_check = x_change => () =>
            {
                var l_var = new DescTreeVar(DescTreeVar.VarType.Int16) { Min = -5, Max = 5 };
                x_change(l_var);
                DescTreeVar.CheckDescTreeVarCoherence(l_var);
            };

            // Default -5 and BitSize 1 sit exactly on the lower bounds, so this case passes
            // without throwing.
            l_check(v => { v.Default = (short)-5; v.BitSize = 1; })();
            // Min 6 exceeds Max 5.
            Assert.Contains("Min", Assert.ThrowsAny<Exception>(l_check(v => v.Min = 6)).Message);
            Assert.Contains("Default", Assert.ThrowsAny<Exception>(l_check(v => v.Default = 6L)).Message);
            Assert.Contains("BitSize", Assert.ThrowsAny<Exception>(l_check(v => v.BitSize = 0)).Message);
            // Both 0 and 17 fall outside 1..16, the bit range of an Int16.
            Assert.Contains("BitSize", Assert.ThrowsAny<Exception>(l_check(v => v.BitSize = 17)).Message);
        }

        [Fact]
        public void XmlNamesFollowTheCompilerDocIds()
        {
            Assert.Equal("T:PritaRel.Config.DescTreeVar", XmlDocUtils.getXmlName(typeof(DescTreeVar)));
            // The field is declared on DescTreeGroup, so its id uses that declaring type rather
            // than DeviceIndexData.
            Assert.Equal("F:PritaRel.Config.DescTreeGroup.Name", XmlDocUtils.getXmlName(typeof(DeviceIndexData).GetField("Name")));
            Assert.Equal("P:PritaRel.Config.DescTreeVar.Min", XmlDocUtils.getXmlName(typeof(DescTreeVar).GetProperty("Min")));
            Assert.Equal("F:PritaRel.Config.DescTreeVar+VarType.Byte", XmlDocUtils.getXmlName(typeof(DescTreeVar.VarType).GetField("Byte")));
        }
    }
}
