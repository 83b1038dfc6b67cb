/*
 * Checks LicInfo without verifying any licence, so edition and application stay None. It covers
 * the private command-line edition parser (reached by reflection), the product strings, OS
 * detection on Unix and the equality of EditionBrowsableAttribute.
 */
using System;
using System.Reflection;
using Xunit;
using Zalrafen.License;

namespace Zalrafen.Tests
{
    /// <summary>
    /// What lies behind the licence checks: nothing here verifies a licence (that ends the process
    /// on a rebuilt assembly), so LicInfo keeps edition and application None throughout.
    /// </summary>
    public class LicenseTests
    {
        /// <summary>
        /// GetCommandLineEdition is private and static, so it is called through reflection with
        /// args as its single parameter.
        /// </summary>
        static LicEdition CommandLineEdition(params string[] args)
        {
            MethodInfo m = typeof(LicInfo).GetMethod("GetCommandLineEdition", BindingFlags.Static | BindingFlags.NonPublic);
            return (LicEdition)m.Invoke(null, new object[] { args });
        }

        [Fact]
        public void CommandLineEdition_LastKnownSwitchWins()
        {
            // Upper- and mixed-case switches, a file name and a null entry may all appear; per
            // this assertion the result is _Professional_PLE.
            Assert.Equal(LicEdition._Professional_PLE, CommandLineEdition("-BROADCAST", "scene.vpr", null, "-Trial"));
            // "-designer" comes last, yet the result is Express, so it does not set an edition
            // here.
            Assert.Equal(LicEdition.Express, CommandLineEdition("-ple", "-express", "-designer"));
            Assert.Equal(LicEdition.None, CommandLineEdition("-presenter"));
            // A null array, not just an empty one, yields None.
            Assert.Equal(LicEdition.None, CommandLineEdition(null));
        }

        [Fact]
        public void ProductString_NamesEditionAndApplication()
        {
            Assert.Equal("Zalrafen 2008 Professional Presenter OEM", LicInfo.GetProductString(8, LicEdition.Professional, LicApplication.RuntimeProject));
        }

        [Fact]
        public void ProductString_AppendsVersion()
        {
            Assert.Equal("Zalrafen 2008 None None R16.03", LicInfo.GetProductString(new Version(1, 16, 3, 0)));
        }

        [Fact]
        public void OSInfo_WithoutWin32_IsUnsupported()
        {
            // The test passes without checks on platforms other than Unix.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return;
            OSInfo os = LicInfo.OS;
            Assert.False(os.ValidOS);
            Assert.Equal(OS.Unsupported, os.OperatingSystem);
            Assert.Equal("Unsupported Operating System", os.ToString());
        }

        [Fact]
        public void EditionBrowsable_EqualWhenEditionsOverlap()
        {
            Assert.True(new EditionBrowsableAttribute(LicEdition.Professional).IsDefaultAttribute());
            // Editions that share a flag compare equal, so Express | Broadcast equals Broadcast
            // alone.
            Assert.True(new EditionBrowsableAttribute(LicEdition.Express | LicEdition.Broadcast).Equals(new EditionBrowsableAttribute(LicEdition.Broadcast)));
            Assert.False(new EditionBrowsableAttribute(LicEdition.Express).Equals(new EditionBrowsableAttribute(LicEdition.Professional)));
        }
    }
}
