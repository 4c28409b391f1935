/*
 * Exercises FtcUsbWrapper on the board's USB channel, which the simulation turns into a loopback:
 * bytes written come straight back to be read. Each test opens the channel and closes it before
 * ending, since a channel can be open only once. Failures come back as exceptions, false results
 * or text in LastError.
 */
using System;
using System.Linq;
using FtcDrivers.Wrappers;
using Xunit;

namespace FtcDrivers.Tests
{
    [Collection("Board")]
    public class FtcUsbWrapperTests
    {
        /// <summary>
        /// Opens the board's USB channel by its serial number; the caller must close it.
        /// </summary>
        private static FtcUsbWrapper.NETDeviceHandle OpenBoardChannel()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi;
            FtcUsbWrapper.FT_NET_OpenDeviceBySerialNumber(out ftdi, Board.UsbSerialNumber);
            return ftdi;
        }

        [Fact]
        public void OpensByEveryKeyAndCloses()
        {
            FtcUsbWrapper.NETDeviceHandle[] handles = new FtcUsbWrapper.NETDeviceHandle[4];
            FtcUsbWrapper.FT_NET_OpenDeviceBySerialNumber(out handles[0], Board.UsbSerialNumber);
            FtcUsbWrapper.FT_NET_Close(handles[0]);
            // Index 0 is the USB channel because the Board fixture plugs it in first.
            FtcUsbWrapper.FT_NET_OpenDeviceByIndex(out handles[1], 0);
            FtcUsbWrapper.FT_NET_Close(handles[1]);
            FtcUsbWrapper.FT_NET_OpenDeviceByDescription(out handles[2], FtcUsbWrapper.APS_USB_DEVICE_NAME);
            FtcUsbWrapper.FT_NET_Close(handles[2]);
            FtcUsbWrapper.FT_NET_OpenDeviceByLocation(out handles[3], Board.UsbLocId);
            Assert.True(handles[3].FTDIDevice.IsOpen);
            FtcUsbWrapper.FT_NET_Close(handles[3]);

            Assert.All(handles, h => Assert.False(h.FTDIDevice.IsOpen));
            uint written = 0;
            // The stub's not-opened status comes back as an exception with this message.
            Exception ex = Assert.Throws<Exception>(() => FtcUsbWrapper.FT_NET_Write(handles[3], "x", 1, ref written));
            Assert.Equal("Error: Device is not opened", ex.Message);
        }

        [Fact]
        public void InitUsbOpensTheBoardChannelOnce()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi;
            FtcUsbWrapper.NETDeviceHandle second;
            Assert.True(FtcUsbWrapper.FT_NET_InitUSB(out ftdi));
            Assert.True(ftdi.FTDIDevice.IsOpen);

            // A second InitUSB fails softly, with false, a null handle and the reason in
            // LastError, while InitSpecificUSB on the same busy channel throws.
            Assert.False(FtcUsbWrapper.FT_NET_InitUSB(out second));
            Assert.Null(second);
            Assert.Contains("being used by another process", FtcUsbWrapper.LastError);
            Assert.ThrowsAny<Exception>(() => FtcUsbWrapper.FT_NET_InitSpecificUSB(Board.UsbSerialNumber, out second));
            FtcUsbWrapper.FT_NET_Close(ftdi);

