/*
 * Exercises FtcJtagWrapper against the simulated board. Most tests plug in a channel of their own
 * through OpenNewTarget, so bits left by one test cannot reach another. Tests that use the board's
 * JTAG channel close it before finishing, since a second open of a channel fails. The SVF tests
 * write temporary files and expect UpdateFpgaCode to return true or false according to the
 * statements. For a missing file, a busy channel or a malformed number they expect an exception
 * instead, and afterwards the file and channel must be free again.
 */
using System;
using System.IO;
using FTD2XX_NET;
using FtcDrivers.Wrappers;
using Xunit;
using static FtcDrivers.Wrappers.FtcJtagWrapper;

namespace FtcDrivers.Tests
{
    [Collection("Board")]
    public class FtcJtagWrapperTests
    {
        /// <summary>
        /// Static because xUnit builds a new class instance for every test, so an instance field
        /// would restart at 0 and plug two channels with the same location.
        /// </summary>
        private static uint _targets = 0;

        /// <summary>
        /// Plugs in a channel of its own and opens it, so each test starts from a fresh target.
        /// </summary>
        private static DeviceHandle OpenNewTarget()
        {
            // The first target gets location 0x3001, named "Target 12289" with serial
            // "TARGET12289", since the uint is formatted in decimal; later targets count up from
            // there.
            uint locId = 0x3000 + ++_targets;
            FTDI.PlugIn("TARGET" + locId, "Target " + locId, locId);
            return JTAG_OpenEx("Target " + locId, locId);
        }

        private static string WriteSvf(string text)
        {
            // GetTempFileName creates an empty file under a unique name; callers delete it when
            // done.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void ListsTheJtagChannels()
        {
            uint count;
            string name;
            uint locId;
            // The count covers every plugged channel, including targets from earlier tests, so it
            // is only compared between the two overloads and the USB wrapper, never against a
            // fixed number.
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GetNumDevices(out count));
            Assert.Equal(count, JTAG_GetNumDevices());
            Assert.Equal(FtcUsbWrapper.FT_NET_GetNumDevices(), count);

            // Index 1 is the board's JTAG channel because the Board fixture plugs the USB channel
            // first and the JTAG one second, before any target.
            JTAG_GetDeviceNameLocID(1, out name, out locId);
            Assert.Equal(APS_JTAG_SPI_DEVICE_NAME, name);
            Assert.Equal(Board.JtagLocId, locId);
            Assert.Equal(FTC_STATUS.FTC_DEVICE_NAME_BUFFER_TOO_SMALL, JTAG_GetDeviceNameLocID(1, out name, 5, out locId));
            Assert.Equal(FTC_STATUS.FTC_INVALID_DEVICE_NAME_INDEX, JTAG_GetDeviceNameLocID(count, out name, 200, out locId));
        }

        [Fact]
        public void OpensAndClosesChannelsOnce()
        {
            DeviceHandle first = JTAG_Open();
            DeviceHandle again;
            // While the first handle is open, a second open is expected to throw, even through the
            // overload that otherwise returns a status.
            Assert.Throws<Exception>(() => JTAG_Open(out again));
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_Close(first));
            Assert.Equal(FTC_STATUS.FTC_INVALID_HANDLE, JTAG_Close(first));
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_Open(out first));
            JTAG_Close(first);

