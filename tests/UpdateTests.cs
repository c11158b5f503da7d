/*
 * Each test writes a config and hex images through Helpers, opens Form1 with a dongle object (or
 * none), clicks Update and checks the returned log text and the form's controls. Flash contents
 * are then checked on the dongle's numbered states after the form is disposed. The cases cover
 * both chip families ("Nordic" and "Sonix"), an empty or missing second image, a readback mismatch
 * and a run with no device.
 */
using System.Windows.Forms;
using FirmwareUpdate.StandIn;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NordicFlashesBothImagesIntoTheirMcus()
        {
            Helpers.WriteConfig("Nordic", "app.hex", "mcu2.hex");
            byte[] app = Helpers.WriteHex("NRF528xx", "app.hex", 0x1000, 150);
            byte[] mcu2 = Helpers.WriteHex("NRF528xx", "mcu2.hex", 0x2000, 40);
            StandInDongle dongle = new StandInDongle();
            using (Form1 form = Helpers.ShowForm(dongle))
            {
                // The version label is already filled before any click, so the form reads the
                // version from the dongle when it is shown.
                Assert.Equal("FW: 01.02.03.04", form.Controls["labelVersion"].Text);
                string log = Helpers.ClickUpdate(form);

                Assert.EndsWith("Update success, firmware version 01.02.03.04", log.TrimEnd());
                Assert.Equal(100, ((ProgressBar)form.Controls["progressBar"]).Value);
            }
            // With "Nordic" the first image lands in state 0 and the second in state 1, each at
            // the address it was written with.
            Helpers.AssertFlash(dongle.State(0), 0x1000, app);
            Helpers.AssertFlash(dongle.State(1), 0x2000, mcu2);
        }

        [Fact]
        public void SonixFlashesItsImageAndSkipsAnEmptySecondName()
        {
            Helpers.WriteConfig("Sonix", "app.hex", "");
            byte[] app = Helpers.WriteHex("NRF52810+264J", "app.hex", 0x3000, 70);
            StandInDongle dongle = new StandInDongle();
            using (Form1 form = Helpers.ShowForm(dongle))
            {
                string log = Helpers.ClickUpdate(form);

                Assert.EndsWith("Update success, firmware version 01.02.03.04", log.TrimEnd());
                Assert.DoesNotContain("ISP", log);
            }
            // For "Sonix" the single image lands in state 1, not state 0.
            Helpers.AssertFlash(dongle.State(1), 0x3000, app);
        }

        [Fact]
        public void MissingFirmwareFileStopsBeforeAnythingIsErased()
        {
            Helpers.WriteConfig("Nordic", "missing.hex", "");
            StandInDongle dongle = new StandInDongle();
            dongle.State(0).Flash[0x1000] = 0xAA;
            using (Form1 form = Helpers.ShowForm(dongle))
            {
                string log = Helpers.ClickUpdate(form);

                Assert.Equal("Firmware file not found: missing.hex", log.Trim());
            }
            Helpers.AssertFlash(dongle.State(0), 0x1000, new byte[] { 0xAA });
        }

        /// <summary>
        /// A dongle whose flash keeps a wrong first byte of every block.
        /// </summary>
        private class FaultyFlashDongle : StandInDongle
        {
            /// <summary>
            /// This flips the lowest bit of byte 12 in the caller's array before the base class
            /// handles it, for example 0x3C becomes 0x3D, so the flash keeps a value that differs
            /// from what was sent.
            /// </summary>
            public override byte[] Answer(byte[] cmd)
            {
                if (cmd[5] == 0xB0 && cmd[6] == 0x02)
                {
                    cmd[12] ^= 0x01;
                }
                return base.Answer(cmd);
            }
        }

        [Fact]
        public void VerifyStopsAtTheFirstBlockThatReadsBackWrong()
        {
            Helpers.WriteConfig("Nordic", "app.hex", "");
            Helpers.WriteHex("NRF528xx", "app.hex", 0x1000, 70);
            FaultyFlashDongle dongle = new FaultyFlashDongle();
            using (Form1 form = Helpers.ShowForm(dongle))
            {
                string log = Helpers.ClickUpdate(form);

                // Removing "\r" lets the expected "\n" text match whichever line ending the log
                // uses.
                Assert.EndsWith("Program done\nVerify failed at block 0", log.TrimEnd().Replace("\r", ""));
            }
            // After the failed verify, state 0 is expected to still report Bootloader as true.
            Assert.True(dongle.State(0).Bootloader);
        }

        [Fact]
        public void WithoutDeviceTheWindowAndUpdateSaySo()
        {
            Helpers.WriteConfig("Nordic", "app.hex", "");
            // Without a dongle argument, both the startup status and an Update click report the
            // same message.
            using (Form1 form = Helpers.ShowForm())
            {
                Assert.Equal("No device found", form.Controls["labelStatus"].Text);
                Assert.Equal("No device found", Helpers.ClickUpdate(form).Trim());
            }
        }

        [Fact]
        public void SonixSecondImageGoesThroughTheIsp()
        {
            Helpers.WriteConfig("Sonix", "app.hex", "isp.hex");
            byte[] app = Helpers.WriteHex("NRF52810+264J", "app.hex", 0x3000, 70);
            Helpers.WriteHex("NRF52810+264J", "isp.hex", 0, 1000);
            StandInDongle dongle = new StandInDongle();
            using (Form1 form = Helpers.ShowForm(dongle))
            {
                string log = Helpers.ClickUpdate(form);

                Assert.Contains("ISP done", log);
                Assert.EndsWith("Update success, firmware version 01.02.03.04", log.TrimEnd());
                Assert.Equal(100, ((ProgressBar)form.Controls["progressBar"]).Value);
            }
            // The ISP position is read from the static library call after the form is disposed.
            Assert.Equal(100, SnxHidLibCS.SnxISP_GetISPProcessPos());
            Helpers.AssertFlash(dongle.State(1), 0x3000, app);
        }

        [Fact]
        public void IspRefusesAMissingSecondImageWithItsErrorCode()
        {
            Helpers.WriteConfig("Sonix", "app.hex", "missing.hex");
            Helpers.WriteHex("NRF52810+264J", "app.hex", 0x3000, 70);
            using (Form1 form = Helpers.ShowForm(new StandInDongle()))
            {
                string log = Helpers.ClickUpdate(form);

                // A missing second image makes the Sonix run end with the load error and its code
                // 1.
                Assert.EndsWith("Load missing.hex failed, error code 1", log.TrimEnd());
            }
        }
    }
}
