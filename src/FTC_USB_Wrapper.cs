/*
 * Wraps FTD2XX_NET driver calls in static methods that log through log4net and throw whenever a
 * driver status is not FT_OK. An open call creates a NETDeviceHandle around a new FTDI object, and
 * the read, write, status, reset, close and EEPROM calls then take that handle. Those calls share
 * one static lock across all handles; the open, enumeration and reload calls do not take it. The
 * APS helpers reset the device, send bytes, poll the receive queue in 1 ms steps until data
 * arrives, then read a one-byte acknowledgement or a three-byte reply. The init methods store a
 * failure message in a shared last-error string.
 */
using System;
using System.Threading;
using FTD2XX_NET;
using log4net;
using System.Runtime.InteropServices;

namespace FtcDrivers.Wrappers
{
    public class FtcUsbWrapper
    {
        /// <summary>
        /// Counts polling iterations, each a status query followed by a 1 ms sleep. The
        /// acknowledgement wait uses 100 iterations and FT_NET_ReadAPS uses 200.
        /// </summary>
        private const int WAIT_UNTIL_PACKET_RECEIVED_DELAY = 100;
        /// <summary>
        /// Device description that FT_NET_InitUSB passes to the open-by-description call.
        /// </summary>
        public const string APS_USB_DEVICE_NAME = "Intel(R)APS B";
        public const string APS_ACRONYM_PRODUCT_NAME = "Intel® APS";
        /// <summary>
        /// The lock is static, so it serializes calls across every handle and thread rather than
        /// per device.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Only the catch blocks of the two init methods set this, and nothing clears it. LastError
        /// can therefore still report an old failure after a later open succeeds.
        /// </summary>
        private static string _lastError = string.Empty;
        private static ILog _logger = LogManager.GetLogger(typeof (FtcUsbWrapper));

        /// <summary>
        /// Each open creates a new FTDI object and assigns the out handle before opening. On a
        /// non-OK status the exception propagates while that handle holds an unopened FTDI object,
        /// and the init methods reset it to null in their catch.
        /// </summary>
        public static void FT_NET_OpenDeviceBySerialNumber(out NETDeviceHandle ftdi, string sn)
        {
            ftdi = new NETDeviceHandle(new FTDI());
            FTDI.FT_STATUS ftStatus = ftdi.FTDIDevice.OpenBySerialNumber(sn);
            ThrowExceptionIfNeeded(ftStatus);
        }

        /// <summary>
        /// Same pattern as the serial-number open, selecting the device by its position in the
        /// driver's device list.
        /// </summary>
        public static void FT_NET_OpenDeviceByIndex(out NETDeviceHandle ftdi, uint deviceIndex)
        {
            ftdi = new NETDeviceHandle(new FTDI());
            FTDI.FT_STATUS ftStatus = ftdi.FTDIDevice.OpenByIndex(deviceIndex);
            ThrowExceptionIfNeeded(ftStatus);
        }

        /// <summary>
        /// Same pattern, matching on the device description string; FT_NET_InitUSB uses this with
        /// APS_USB_DEVICE_NAME.
        /// </summary>
        public static void FT_NET_OpenDeviceByDescription(out NETDeviceHandle ftdi, string deviceDescription)
        {
            ftdi = new NETDeviceHandle(new FTDI());
            FTDI.FT_STATUS ftStatus = ftdi.FTDIDevice.OpenByDescription(deviceDescription);
            ThrowExceptionIfNeeded(ftStatus);
        }

        /// <summary>
        /// Same pattern, selecting the device by its location id.
        /// </summary>
        public static void FT_NET_OpenDeviceByLocation(out NETDeviceHandle ftdi, uint deviceLocation)
        {
            ftdi = new NETDeviceHandle(new FTDI());
            FTDI.FT_STATUS ftStatus = ftdi.FTDIDevice.OpenByLocation(deviceLocation);
            ThrowExceptionIfNeeded(ftStatus);
        }