            DeviceHandle board;
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_OpenEx(APS_JTAG_SPI_DEVICE_NAME, Board.JtagLocId, out board));
            // The board's own channel follows the same rule of one open at a time, and the
            // throwing overload names the reason in its message.
            Exception ex = Assert.Throws<Exception>(() => JTAG_OpenEx(APS_JTAG_SPI_DEVICE_NAME, Board.JtagLocId));
            Assert.Contains("it is opened already", ex.Message);
            JTAG_Close(board);
            board = JTAG_OpenEx(APS_JTAG_SPI_DEVICE_NAME, Board.JtagLocId);
            JTAG_Close(board);
        }

        [Fact]
        public void SetsAndGetsTheClock()
        {
            DeviceHandle target = OpenNewTarget();
            uint frequency;
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_InitDevice(target, 0));
            // This overload takes the divisor first and the handle second, the opposite order to
            // the status overload above.
            JTAG_InitDevice(1, target);
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_SetClock(target, 2, out frequency));
            // The expected frequencies fit 12 MHz / ((1 + divisor) * 2): divisor 2 gives 2 MHz, 5
            // gives 1 MHz and 0 gives 6 MHz.
            Assert.Equal(2000000u, frequency);
            Assert.Equal(1000000u, JTAG_SetClock(5, target));
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GetClock(0, out frequency));
            Assert.Equal(6000000u, frequency);

            // 65536 is one above the largest 16-bit divisor; the status overload reports it, while
            // the throwing InitDevice overload throws for 70000.
            Assert.Equal(FTC_STATUS.FTC_INVALID_FREQUENCY_VALUE, JTAG_GetClock(65536, out frequency));
            Assert.Throws<Exception>(() => JTAG_InitDevice(70000, target));
            JTAG_Close(target);
        }

        [Fact]
        public void ShiftsBitsThroughBothRegisters()
        {
            DeviceHandle target = OpenNewTarget();
            byte[] data = { 0xA5, 0x1F };
            byte[] read;
            uint count;
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_Write(target, Register.INSTRUCTION, 8, ref data, 1, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE));
            // Reading 16 bits back gives two bytes, the 0xA5 shifted in and then 0 for bits never
            // written; read may be longer, so only its first two bytes are compared.
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_Read(target, Register.INSTRUCTION, 16, out read, out count, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE));
            Assert.Equal(2u, count);
            Assert.Equal(new byte[] { 0xA5, 0 }, read[..2]);

            byte[] next = { 0x3C, 0xFF };
            // The data register answers each shift with what it held before. The first 12-bit
            // shift returns zeros, and the second returns the 12 bits shifted in first: 0xA5 and
            // the low four bits of 0x1F, which is 0x0F.
            JTAG_WriteRead(target, Register.TESTDATA, 12, ref data, 2, out read, out count, TAP_CONTROLLER_STATE.PAUSE_TEST_DATA_REGISTER_STATE);
            Assert.Equal(new byte[] { 0, 0 }, read[..2]);
            JTAG_WriteRead(target, Register.TESTDATA, 12, ref next, 2, out read, out count, TAP_CONTROLLER_STATE.PAUSE_TEST_DATA_REGISTER_STATE);
            Assert.Equal(new byte[] { 0xA5, 0x0F }, read[..2]);

            Assert.Equal(FTC_STATUS.FTC_INVALID_TAP_CONTROLLER_STATE, JTAG_Write(target, Register.TESTDATA, 8, ref data, 1, (TAP_CONTROLLER_STATE)7));
            // Nine bits need two bytes, but only one is given.
            Assert.Equal(FTC_STATUS.FTC_NUMBER_BYTES_TOO_SMALL, JTAG_Write(target, Register.TESTDATA, 9, ref data, 1, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE));
            // A byte count of 3 is rejected for an 8-bit shift from a two-byte array.
            Assert.Equal(FTC_STATUS.FTC_INVALID_NUMBER_BYTES, JTAG_WriteRead(target, Register.TESTDATA, 8, ref data, 3, out read, out count, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE));
            // 65536 * 8 + 1 is 524289 bits, one bit past 65536 bytes, which is over the accepted
            // length.
            Assert.Equal(FTC_STATUS.FTC_INVALID_NUMBER_BITS, JTAG_Read(target, Register.TESTDATA, 65536 * 8 + 1, out read, out count, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE));
            JTAG_Close(target);
        }

        [Fact]
        public void KeepsTheOutputPinLevels()
        {
            DeviceHandle target = OpenNewTarget();
            FTC_INPUT_OUTPUT_PINS low = new FTC_INPUT_OUTPUT_PINS
            {
                bPin1InputOutputState = true, bPin1LowHighState = true,
                bPin2InputOutputState = true, bPin2LowHighState = false,
                bPin3InputOutputState = false, bPin3LowHighState = true,
                bPin4InputOutputState = true, bPin4LowHighState = true
            };
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_SetGPIOs(target, true, low, false, low));

            FTC_LOW_HIGH_PINS lowLevels = new FTC_LOW_HIGH_PINS();
            FTC_LOW_HIGH_PINS highLevels = new FTC_LOW_HIGH_PINS();
            // Pins 1, 2 and 4 are set as outputs and read back their set levels. Pin 3 is an
            // input, so its level true is not kept and it reads false. The high pins were not set
            // because their flag was false, so pins 1 and 4 read low.
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GetGPIOs(target, true, ref lowLevels, true, ref highLevels));
            Assert.Equal(new[] { true, false, false, true }, new[] { lowLevels.bPin1LowHighState, lowLevels.bPin2LowHighState, lowLevels.bPin3LowHighState, lowLevels.bPin4LowHighState });
            Assert.False(highLevels.bPin1LowHighState || highLevels.bPin4LowHighState);
            JTAG_Close(target);
        }

        [Fact]
        public void GeneratesClockPulsesOnAnOpenChannel()
        {
            DeviceHandle target = OpenNewTarget();
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GenerateClockPulses(target, 50000));
            JTAG_Close(target);
            // After Close the same handle is rejected with a status rather than an exception.
            Assert.Equal(FTC_STATUS.FTC_INVALID_HANDLE, JTAG_GenerateClockPulses(target, 1));
        }

        [Fact]
        public void RunsAndClearsCommandSequences()
        {
            DeviceHandle target = OpenNewTarget();
            byte[] data = { 0x3C };
            byte[] instruction = { 0x05 };
            byte[] read;
            uint count;
            JTAG_AddDeviceWriteCmd(target, Register.TESTDATA, 8, ref data, 1, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE);
            JTAG_AddDeviceReadCmd(target, Register.TESTDATA, 8, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE);
            JTAG_AddDeviceWriteCmd(target, Register.INSTRUCTION, 4, ref instruction, 1, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE);
            JTAG_AddDeviceReadCmd(target, Register.INSTRUCTION, 4, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE);
            // Each queued read gives one byte, in queue order: 0x3C from the 8-bit data read and
            // 0x05 from the 4-bit instruction read.
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_ExecuteCmdSequence(target, out read, out count));
            Assert.Equal(new byte[] { 0x3C, 0x05 }, read);

            // Executing empties the sequence, so a second run returns nothing.
            JTAG_ExecuteCmdSequence(target, out read, out count);
            Assert.Equal(0u, count);
            JTAG_AddDeviceReadCmd(target, Register.TESTDATA, 8, TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE);
            // ClearCmdSequence takes no handle and drops the queued read before it can run.
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_ClearCmdSequence());
            JTAG_ExecuteCmdSequence(target, out read, out count);
            Assert.Empty(read);
            JTAG_Close(target);
        }

        [Fact]
        public void GivesTheLibraryVersion()
        {
            string version;
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GetDllVersion(out version, MAX_NUM_DLL_VERSION_CHARS));
            Assert.NotEmpty(version);
            Assert.Equal(FTC_STATUS.FTC_DLL_VERSION_BUFFER_TOO_SMALL, JTAG_GetDllVersion(out version, 1));
        }

        [Fact]
        public void GivesErrorTexts()
        {
            string text;
            Assert.Equal(FTC_STATUS.FTC_SUCCESS, JTAG_GetErrorCodeString("EN", FTC_STATUS.FTC_DEVICE_IN_USE, out text, MAX_NUM_ERROR_MESSAGE_CHARS));
            Assert.Equal(text, JTAG_GetErrorCodeString(FTC_STATUS.FTC_DEVICE_IN_USE));
            Assert.NotEmpty(text);
            Assert.Equal(FTC_STATUS.FTC_ERROR_MESSAGE_BUFFER_TOO_SMALL, JTAG_GetErrorCodeString("EN", FTC_STATUS.FTC_DEVICE_IN_USE, out text, 3));
            // Only "EN" is accepted as a language, and the status value 19 is rejected as unknown.
            Assert.Equal(FTC_STATUS.FTC_INVALID_LANGUAGE_CODE, JTAG_GetErrorCodeString("FR", FTC_STATUS.FTC_SUCCESS, out text, 200));
            Assert.Equal(FTC_STATUS.FTC_INVALID_STATUS_CODE, JTAG_GetErrorCodeString("EN", (FTC_STATUS)19, out text, 200));
            Assert.Contains("Also was error", JTAG_GetErrorCodeString((FTC_STATUS)44));
        }

        [Fact]
        public void UpdatesTheFpgaFromAnSvfFile()
        {
            // Lines starting with ! or // are skipped as comments. The last SDR has no MASK, so
            // the FFF0 mask of the one before still applies, as SVF keeps masks between scans. The
            // register returns the 5678 shifted in before, and 5678 masked with FFF0 is 5670,
            // which matches.
            string svf = WriteSvf("! header\n// comment\nTRST OFF;\nENDIR IDLE;\nSIR 8 TDI (A5);\nSDR 16 TDI (1234);\n"
                + "SDR 16 TDI (5678) TDO (1234) MASK (FFF0);\nSDR 16 TDI (0000) TDO (5670);\n"
                + "RUNTEST 1000 TCK;\nRUNTEST IDLE 100 TCK ENDSTATE IDLE;\n");
            Assert.True(UpdateFpgaCode(svf));
            // The file was closed again, so it can be opened for writing alone.
            File.Open(svf, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(svf);
        }

        /// <summary>
        /// The first case shifts 0000 and then expects FFFF under a full mask, and the last is not
        /// a valid RUNTEST form; every case must make UpdateFpgaCode return false, not throw.
        /// </summary>
        [Theory]
        [InlineData("SDR 16 TDI (0000);\nSDR 16 TDI (0000) TDO (FFFF) MASK (FFFF);\n")]
        [InlineData("SDR 16 TDI (0000) TDO (FF) MASK (FF);\n")]
        [InlineData("SIR 8 TDI (A5) TDO (00);\n")]
        [InlineData("RUNTEST 1 2 3 4;\n")]
        public void FpgaUpdateFailsOnABadStatement(string text)
        {
            string svf = WriteSvf(text);
            Assert.False(UpdateFpgaCode(svf));
            File.Delete(svf);
        }

        [Fact]
        public void FpgaUpdateThrowsWithoutFileOrChannel()
        {
            Assert.Throws<FileNotFoundException>(() => UpdateFpgaCode("missing.svf"));

            string svf = WriteSvf("SIR 8 TDI (A5);\n");
            DeviceHandle board = JTAG_OpenEx(APS_JTAG_SPI_DEVICE_NAME, Board.JtagLocId);
            // With the board's JTAG channel held open here, the update cannot take it and throws.
            Exception ex = Assert.Throws<Exception>(() => UpdateFpgaCode(svf));
            Assert.Contains("being used by another process", ex.Message);
            JTAG_Close(board);
            File.Delete(svf);
        }

        [Fact]
        public void FpgaUpdateReleasesTheChannelAndFileWhenANumberIsMalformed()
        {
            string svf = WriteSvf("SIR 8x TDI (A5);\n");
            // "8x" is not a number, so the parse error escapes as FormatException; reopening the
            // channel and opening the file exclusively then show that both were released.
            Assert.Throws<FormatException>(() => UpdateFpgaCode(svf));
            JTAG_Close(JTAG_OpenEx(APS_JTAG_SPI_DEVICE_NAME, Board.JtagLocId));
            File.Open(svf, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(svf);
        }
    }
}
