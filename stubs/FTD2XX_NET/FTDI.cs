// Stand-in for FTDI's managed D2XX driver (FTD2XX_NET) and the board behind it. No registry
// serves the driver and no device is here, so this file holds only the members that
// FtcUsbWrapper calls, written from those callers. The device is simulated: each channel is a
// loopback (bytes written to it come back to be read) with an EEPROM user area kept in memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        private const int EE_USER_AREA_SIZE = 64;

        /// <summary>
        /// Every channel plugged in, in plug-in order; shared by all FTDI instances.
        /// </summary>
        private static readonly List<Channel> _channels = new List<Channel>();
        private Channel _channel;

        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_2232H
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
            public IntPtr ftHandle;
        }

        private class Channel
        {
            public string SerialNumber;
            public string Description;
            public uint LocId;
            public bool IsOpen;
            public readonly Queue<byte> RxQueue = new Queue<byte>();
            public readonly byte[] UserArea = new byte[EE_USER_AREA_SIZE];
        }

        /// <summary>
        /// Device side: plugs a channel into the machine. The native FTCJTAG stand-in is told too,
        /// so the channel is visible to both drivers, as on a real board.
        /// </summary>
        public static void PlugIn(string serialNumber, string description, uint locId)
        {
            lock (_channels)
            {
                _channels.Add(new Channel { SerialNumber = serialNumber, Description = description, LocId = locId });
            }
            FTCJTAG_PlugIn(description, locId);
        }

        [DllImport("FTCJTAG.dll", EntryPoint = "FTCJTAG_PlugIn")]
        private static extern void FTCJTAG_PlugIn(string deviceName, uint locationId);

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            return Open(_channels.FindIndex(c => c.SerialNumber == serialNumber));
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            return Open(index < _channels.Count ? (int)index : -1);
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return Open(_channels.FindIndex(c => c.Description == description));
        }

        public FT_STATUS OpenByLocation(uint locId)
        {
            return Open(_channels.FindIndex(c => c.LocId == locId));
        }

        private FT_STATUS Open(int index)
        {
            lock (_channels)
            {
                if (index < 0)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (_channels[index].IsOpen)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                _channel = _channels[index];
                _channel.IsOpen = true;
                return FT_STATUS.FT_OK;
            }
        }

        public bool IsOpen
        {
            get { return _channel != null; }
        }

        public FT_STATUS Close()
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            _channel.IsOpen = false;
            _channel = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Nothing is loaded here, so reloading the driver always succeeds.
        /// </summary>
        public FT_STATUS Reload(ushort vendorId, ushort productId)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetNumberOfDevices(ref uint numDevices)
        {
            numDevices = (uint)_channels.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList)
        {
            lock (_channels)
            {
                if (deviceList.Length != _channels.Count)
                    return FT_STATUS.FT_INVALID_PARAMETER;
                for (int i = 0; i < deviceList.Length; i++)
                {
                    Channel channel = _channels[i];
                    // ID stays 0 and ftHandle stays zero here even for an open channel, whereas
                    // the real FTD2XX_NET list reports the device's vendor and product ID and the
                    // handle of an open device.
                    deviceList[i] = new FT_DEVICE_INFO_NODE
                    {
                        Flags = channel.IsOpen ? 1u : 0u,
                        Type = FT_DEVICE.FT_DEVICE_2232H,
                        LocId = channel.LocId,
                        SerialNumber = channel.SerialNumber,
                        Description = channel.Description,
                        ftHandle = IntPtr.Zero
                    };
                }
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Takes what is queued, at most numBytesToRead bytes, and says how many it gave.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            numBytesRead = 0;
            // Returns at once with whatever is queued, possibly fewer bytes than asked or none;
            // the real driver's Read waits for the requested count until its read timeout expires.
            while (numBytesRead < numBytesToRead && _channel.RxQueue.Count > 0)
            {
                dataBuffer[numBytesRead++] = _channel.RxQueue.Dequeue();
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            byte[] bytes = new byte[numBytesToRead];
            FT_STATUS status = Read(bytes, numBytesToRead, ref numBytesRead);
            dataBuffer = Encoding.Latin1.GetString(bytes, 0, (int)numBytesRead);
            return status;
        }

        /// <summary>
        /// The channel is a loopback: what is written is queued to be read back.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            for (int i = 0; i < numBytesToWrite; i++)
            {
                _channel.RxQueue.Enqueue(dataBuffer[i]);
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            return Write(Encoding.Latin1.GetBytes(dataBuffer), numBytesToWrite, ref numBytesWritten);
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            rxQueue = (uint)_channel.RxQueue.Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// A loopback sends at once, so nothing ever waits to be sent.
        /// </summary>
        public FT_STATUS GetTxBytesWaiting(ref uint txQueue)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            txQueue = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ResetDevice()
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            // Only the queued bytes are dropped here; the real call resets the USB device itself.
            _channel.RxQueue.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS EEUserAreaSize(ref uint userAreaSize)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            userAreaSize = EE_USER_AREA_SIZE;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS EEWriteUserArea(byte[] userAreaData)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (userAreaData.Length > EE_USER_AREA_SIZE)
                return FT_STATUS.FT_EEPROM_WRITE_FAILED;
            Array.Copy(userAreaData, _channel.UserArea, userAreaData.Length);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS EEReadUserArea(byte[] userAreaData, ref uint numBytesRead)
        {
            if (_channel == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            numBytesRead = (uint)Math.Min(userAreaData.Length, EE_USER_AREA_SIZE);
            Array.Copy(_channel.UserArea, userAreaData, numBytesRead);
            return FT_STATUS.FT_OK;
        }
    }
}