        /// <summary>
        /// The IsOpen check makes a second close a no-op. The check runs outside the lock, and only
        /// the Close call itself is serialized.
        /// </summary>
        public static void FT_NET_Close(NETDeviceHandle device)
        {
            // check that the usb was open
            if (device.FTDIDevice.IsOpen)
            {
                lock (_locker)
                {
                    FTDI.FT_STATUS ftStatus = device.FTDIDevice.Close();
                    ThrowExceptionIfNeeded(ftStatus);
                }
            }
        }

        /// <summary>
        /// Uses a new, unopened FTDI instance and passes zero for both ids; any non-OK status
        /// throws.
        /// </summary>
        public static void FT_NET_ReloadAllUsbDrivers()
        {
            FTDI ftdi = new FTDI();
            FTDI.FT_STATUS ftStatus = ftdi.Reload(0, 0);
            ThrowExceptionIfNeeded(ftStatus);
        }

        /// <summary>
        /// Makes two driver queries, first the device count and then the list, and sizes both
        /// arrays from that count. With zero devices the loop never runs and an empty array is
        /// returned.
        /// </summary>
        public static FT_DEVICE_LIST_INFO_NODE[] FT_NET_GetDeviceInfoList()
        {
            FTDI.FT_STATUS ftStatus;

            uint numOfDevices = FT_NET_GetNumDevices();
            FTDI.FT_DEVICE_INFO_NODE[] tempDevice = new FTDI.FT_DEVICE_INFO_NODE[numOfDevices];
            FT_DEVICE_LIST_INFO_NODE[] devices = new FT_DEVICE_LIST_INFO_NODE[numOfDevices];

            ftStatus = new FTDI().GetDeviceList(tempDevice);
            ThrowExceptionIfNeeded(ftStatus);
            

            for (int i = 0; i < devices.Length; i++)
            {
                // Each char array takes the length of the driver's string. The SizeConst values on
                // the struct apply only when the struct is marshalled.
                devices[i].Description = tempDevice[i].Description.ToCharArray();
                devices[i].Flags = tempDevice[i].Flags;
                devices[i].ftHandle = tempDevice[i].ftHandle;
                devices[i].ID = tempDevice[i].ID;
                devices[i].LocId = tempDevice[i].LocId;
                devices[i].SerialNumber = tempDevice[i].SerialNumber.ToCharArray();
                devices[i].Type = (uint) tempDevice[i].Type;
            }

            return devices;
        }

        /// <summary>
        /// Same copy as the overload above, but the array size comes from the caller instead of a
        /// fresh count query.
        /// </summary>
        public static FT_DEVICE_LIST_INFO_NODE[] FT_NET_GetDeviceInfoList(uint numOfDevices)
        {
            FTDI.FT_STATUS ftStatus;

            FTDI.FT_DEVICE_INFO_NODE[] tempDevice = new FTDI.FT_DEVICE_INFO_NODE[numOfDevices];
            FT_DEVICE_LIST_INFO_NODE[] devices = new FT_DEVICE_LIST_INFO_NODE[numOfDevices];

            ftStatus = new FTDI().GetDeviceList(tempDevice);
            ThrowExceptionIfNeeded(ftStatus);
            for (int i = 0; i < devices.Length; i++)
            {
                devices[i].Description = tempDevice[i].Description.ToCharArray();
                devices[i].Flags = tempDevice[i].Flags;
                devices[i].ftHandle = tempDevice[i].ftHandle;
                devices[i].ID = tempDevice[i].ID;
                devices[i].LocId = tempDevice[i].LocId;
                devices[i].SerialNumber = tempDevice[i].SerialNumber.ToCharArray();
                devices[i].Type = (uint)tempDevice[i].Type;
            }

            return devices;
        }