            FtcUsbWrapper.FT_NET_InitSpecificUSB(Board.UsbSerialNumber, out ftdi);
            Assert.True(ftdi.FTDIDevice.IsOpen);
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void InitSpecificUsbThrowsForAnUnknownSerialNumber()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi;
            // An unknown serial number both throws and leaves a hint in LastError.
            Exception ex = Assert.Throws<Exception>(() => FtcUsbWrapper.FT_NET_InitSpecificUSB("NOSUCHSN", out ftdi));
            Assert.Equal("Error: Device not found", ex.Message);
            Assert.Contains("may not be connected", FtcUsbWrapper.LastError);
        }

        [Fact]
        public void ListsThePluggedInChannels()
        {
            uint count = FtcUsbWrapper.FT_NET_GetNumDevices();
            // Both overloads are checked. The list also holds every target the JTAG tests plugged
            // in, so the JTAG channel is found by serial number, not by index.
            foreach (FtcUsbWrapper.FT_DEVICE_LIST_INFO_NODE[] list in new[] { FtcUsbWrapper.FT_NET_GetDeviceInfoList(), FtcUsbWrapper.FT_NET_GetDeviceInfoList(count) })
            {
                Assert.Equal((int)count, list.Length);
                FtcUsbWrapper.FT_DEVICE_LIST_INFO_NODE jtag = list.Single(d => new string(d.SerialNumber) == Board.JtagSerialNumber);
                Assert.Equal(FtcJtagWrapper.APS_JTAG_SPI_DEVICE_NAME, new string(jtag.Description));
                Assert.Equal(Board.JtagLocId, jtag.LocId);
            }

            // Asking for one more entry than exist throws, as the stub's GetDeviceList refuses a
            // list whose length differs from the channel count.
            Assert.Throws<Exception>(() => FtcUsbWrapper.FT_NET_GetDeviceInfoList(count + 1));
        }

        [Fact]
        public void WritesAndReadsBytesAndStrings()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi = OpenBoardChannel();
            uint count = 0;
            byte[] bytes;
            string text;

            FtcUsbWrapper.FT_NET_Write(ftdi, new byte[] { 1, 2, 3 }, 3, ref count);
            Assert.Equal(3u, count);
            // Only three bytes are queued, so asking for four yields a count of 3 and a four-byte
            // buffer whose last byte stays 0.
            FtcUsbWrapper.FT_NET_Read(ftdi, out bytes, 4, ref count);
            Assert.Equal(3u, count);
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, bytes);

            // Only the first three characters of "abcd" are sent, so reading up to 10 gives back
            // "abc".
            FtcUsbWrapper.FT_NET_Write(ftdi, "abcd", 3, ref count);
            FtcUsbWrapper.FT_NET_Read(ftdi, out text, 10, ref count);
            Assert.Equal("abc", text);
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void ReadApsSendsTheCommandAfterAReset()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi = OpenBoardChannel();
            uint count = 0;
            byte[] reply;
            FtcUsbWrapper.FT_NET_Write(ftdi, new byte[] { 0x11, 0x22 }, 2, ref count);

            // The 0x11 and 0x22 written first do not come back, so the queue was emptied before
            // the command went out. The echoed command fills the first of three reply bytes, and
            // the rest stay 0.
            FtcUsbWrapper.FT_NET_ReadAPS(ftdi, 0x5A, out reply);
            Assert.Equal(new byte[] { 0x5A, 0, 0 }, reply);
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void WriteApsReadsTheAcknowledgement()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi = OpenBoardChannel();

            // The outcome follows the first byte sent, which the loopback returns as the
            // acknowledgement: 0xAA gives true, 0xEE gives false, and another byte such as 0x42
            // throws a hardware-problem exception.
            Assert.True(FtcUsbWrapper.FT_NET_WriteAPS(ftdi, new byte[] { 0xAA, 0x01 }));
            Assert.False(FtcUsbWrapper.FT_NET_WriteAPS(ftdi, new byte[] { 0xEE }));
            Exception ex = Assert.Throws<Exception>(() => FtcUsbWrapper.FT_NET_WriteAPS(ftdi, new byte[] { 0x42 }));
            Assert.Equal(FtcUsbWrapper.APS_ACRONYM_PRODUCT_NAME + " hardware problem.", ex.Message);
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void ResetDeviceClearsWhatWasQueued()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi = OpenBoardChannel();
            uint count = 0;
            byte[] bytes;
            FtcUsbWrapper.FT_NET_Write(ftdi, new byte[] { 7, 8 }, 2, ref count);

            // ResetDevice takes the FTDI object inside the handle, and the two queued bytes are
            // gone afterwards.
            FtcUsbWrapper.FT_NET_ResetDevice(ftdi.FTDIDevice);
            FtcUsbWrapper.FT_NET_Read(ftdi, out bytes, 2, ref count);
            Assert.Equal(0u, count);
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void EepromUserAreaKeepsWhatIsWritten()
        {
            FtcUsbWrapper.NETDeviceHandle ftdi = OpenBoardChannel();
            byte[] data = { 0xDE, 0xAD, 0xBE, 0xEF };

            FtcUsbWrapper.FT_NET_EEWriteUserArea(ftdi, data);
            byte[] area = FtcUsbWrapper.FT_NET_EEReadUserArea(ftdi);
            // The read returns the whole user area, so only its first four bytes are compared.
            Assert.Equal(data, area.Take(data.Length));

            // A buffer one byte longer than the area is refused with an exception.
            Assert.Throws<Exception>(() => FtcUsbWrapper.FT_NET_EEWriteUserArea(ftdi, new byte[area.Length + 1]));
            FtcUsbWrapper.FT_NET_Close(ftdi);
        }

        [Fact]
        public void ReloadsTheDrivers()
        {
            uint count = FtcUsbWrapper.FT_NET_GetNumDevices();
            FtcUsbWrapper.FT_NET_ReloadAllUsbDrivers();
            // Reloading keeps every plugged channel, so the count is unchanged.
            Assert.Equal(count, FtcUsbWrapper.FT_NET_GetNumDevices());
        }
    }
}
