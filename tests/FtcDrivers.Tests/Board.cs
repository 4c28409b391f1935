using FTD2XX_NET;
using FtcDrivers.Wrappers;
using Xunit;

namespace FtcDrivers.Tests
{
    /// <summary>
    /// The stand-in board: its two channels are plugged in once, before the first test. The
    /// simulated channels are static state, so every test runs in this one collection.
    /// </summary>
    [CollectionDefinition("Board")]
    public class Board : ICollectionFixture<Board>
    {
        public const string UsbSerialNumber = "SNB00001";
        public const uint UsbLocId = 0x2111;
        public const string JtagSerialNumber = "SNA00001";
        public const uint JtagLocId = 0x2112;

        public Board()
        {
            FTDI.PlugIn(UsbSerialNumber, FtcUsbWrapper.APS_USB_DEVICE_NAME, UsbLocId);
            FTDI.PlugIn(JtagSerialNumber, FtcJtagWrapper.APS_JTAG_SPI_DEVICE_NAME, JtagLocId);
        }
    }
}