        /// <summary>
        /// Creates a throwaway FTDI object just to query how many devices the driver currently
        /// sees.
        /// </summary>
        public static uint FT_NET_GetNumDevices()
        {
            FTDI ftdi = new FTDI();
            FTDI.FT_STATUS ftStatus;
            UInt32 numOfDevices = 0;

            ftStatus = ftdi.GetNumberOfDevices(ref numOfDevices);
            ThrowExceptionIfNeeded(ftStatus);
            return numOfDevices;
        }

        /// <summary>
        /// numBytesRead receives the number of bytes actually read, which can be fewer than
        /// numBytesToRead.
        /// </summary>
        public static void FT_NET_Read(NETDeviceHandle ftdiHandle, out string dataBuff, uint numBytesToRead,
            ref uint numBytesRead)
        {
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.Read(out dataBuff, numBytesToRead, ref numBytesRead);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// The buffer is allocated at the requested size before the read. If fewer bytes arrive,
        /// the tail stays zero: asking for 3 and receiving 2 leaves dataBuff[2] as 0.
        /// </summary>
        public static void FT_NET_Read(NETDeviceHandle ftdiHandle, out byte[] dataBuff, uint numBytesToRead,
            ref uint numBytesRead)
        {
            dataBuff = new byte[numBytesToRead];
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.Read(dataBuff, numBytesToRead, ref numBytesRead);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// Call order matters here: reset, send the single command byte, wait for at least one
        /// received byte, then read three bytes. The wait throws "did not respond" if nothing
        /// arrives within 200 polling iterations.
        /// </summary>
        public static void FT_NET_ReadAPS(NETDeviceHandle ftdiHandle, byte Command, out byte[] ReadBuffer)
        {
            FT_NET_ResetDevice(ftdiHandle.FTDIDevice);
            byte[] Buffer = new byte[1];
            uint BytesWritten = 0;
            Buffer[0] = Command;
            FT_NET_Write(ftdiHandle, Buffer, 1, ref BytesWritten);
            // Wait 200ms as in LabView solution
            
            WaitUntilPacketReceivedByFtdiChip(ftdiHandle, WAIT_UNTIL_PACKET_RECEIVED_DELAY*2);
            
            // The read count lands in BytesWritten and is not returned. ReadBuffer is therefore
            // three bytes long whatever count actually arrived.
            FT_NET_Read(ftdiHandle, out ReadBuffer, 3, ref BytesWritten);
        }

        /// <summary>
        /// The string overload takes an int byte count while the driver reports the written count
        /// as uint.
        /// </summary>
        public static void FT_NET_Write(NETDeviceHandle ftdiHandle, string dataBuffer, int numBytesToWrite,
            ref uint numBytesWritten)
        {
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.Write(dataBuffer, numBytesToWrite, ref numBytesWritten);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// Writes under the shared lock, so a concurrent read or status poll from another thread
        /// cannot interleave with this call.
        /// </summary>
        public static void FT_NET_Write(NETDeviceHandle ftdiHandle, byte[] dataBuffer, int numBytesToWrite,
            ref uint numBytesWritten)
        {
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.Write(dataBuffer, numBytesToWrite, ref numBytesWritten);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// Resets the device, writes the whole buffer, then waits for one acknowledgement byte. The
        /// result is true for 0xAA and false for 0xEE; any other byte throws, and so does no reply
        /// within 100 polling iterations.
        /// </summary>
        public static bool FT_NET_WriteAPS(NETDeviceHandle ftdiHandle, byte[] pWriteBuffer)
        {
            FT_NET_ResetDevice(ftdiHandle.FTDIDevice);
            uint BytesWritten = 0;
            FT_NET_Write(ftdiHandle, pWriteBuffer, pWriteBuffer.Length, ref BytesWritten);

            return GetAckForWriteInstructionDebug(ftdiHandle);
        }

        /// <summary>
        /// The poll only ensures that at least one byte is queued before the one-byte read. The
        /// byte is then classified: 0xAA gives true, 0xEE gives false, and anything else is logged
        /// and thrown.
        /// </summary>
        private static bool GetAckForWriteInstructionDebug(NETDeviceHandle ftdiHandle)
        {
            uint receivedBytes = 0;

            WaitUntilPacketReceivedByFtdiChip(ftdiHandle, WAIT_UNTIL_PACKET_RECEIVED_DELAY);

            byte[] ReadBuffer;
            FT_NET_Read(ftdiHandle, out ReadBuffer, 1, ref receivedBytes);
            byte ACK = ReadBuffer[0];
            if (ACK == 0xAA)
            {
                return true;
            }
            if (ACK == 0xEE)
            {
                return false;
            }
            _logger.Error("Intel® APS hardware problem.");
            throw new Exception("Intel® APS hardware problem.");
        }

        /// <summary>
        /// Each iteration queries the queue counts under the lock and returns as soon as the
        /// receive count is above zero. With intervals of 0 the loop never runs and the method
        /// throws at once. Thread.Sleep(1) can sleep longer than 1 ms, so the real timeout can
        /// exceed the interval count in milliseconds.
        /// </summary>
        private static void WaitUntilPacketReceivedByFtdiChip(NETDeviceHandle ftdiHandle, uint intervals)
        {

            uint amountInRxQueue;
            uint AmountInTxQueue;
            for (int i = 0; i < intervals; i++)
            {
                FT_NET_GetStatus(ftdiHandle, out amountInRxQueue, out AmountInTxQueue);
                if (amountInRxQueue > 0)
                {
                    return;
                }
                Thread.Sleep(1);
            }
            _logger.Error("Intel® APS did not respond");
            throw new Exception("Intel® APS did not respond");
        }

        /// <summary>
        /// The out values are zeroed first because they are passed by ref to the driver calls. Both
        /// queries run in one lock hold, so no other wrapper call interleaves between them.
        /// </summary>
        private static void FT_NET_GetStatus(NETDeviceHandle ftdiHandle, out uint amountInRxQueue,
            out uint AmountInTxQueue)
        {
            amountInRxQueue = 0;
            AmountInTxQueue = 0;
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.GetRxBytesAvailable(ref amountInRxQueue);
                ThrowExceptionIfNeeded(ftStatus);
                ftStatus = ftdiHandle.FTDIDevice.GetTxBytesWaiting(ref AmountInTxQueue);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// Takes the raw FTDI object rather than a handle; the APS helpers pass
        /// ftdiHandle.FTDIDevice.
        /// </summary>
        public static void FT_NET_ResetDevice(FTDI ftdi)
        {
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdi.ResetDevice();
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// Writes the supplied bytes to the EEPROM user area under the shared lock; a non-OK status
        /// throws.
        /// </summary>
        public static void FT_NET_EEWriteUserArea(NETDeviceHandle ftdiHandle, byte[] UAdata)
        {
            lock (_locker)
            {
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.EEWriteUserArea(UAdata);
                ThrowExceptionIfNeeded(ftStatus);
            }
        }

        /// <summary>
        /// The size query and the read happen within one lock hold. The returned array's length
        /// comes from the size query, and the read call then updates bytesToRead.
        /// </summary>
        public static byte[] FT_NET_EEReadUserArea(NETDeviceHandle ftdiHandle)
        {
            uint bytesToRead = 0;
            byte[] tempArr;
            lock (_locker)
            {
                ftdiHandle.FTDIDevice.EEUserAreaSize(ref bytesToRead);
                tempArr = new byte[bytesToRead];
                FTDI.FT_STATUS ftStatus = ftdiHandle.FTDIDevice.EEReadUserArea(tempArr, ref bytesToRead);
                ThrowExceptionIfNeeded(ftStatus);
            }
            return tempArr;
        }

        /// <summary>
        /// A missing driver DLL is logged and rethrown without touching LastError. Any other
        /// failure stores the connection message, nulls the handle, logs it and rethrows.
        /// </summary>
        public static void FT_NET_InitSpecificUSB(string serialNumber, out NETDeviceHandle ftdi)
        {
            try
            {
                FT_NET_OpenDeviceBySerialNumber(out ftdi, serialNumber);
            }

            catch (DllNotFoundException dll)
            {
                _logger.Error("Dll not found on initialization of specific USB", dll);
                throw;
            }
            catch (Exception ex)
            {
                _lastError = "Intel® APS may not be connected, or is being used by another process.";
                ftdi = null;
                _logger.Error(_lastError, ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike FT_NET_InitSpecificUSB, an ordinary open failure returns false after setting
        /// LastError and nulling the handle. Only DllNotFoundException still propagates.
        /// </summary>
        public static bool FT_NET_InitUSB(out NETDeviceHandle ftdi)
        {
            try
            {
                FT_NET_OpenDeviceByDescription(out ftdi, APS_USB_DEVICE_NAME);
            }

            catch (DllNotFoundException dll)
            {
                _logger.Error("Dll not found on initialization of USB", dll);
                throw;
            }
            catch (Exception ex)
            {
                _lastError = "Intel® APS may not be connected, or is being used by another process.";
                ftdi = null;
                _logger.Error(_lastError, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws a plain Exception whose message is "Error: " followed by the mapped text.
        /// GetErrorMessage runs once for the log entry and again for the exception.
        /// </summary>
        private static void ThrowExceptionIfNeeded(FTDI.FT_STATUS status)
        {
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                _logger.Error("Error: " + GetErrorMessage(status));
                throw new Exception("Error: " + GetErrorMessage(status));
            }
        }

        /// <summary>
        /// Any status without a case here returns an empty string, so the message becomes just
        /// "Error: ".
        /// </summary>
        private static string GetErrorMessage(FTDI.FT_STATUS status)
        {
            string retString = string.Empty;
            switch (status)
            {
                case FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND:
                    retString = "Device not found";
                    break;
                case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED:
                    retString = "Device is not opened";
                    break;
                case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE:
                    retString = "Device is not oppened for erase";
                    break;
                case FTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE:
                    retString = "Device is not oppened for write";
                    break;
                case FTDI.FT_STATUS.FT_EEPROM_ERASE_FAILED:
                    retString = "EEPROM Erase failed";
                    break;
                case FTDI.FT_STATUS.FT_EEPROM_NOT_PRESENT:
                    retString = "EEPROM not present";
                    break;
                case FTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED:
                    retString = "EEPROM not programmed";
                    break;
                case FTDI.FT_STATUS.FT_EEPROM_READ_FAILED:
                    retString = "EEPROM read failed";
                    break;
                case FTDI.FT_STATUS.FT_EEPROM_WRITE_FAILED:
                    retString = "EEPROM write failed";
                    break;
                case FTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE:
                    retString = "Failed to write device";
                    break;
                case FTDI.FT_STATUS.FT_INSUFFICIENT_RESOURCES:
                    retString = "Insufficient resoutces";
                    break;
                case FTDI.FT_STATUS.FT_INVALID_ARGS:
                    retString = "Invalid ARGs";
                    break;
                case FTDI.FT_STATUS.FT_INVALID_BAUD_RATE:
                    retString = "invalid baud rate";
                    break;
                case FTDI.FT_STATUS.FT_INVALID_HANDLE:
                    retString = "Invalid handle";
                    break;
                case FTDI.FT_STATUS.FT_INVALID_PARAMETER:
                    retString = "Invalid parameter";
                    break;
                case FTDI.FT_STATUS.FT_IO_ERROR:
                    retString = "IO error";
                    break;
                case FTDI.FT_STATUS.FT_OK:
                    retString = "OK";
                    break;
                case FTDI.FT_STATUS.FT_OTHER_ERROR:
                    retString = "Not defined error";
                    break;
            }
            return retString;
        }

        /// <summary>
        /// Read-only view of the message set by the init methods.
        /// </summary>
        public static string LastError
        {
            get { return _lastError; }
        }

        /// <summary>
        /// Holds one FTDI object, created by an open call, for its whole life. Every per-device
        /// method reaches the driver through FTDIDevice.
        /// </summary>
        public class NETDeviceHandle
        {
            private readonly FTDI _ftdi;

            public NETDeviceHandle(FTDI ftdi)
            {
                _ftdi = ftdi;
            }

            public FTDI FTDIDevice
            {
                get { return _ftdi; }
            }
        }

        /// <summary>
        /// Sequential layout with Pack = 1 and fixed-size arrays gives the struct a flat layout for
        /// marshalling. The values come from FT_NET_GetDeviceInfoList.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FT_DEVICE_LIST_INFO_NODE
        {
            public uint Flags;
            public uint Type;
            public uint ID;
            public uint LocId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] SerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public char[] Description;
            public IntPtr ftHandle;
        }
    }

    /// <summary>
    /// Numeric values are fixed explicitly and no member has the value 19, so the sequence jumps
    /// from 18 to 20.
    /// </summary>
    public enum FtcStatus
    {
        FTC_SUCCESS = 0,
        FTC_INVALID_HANDLE = 1,
        FTC_DEVICE_NOT_FOUND = 2,
        FTC_DEVICE_NOT_OPENED = 3,
        FTC_IO_ERROR = 4,
        FTC_INSUFFICIENT_RESOURCES = 5,
        FTC_INVALID_PARAMETER = 6,
        FTC_INVALID_BAUD_RATE = 7,
        FTC_DEVICE_NOT_OPENED_FOR_ERASE = 8,
        FTC_DEVICE_NOT_OPENED_FOR_WRITE = 9,
        FTC_FAILED_TO_WRITE_DEVICE = 10,
        FTC_EEPROM_READ_FAILED = 11,
        FTC_EEPROM_WRITE_FAILED = 12,
        FTC_EEPROM_ERASE_FAILED = 13,
        FTC_EEPROM_NOT_PRESENT = 14,
        FTC_EEPROM_NOT_PROGRAMMED = 15,
        FTC_INVALID_ARGS = 16,
        FTC_NOT_SUPPORTED = 17,
        FTC_OTHER_ERROR = 18,
        FTC_FAILED_TO_COMPLETE_COMMAND = 20,
        FTC_FAILED_TO_SYNCHRONIZE_DEVICE_MPSSE = 21,
        FTC_INVALID_DEVICE_NAME_INDEX = 22,
        FTC_NULL_DEVICE_NAME_BUFFER_POINTER = 23,
        FTC_DEVICE_NAME_BUFFER_TOO_SMALL = 24,
        FTC_INVALID_DEVICE_NAME = 25,
        FTC_INVALID_LOCATION_ID = 26,
        FTC_DEVICE_IN_USE = 27,
        FTC_TOO_MANY_DEVICES = 28,
        FTC_INVALID_FREQUENCY_VALUE = 29,
        FTC_NULL_INPUT_OUTPUT_BUFFER_POINTER = 30,
        FTC_INVALID_NUMBER_BITS = 31,
        FTC_NULL_WRITE_DATA_BUFFER_POINTER = 32,
        FTC_INVALID_NUMBER_BYTES = 33,
        FTC_NUMBER_BYTES_TOO_SMALL = 34,
        FTC_INVALID_TAP_CONTROLLER_STATE = 35,
        FTC_NULL_READ_DATA_BUFFER_POINTER = 36,
        FTC_NULL_DLL_VERSION_BUFFER_POINTER = 37,
        FTC_DLL_VERSION_BUFFER_TOO_SMALL = 38,
        FTC_NULL_LANGUAGE_CODE_BUFFER_POINTER = 39,
        FTC_NULL_ERROR_MESSAGE_BUFFER_POINTER = 40,
        FTC_ERROR_MESSAGE_BUFFER_TOO_SMALL = 41,
        FTC_INVALID_LANGUAGE_CODE = 42,
        FTC_INVALID_STATUS_CODE = 43
    }
}
