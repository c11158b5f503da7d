/*
 * Checks that IniFile matches section and key names without regard to case and trims spaces around
 * keys and values. It also checks that a non-numeric value, a key in another section, a missing
 * section and a missing file all give the default.
 */
using System.IO;
using INI.Control;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void MissingFileSectionKeyOrNumberGiveTheDefault()
        {
            File.WriteAllText(Helpers.BaseDir + "defaults.ini", "[Debug]\r\nVerifyDelayTime=abc\r\nProgramDelayTime = 25\r\n[Other]\r\nType=x\r\n");
            IniFile ini = new IniFile(Helpers.BaseDir + "defaults.ini");

            Assert.Equal(25, ini.ReadInt("debug", "programdelaytime", 1));
            Assert.Equal(1, ini.ReadInt("Debug", "VerifyDelayTime", 1));
            Assert.Equal("d", ini.ReadString("Debug", "Type", "d"));
            Assert.Equal("d", ini.ReadString("Missing", "Type", "d"));
            Assert.Equal("d", new IniFile(Helpers.BaseDir + "none.ini").ReadString("Debug", "Type", "d"));
        }
    }
}
