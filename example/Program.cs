/*
 * Plugs the simulated board's two channels in, checks the arguments, then lists the USB channels
 * and opens the USB channel. It sends the command byte with FT_NET_ReadAPS and prints the reply,
 * closes the channel, and finally runs the SVF file through FtcJtagWrapper.UpdateFpgaCode. The
 * exit code is 0 only when every step succeeds; a bad argument, a failed open, a failed update or
 * any exception gives 1.
 */
using System;
using System.Globalization;
using System.IO;
using FTD2XX_NET;
using FtcDrivers.Wrappers;

namespace FtcDrivers.Example
{
    /// <summary>
    /// Lists the USB channels, sends one command byte to the board and updates its FPGA from an
    /// SVF file. Usage: example &lt;svf file&gt; &lt;command byte in hex&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The board's part: the stand-in board's two channels are plugged in.
            FTDI.PlugIn("SN000001A", FtcJtagWrapper.APS_JTAG_SPI_DEVICE_NAME, 0x1011);
            FTDI.PlugIn("SN000001B", FtcUsbWrapper.APS_USB_DEVICE_NAME, 0x1012);

            byte command;
            // HexNumber takes digits without a prefix, so "5a" gives 0x5A, while "0x5A" fails the
            // parse and so does "1FF", which is too big for a byte.
            if (args.Length != 2 || !byte.TryParse(args[1], NumberStyles.HexNumber, null, out command))
            {
                Console.WriteLine("Usage: example <svf file> <command byte in hex>");
                return 1;
            }
            if (!File.Exists(args[0]))
            {
                Console.WriteLine("FPGA Code file <{0}> not found", args[0]);
                return 1;
            }

            try
            {
                foreach (FtcUsbWrapper.FT_DEVICE_LIST_INFO_NODE device in FtcUsbWrapper.FT_NET_GetDeviceInfoList())
                {
                    Console.WriteLine("{0}  {1}  location 0x{2:X4}", new string(device.SerialNumber),
                        new string(device.Description), device.LocId);
                }

                FtcUsbWrapper.NETDeviceHandle ftdi;
                // A failed open shows up in the return value and LastError rather than as an
                // exception.
                if (!FtcUsbWrapper.FT_NET_InitUSB(out ftdi))
                {
                    Console.WriteLine(FtcUsbWrapper.LastError);
                    return 1;
                }
                byte[] reply;
                FtcUsbWrapper.FT_NET_ReadAPS(ftdi, command, out reply);
                FtcUsbWrapper.FT_NET_Close(ftdi);
                Console.WriteLine("Reply to command 0x{0:X2}: {1}", command, BitConverter.ToString(reply));

                // False is the update's non-throwing failure; anything it throws ends in the catch
                // below with exit code 1.
                if (!FtcJtagWrapper.UpdateFpgaCode(args[0]))
                {
                    Console.WriteLine("FPGA update from {0} failed", args[0]);
                    return 1;
                }
                Console.WriteLine("FPGA update from {0} succeeded", args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
