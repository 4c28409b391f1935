/*
 * Exposes the native FTCJTAG.dll JTAG functions to managed code. Each public wrapper converts
 * managed arguments (handles, byte arrays, Register and TAP state enums) into native form, calls
 * the import inside one static lock, and casts the returned uint to FTC_STATUS. Data buffers are
 * copied into and out of unmanaged memory allocated for each call. Many operations come in two
 * forms: one returns FTC_STATUS, and a convenience overload throws through ThrowExceptionIfNeeded.
 * UpdateFpgaCode builds on these wrappers: the nested FpgaCodeUpdateWrapper finds and opens a
 * device by name, resets its TAP, replays the SIR, SDR and RUNTEST lines of an SVF file as JTAG
 * writes, reads and clock pulses, and then closes the device.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using log4net;
using System.Collections;

namespace FtcDrivers.Wrappers
{
    [Serializable]
    public static class FtcJtagWrapper
    {
        #region JTAG Structures, constants and enums

        /// <summary>
        /// Character limits for the text buffers the native library fills; the convenience
        /// overloads below ask for 200-byte buffers for device names and error messages.
        /// </summary>
        public const int MAX_NUM_DEVICE_NAME_CHARS = 100;
        public const int MAX_NUM_DLL_VERSION_CHARS = 10;
        public const int MAX_NUM_ERROR_MESSAGE_CHARS = 100;
        public const int MAX_READ_DATA_BYTES_BUFFER_SIZE = 65536;
        public const int MAX_WRITE_DATA_BYTES_BUFFER_SIZE = 65536;
        /// <summary>
        /// Size of both the unmanaged and the managed read buffers in JTAG_Read and JTAG_WriteRead,
        /// and the base of their bit limit: 65536 * 8 = 524288 bits.
        /// </summary>
        public const int READ_DATA_BUFFER_SIZE = 65536;
        /// <summary>
        /// 32768 * 4 - 1 is 131071 bytes; JTAG_ExecuteCmdSequence allocates this much unmanaged
        /// memory and never copies more than this back.
        /// </summary>
        public const int READ_CMDS_DATA_BUFFER_SIZE = 32768 * 4 - 1;
        public const int WRITE_DATA_BUFFER_SIZE = 65536;

        /// <summary>
        /// Integer copies of the TAP_CONTROLLER_STATE values; the wrappers take the enum and cast
        /// it to uint for the native call.
        /// </summary>
        public const int TEST_LOGIC_STATE = 1;
        public const int RUN_TEST_IDLE_STATE = 2;
        public const int PAUSE_TEST_DATA_REGISTER_STATE = 3;
        public const int PAUSE_INSTRUCTION_REGISTER_STATE = 4;
        public const int SHIFT_TEST_DATA_REGISTER_STATE = 5;
        public const int SHIFT_INSTRUCTION_REGISTER_STATE = 6;


        /// <summary>
        /// Direction and level for four GPIO pins, passed by ref to the native JTAG_SetGPIOs; the
        /// field order is the memory layout the library reads, so fields must not be reordered or
        /// removed. FpgaCodeUpdateWrapper writes true into an InputOutputState field to make that
        /// pin an output.
        /// </summary>
        public struct FTC_INPUT_OUTPUT_PINS {
	        public bool    bPin1InputOutputState;   
	        public bool    bPin1LowHighState;    
	        public bool    bPin2InputOutputState;    
	        public bool    bPin2LowHighState;    
	        public bool    bPin3InputOutputState;    
	        public bool    bPin3LowHighState;    
	        public bool    bPin4InputOutputState;    
	        public bool    bPin4LowHighState; 
        }


        /// <summary>
        /// Four pin levels that the native JTAG_GetGPIOs writes through a ref argument; the same
        /// layout rule applies as for FTC_INPUT_OUTPUT_PINS.
        /// </summary>
        public struct FTC_LOW_HIGH_PINS {

            /*
             * ^          HIGH
             * |------|-----|-----|-----|
             *        | bit | bit | bit |
             *        |  4  |  5  |  6  | 
             *        |  0  |  0  |  1  |
             *        |-----|-----|-----|
             *        |     |     |     | 
             *  LOW   |  0  |  0  |  1  |
             *        |-----|-----|-----|
             *        | bit | bit | bit |
             *        |  0  |  1  |  2  | 
             *        |  0  |  0  |  1  |
             *        |-----|-----|-----|
             *        0     0     0     0 .......
             *        -------TIME---------->  
             */
            public bool    bPin1LowHighState;    
	        public bool    bPin2LowHighState;    
	        public bool    bPin3LowHighState;    
	        public bool    bPin4LowHighState; 
        }

        /// <summary>
        /// Status codes returned by the native calls; UintToFtcStatus casts the raw uint straight
        /// into this enum, so each value must equal the library's code, and a code not listed here
        /// still comes through as an unnamed enum value.
        /// </summary>
        public enum FTC_STATUS
        {
            FTC_SUCCESS = 0,
            FTC_INVALID_HANDLE = 1,
            FTC_DEVICE_NOT_FOUND = 2,
            FTC_DEVICE_NOT_OPENED = 3,
            FTC_IO_ERROR = 4,
            FTC_INSUFFICIENT_RESOURCES = 5,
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

        /// <summary>
        /// Selects the JTAG register to shift; each wrapper maps INSTRUCTION to true and any other
        /// value to false for the native bInstructionTestData flag.
        /// </summary>
        public enum Register
        {
            INSTRUCTION = 0,
            TESTDATA = 1
        }

        /// <summary>
        /// TAP state that a shift operation asks the controller to end in; it is cast to uint for
        /// the import, so these numbers must match the library's.
        /// </summary>
        public enum TAP_CONTROLLER_STATE
        {
            TEST_LOGIC_STATE = 1,
            RUN_TEST_IDLE_STATE = 2,
            PAUSE_TEST_DATA_REGISTER_STATE = 3,
            PAUSE_INSTRUCTION_REGISTER_STATE = 4,
            SHIFT_TEST_DATA_REGISTER_STATE = 5,
            SHIFT_INSTRUCTION_REGISTER_STATE = 6
        }


        #endregion

        #region Public Methods
        /// <summary>
        /// One lock shared by every wrapper, so native calls from different threads never overlap;
        /// it is held only for a single call, so a series such as AddDeviceWriteCmd followed by
        /// ExecuteCmdSequence can interleave with other threads' calls.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Logger keyed to FtcUsbWrapper's type, so messages from this class appear under that
        /// logger name.
        /// </summary>
        private static ILog _logger = LogManager.GetLogger(typeof(FtcUsbWrapper));

        /// <summary>
        /// Gets the number of devices connected to the system
        /// </summary>
        public static FTC_STATUS JTAG_GetNumDevices(out uint numDevices)
        {
            // The raw status is returned without checking; callers that want an exception use the
            // parameterless overload below.
            lock (_locker)
            {
                return UintToFtcStatus(JTAG_GetNumDevices_(out numDevices)); 
            }
        }

        
        /// <summary>
        /// Gets the number of devices connected to the system
        /// </summary>
        public static uint JTAG_GetNumDevices() 
        {
            // Throwing form: any status other than FTC_SUCCESS becomes an exception, so a returned
            // value always comes from a successful call.
            uint numDevices = 0;
            FTC_STATUS status = JTAG_GetNumDevices(out numDevices);
            ThrowExceptionIfNeeded(status);

            return numDevices;
        }

        /// <summary>
        /// Returns a unique string that describes the specified device.
        /// Also the locationID of the device can be retrieved
        /// </summary>
        public static FTC_STATUS JTAG_GetDeviceNameLocID(uint deviceNameIndex, out string deviceName, uint bufferSize, out uint locationID)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            locationID = 0;
            deviceName = null;
            IntPtr deviceNameBuffer = IntPtr.Zero;
            try
            {
                // The same bufferSize is passed to the native call, which gives the library the
                // buffer's limit; the text is read back as ANSI up to the first NUL byte.
                deviceNameBuffer = Marshal.AllocHGlobal((int)bufferSize);
                lock (_locker)
                {
                    status = UintToFtcStatus(JTAG_GetDeviceNameLocID_(deviceNameIndex, deviceNameBuffer, bufferSize, out locationID));
                }
                // Read back even when the status is not FTC_SUCCESS, so callers should check the
                // returned status before trusting deviceName.
                deviceName = Marshal.PtrToStringAnsi(deviceNameBuffer);
            }
            catch (Exception ex)
            {
                // Failures in allocation, the import or string conversion are logged and rethrown
                // wrapped, with the original as InnerException; the finally block still frees the
                // buffer.
                _logger.Error("Error in FtcJtagWrapper.JTAG_GetDeviceNameLocID", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_GetDeviceNameLocID", ex);
            }
            finally
            {
                // Runs on every path; deviceNameBuffer starts as IntPtr.Zero, so a failed
                // allocation reaches this point with nothing allocated.
                Marshal.FreeHGlobal(deviceNameBuffer);
            }
            return status;
        }

        public static void JTAG_GetDeviceNameLocID(uint deviceNameIndex, out string deviceName, out uint locationID)
        {
            // Uses a 200-byte name buffer, twice MAX_NUM_DEVICE_NAME_CHARS.
            FTC_STATUS status = JTAG_GetDeviceNameLocID(deviceNameIndex, out deviceName , 200, out locationID);
            ThrowExceptionIfNeeded(status);
        }

        /// <summary>
        /// Opens the device and returns a handle which must be used to access the device
        /// </summary>
        public static FTC_STATUS JTAG_Open(out DeviceHandle ftHandle)
        {
            // Starts at 0 so that a call that never writes the handle is caught by the zero check
            // below.
            uint deviceHandlerValue = 0;
            FTC_STATUS status;
            lock (_locker)
            {
                status = UintToFtcStatus(JTAG_Open_(out deviceHandlerValue));
            }
            // In case of ERROR, deviceHandlerValue it should be equal to zero
            if (deviceHandlerValue == 0)
            {
                // The zero-handle check runs before the status is examined, so a zero handle
                // throws even from this status-returning overload, and a non-zero handle is
                // wrapped whatever the status says.
                throw new Exception("[Programmer: Error in FtcJtagWrapper.JTAG_Open(), device handler == 0 ]");
            }
            // DeviceHandle only stores the raw uint; later calls pass it back through
            // GetValueOfDeviceHandlerAddress.
            ftHandle = new DeviceHandle(deviceHandlerValue);
            return status;
        }
        
        public static DeviceHandle JTAG_Open()
        {
            DeviceHandle ftHandle = null;
            // Both kinds of failure throw here: a zero handle inside JTAG_Open, and a non-success
            // status through ThrowExceptionIfNeeded.
            FTC_STATUS status = JTAG_Open(out ftHandle);
            ThrowExceptionIfNeeded(status);
            return ftHandle;
        }

        /// <summary>
        /// Opens the specified device by device name and location ID and returns a handle which must be used to access the device
        /// </summary>
        public static FTC_STATUS JTAG_OpenEx(string DeviceName, uint LocationID, out DeviceHandle ftHandle)
        {
            uint deviceHandlerValue = 0;
            FTC_STATUS status;
            lock (_locker)
            {
                // DeviceName is marshalled as an ANSI string by the import's defaults; IsPrepared
                // passes the name and location that JTAG_GetDeviceNameLocID returned for the
                // matching index.
                status = UintToFtcStatus(JTAG_OpenEx_(DeviceName, LocationID, out deviceHandlerValue));
            }

            // In case of ERROR, deviceHandlerValue it should be equal to zero
            if (deviceHandlerValue == 0)
            {
                // Same zero-handle rule as JTAG_Open; the message covers opening a device that is
                // already open, and cabling or power problems.
                throw new Exception("[Programmer: Error in FtcJtagWrapper.JTAG_OpenEx(), device handler == 0. Probably you try to Open again the same device (by 'DeviceName and LocationID') , but it is opened already. Maybe you didn't close it] " + "\n\n[User: " + "\n\n(1) May be you have not identical FTDI ports names " + "\n\n(2) Check if the devices connected properly to your computer and have power on]");
            }
            
            ftHandle = new  DeviceHandle(deviceHandlerValue);
            return status;
        }

        public static DeviceHandle JTAG_OpenEx(string DeviceName, uint LocationID) 
        {
            DeviceHandle ftHandle = null;
            FTC_STATUS status = JTAG_OpenEx(DeviceName, LocationID, out ftHandle);
            ThrowExceptionIfNeeded(status);
            return ftHandle;
        }
        
        /// <summary>
        /// Closes the handle of an opened device
        /// </summary>
        public static FTC_STATUS JTAG_Close(DeviceHandle ftHandle)
        {
            lock (_locker)
            {
                // Passes the stored raw value; the DeviceHandle object is not changed, so it still
                // holds the same number after closing.
                return UintToFtcStatus(JTAG_Close_(ftHandle.GetValueOfDeviceHandlerAddress()));
            }
        }

        /// <summary>
        /// Initializes the device setting the clock divisor
        /// </summary>
        public static FTC_STATUS JTAG_InitDevice(DeviceHandle ftHandle, uint clockDivisor)
        {
            lock (_locker)
            {
                // clockDivisor goes to the native library unchanged; FpgaCodeUpdateWrapper passes
                // 0.
                uint deviceHandlerValue = ftHandle.GetValueOfDeviceHandlerAddress();

                return UintToFtcStatus(JTAG_InitDevice_(deviceHandlerValue, clockDivisor));
            }
        }
        
        /// <summary>
        /// Throwing overload; it differs from the status form only in parameter order (uint first,
        /// then DeviceHandle), which is what lets both signatures exist.
        /// </summary>
        public static void JTAG_InitDevice(uint clockDivisor, DeviceHandle ftHandle) 
        {
            FTC_STATUS status = JTAG_InitDevice(ftHandle, clockDivisor);
            ThrowExceptionIfNeeded(status);
        }
        /// <summary>
        /// Sets the device clock divisor
        /// </summary>
        public static FTC_STATUS JTAG_SetClock(DeviceHandle ftHandle, uint clockDivisor, out uint clockFrequencyHz)
        {
            lock (_locker)
            {
                uint deviceHandlerValue = ftHandle.GetValueOfDeviceHandlerAddress();

                // The library fills clockFrequencyHz with the frequency for this divisor.
                return UintToFtcStatus(JTAG_SetClock_(deviceHandlerValue, clockDivisor, out clockFrequencyHz));
            }
        }


        /// <summary>
        /// Throwing overload, also with swapped parameter order; it returns the frequency only
        /// after a successful call.
        /// </summary>
        public static uint JTAG_SetClock(uint clockDivisor, DeviceHandle ftHandle)
        {
            uint clockFrequencyHz = 0;

            FTC_STATUS Err = JTAG_SetClock(ftHandle, clockDivisor, out clockFrequencyHz);
            ThrowExceptionIfNeeded(Err);
            return clockFrequencyHz;
        }

        /// <summary>
        /// Shifts numBitsToRead bits out of the chosen register and returns them in a 65536-byte
        /// array whatever the count; only the first lpNumBytesReturned bytes are filled and the
        /// rest stay zero.
        /// </summary>
        public static FTC_STATUS JTAG_Read(DeviceHandle ftHandle,
            Register instructionTestData,
            uint numBitsToRead,
            out byte[] ReadDataBuffer,
            out uint lpNumBytesReturned, TAP_CONTROLLER_STATE tapControllerState)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            lpNumBytesReturned = 0;
            ReadDataBuffer = null;
            
            try
            {
                //From the UM10402_2:
                //The number of bits to be read from the device. 
                //The maximum number of bits that can be read is 65536 * 8 (524288 bits) in a single transaction.
                if (numBitsToRead > (uint)READ_DATA_BUFFER_SIZE * 8)
                {
                    // Rejected before any allocation: for example, 524289 bits returns
                    // FTC_INVALID_NUMBER_BITS with ReadDataBuffer still null, while 524288 bits
                    // passes. A count of zero bits is not rejected here.
                    return FTC_STATUS.FTC_INVALID_NUMBER_BITS;
                }

                // Always the full 65536 bytes, enough for the largest read the check above allows.
                IntPtr ReadDataBufferIntPtr = Marshal.AllocHGlobal(READ_DATA_BUFFER_SIZE);

                bool bInstructionTestData;
                // INSTRUCTION selects the instruction register (true); any other Register value,
                // TESTDATA included, selects the data register.
                if (instructionTestData == Register.INSTRUCTION)
                {
                    bInstructionTestData = true;
                }
                else
                {
                    bInstructionTestData = false;
                }

                    lock (_locker)
                    {
                        status = UintToFtcStatus(
                        JTAG_Read_(ftHandle.GetValueOfDeviceHandlerAddress(),
                                    bInstructionTestData,
                                    numBitsToRead,
                                    ReadDataBufferIntPtr,
                                    out lpNumBytesReturned,
                                    (uint)tapControllerState));
                    }

                    // Allocated even when the status reports failure, so on a non-success status
                    // callers get a zero-filled array rather than null.
                    ReadDataBuffer = new byte[READ_DATA_BUFFER_SIZE];

                        // Both bounds apply: lpNumBytesReturned comes from native code, and the
                        // second test stops the copy at the 65536-byte allocation if the count is
                        // larger. For example, a 12-bit read that returns 2 bytes copies indices 0
                        // and 1.
                        for (int i = 0; i < lpNumBytesReturned && i < READ_DATA_BUFFER_SIZE; i++)
                        {
                            ReadDataBuffer[i] = Marshal.ReadByte(ReadDataBufferIntPtr, i);
                        }

                    // The unmanaged buffer lives only for this call and is freed once its bytes
                    // are copied.
                    Marshal.FreeHGlobal(ReadDataBufferIntPtr);  
                
            }
            catch (Exception ex)
            {
                // Exceptions from allocation, marshalling or the import are logged and rethrown
                // wrapped; statuses the library reports are returned, not thrown.
                _logger.Error("Error in FtcJtagWrapper.JTAG_Read", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_Read", ex);
            }
            return status;
        }


        /// <summary>
        /// Copies the first NumBytesToWrite bytes of WriteDataBuffer into unmanaged memory and
        /// shifts NumBitsToWrite of those bits into the chosen register, leaving the TAP in
        /// TapControllerState. WriteDataBuffer is passed by ref but is never replaced or modified.
        /// </summary>
        public static FTC_STATUS JTAG_Write(DeviceHandle ftHandle, 
            Register bInstructionTestData, 
            uint NumBitsToWrite,
            ref byte[] WriteDataBuffer,
            uint NumBytesToWrite, 
            TAP_CONTROLLER_STATE TapControllerState)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;

            try
            {
                bool bInstructionOrData;
                if (bInstructionTestData == Register.INSTRUCTION)
                {
                    bInstructionOrData = true;
                }
                else
                {
                    bInstructionOrData = false;
                }
                // Size checks run before allocation, so a bad count returns a status without
                // touching unmanaged memory; see CheckWriteSizes for the rules.
                FTC_STATUS sizeStatus = CheckWriteSizes(NumBitsToWrite, WriteDataBuffer, NumBytesToWrite);
                if (sizeStatus != FTC_STATUS.FTC_SUCCESS)
                {
                    return sizeStatus;
                }
                // Sized to exactly NumBytesToWrite; CheckWriteSizes has already ensured the
                // managed array holds at least that many bytes, so the copy loop stays in range.
                IntPtr WriteDataBufferIntPtr = Marshal.AllocHGlobal( (int)NumBytesToWrite);
                    for (int i = 0; i < NumBytesToWrite; i++)
                    {
                        Marshal.WriteByte(WriteDataBufferIntPtr, i, WriteDataBuffer[i]);
                    }
                
                lock (_locker)
                {
                    // NumBitsToWrite can be less than NumBytesToWrite * 8; SIR_TRST_idle, for
                    // example, sends 10 bits in 2 bytes.
                    status = UintToFtcStatus(JTAG_Write_(ftHandle.GetValueOfDeviceHandlerAddress(), bInstructionOrData, NumBitsToWrite, WriteDataBufferIntPtr, NumBytesToWrite, (uint)TapControllerState));
                }

                Marshal.FreeHGlobal(WriteDataBufferIntPtr);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_Write", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_Write", ex);
            }
            return status;
        }

        /// <summary>
        /// Shifts bits in and out in one call: the write side follows JTAG_Write's size rules, and
        /// the read side follows JTAG_Read's 524288-bit limit and 65536-byte result array.
        /// </summary>
        public static FTC_STATUS JTAG_WriteRead(DeviceHandle ftHandle, Register bInstructionTestData, uint NumBitsToWriteRead,
                                                ref byte[] writeDataBuffer, uint numBytesToWrite,
                                                out byte[] ReadDataBuffer,
                                                out uint lpNumBytesReturned, TAP_CONTROLLER_STATE TapControllerState)
        {
            try
            {
                FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;

                bool bInstructionOrData;
                if (bInstructionTestData == Register.INSTRUCTION)
                {
                    bInstructionOrData = true;
                }
                else
                {
                    bInstructionOrData = false;
                }
                //From the UM10402_2:
                //The maximum number of bits that can be written and read back is 65536 * 8 (524288 bits) in a single transaction.
                ReadDataBuffer = null;
                lpNumBytesReturned = 0;
                // The bit limit is checked first and the write sizes second; either failure
                // returns before any allocation, with ReadDataBuffer still null.
                if (NumBitsToWriteRead > (uint)READ_DATA_BUFFER_SIZE * 8)
                {
                    return FTC_STATUS.FTC_INVALID_NUMBER_BITS;
                }
                status = CheckWriteSizes(NumBitsToWriteRead, writeDataBuffer, numBytesToWrite);
                if (status != FTC_STATUS.FTC_SUCCESS)
                {
                    return status;
                }
                IntPtr WriteDataBufferIntPtr = Marshal.AllocHGlobal((int)numBytesToWrite);
                    for (int i = 0; i < numBytesToWrite; i++)
                    {
                        Marshal.WriteByte(WriteDataBufferIntPtr, i, writeDataBuffer[i]);
                    }

                // The read buffer is separate from the write buffer and is always 65536 bytes, as
                // in JTAG_Read.
                IntPtr ReadDataBufferIntPtr = Marshal.AllocHGlobal(READ_DATA_BUFFER_SIZE);
                lock (_locker)
                {
                    status = UintToFtcStatus(JTAG_WriteRead_(ftHandle.GetValueOfDeviceHandlerAddress(), bInstructionOrData, NumBitsToWriteRead, WriteDataBufferIntPtr, numBytesToWrite, ReadDataBufferIntPtr, out lpNumBytesReturned, (uint)TapControllerState));
                }
                
                // Always 65536 bytes long; SDR compares only its first numBytes entries.
                ReadDataBuffer = new byte[READ_DATA_BUFFER_SIZE];

                    for (int i = 0; i < lpNumBytesReturned && i < READ_DATA_BUFFER_SIZE; i++)
                    {
                        ReadDataBuffer[i] = Marshal.ReadByte(ReadDataBufferIntPtr, i);
                    }

                // Both unmanaged buffers are freed only after the read bytes are in managed
                // memory.
                Marshal.FreeHGlobal(WriteDataBufferIntPtr);
                Marshal.FreeHGlobal(ReadDataBufferIntPtr);

                
                return status;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_WriteRead", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_WriteRead", ex);
            }
            
        }
        #endregion

        /// <summary>
        /// Gets the GPIO input data of the FT2232H.
        /// PIN ordering important: bits 0 to 3 refers to the 
        /// Low byte Input Output pins D0 to D3. Bits 4 to 7
        /// refers to the High byte Input Output pins C0 to C3.
        /// </summary>
        public static FTC_STATUS JTAG_GetGPIOs(DeviceHandle ftHandle,
                                                         bool bControlLowInputOutputPins,
                                                         ref FTC_LOW_HIGH_PINS pLowPinsInputData,
                                                         bool bControlHighInputOutputPins,
                                                         ref FTC_LOW_HIGH_PINS pHighPinsInputData)
        {
            lock (_locker)
            {
                // The structs are passed by ref, so the pin levels the library reports land
                // directly in the caller's variables.
                uint retVal = JTAG_GetGPIOs_(ftHandle.GetValueOfDeviceHandlerAddress(), bControlLowInputOutputPins,
                                             ref pLowPinsInputData, bControlHighInputOutputPins,
                                             ref pHighPinsInputData);
                return UintToFtcStatus(retVal);            
            }
        }
        /// Sets the specifed GPIO output data of the FT2232H.
        /// Notes:
        /// The input and output direction masks are both kept at 1 where an output is expected.
        /// The output state masks the same pins ON by retaining a value of 1 and OFF by clearing to a 0.
        /// This example enables pins C0 to C3 as a binary output, sets outputs C0, C1, C2 and C3 to logic 0,
        /// and maintains D0 to D3 as  binary inputs (which will send over data to JTAG_SetGPIOs).
        /// The example would make the LEDs blink.
        /// /////// \code
        ///  FTC_STATUS status = FTC_SUCCESS;
        ///     FTC_INPUT_OUTPUT_PINS pLowInputOutputPinsData;
        ///     FTC_INPUT_OUTPUT_PINS  pHighInputOutputPinsData;
        ///
        ///     pLowInputOutputPinsData.bPin1InputOutputState = 0;
        ///     pLowInputOutputPinsData.bPin1LowHighState = 0;
        ///     pLowInputOutputPinsData.bPin2InputOutputState = 0;
        ///     pLowInputOutputPinsData.bPin2LowHighState = 0;
        ///     pLowInputOutputPinsData.bPin3InputOutputState = 0;
        ///     pLowInputOutputPinsData.bPin3LowHighState = 0;
        ///     pLowInputOutputPinsData.bPin4InputOutputState = 0;
        ///     pLowInputOutputPinsData.bPin4LowHighState = 0;
        ///
        ///     pHighInputOutputPinsData.bPin1InputOutputState = 1;
        ///     pHighInputOutputPinsData.bPin1LowHighState = 0;
        ///     pHighInputOutputPinsData.bPin2InputOutputState = 1;
        ///     pHighInputOutputPinsData.bPin2LowHighState = 0;
        ///     pHighInputOutputPinsData.bPin3InputOutputState = 1;
        ///     pHighInputOutputPinsData.bPin3LowHighState = 0;
        ///     pHighInputOutputPinsData.bPin4InputOutputState = 1;
        ///     pHighInputOutputPinsData.bPin4LowHighState = 0;
        ///
        ///     status = JTAG_SetGPIOs(ftHandle, FALSE, pLowInputOutputPinsData, TRUE, pHighInputOutputPinsData);
        /// \endcode
        /// /////
        public static FTC_STATUS JTAG_SetGPIOs(DeviceHandle ftHandle,
                                                            bool bControlLowInputOutputPins,
                                                            FTC_INPUT_OUTPUT_PINS pLowInputOutputPinsData,
                                                            bool bControlHighInputOutputPins,
                                                            FTC_INPUT_OUTPUT_PINS pHighInputOutputPinsData)
        {
            lock (_locker)
            {
                // The structs arrive by value and are passed by ref to the import, so the native
                // call sees this method's copies and the caller's structs are never changed.
                // GpioOutput calls this with false for the low group and true for the high group.
                return UintToFtcStatus(JTAG_SetGPIOs_(ftHandle.GetValueOfDeviceHandlerAddress(), bControlLowInputOutputPins,
                                                     ref pLowInputOutputPinsData, bControlHighInputOutputPins,
                                                     ref pHighInputOutputPinsData));
            }
        }
    /// Generates the clock pulses.
    /// @param ftHandle DeviceHandle handler
    /// @param numClockPulses The number of clock pulses to produce in TCK
    /// @return ::FTC_STATUS 
    /// @remarks To be used to generate n clock cycles in run state to execute IR or DR instructions
    /// \code
    ///status = JTAG_GenerateClockPulses(ftHandle, 50000);
    /// /// \endcode
        public static FTC_STATUS JTAG_GenerateClockPulses(DeviceHandle ftHandle, uint numClockPulses)
        {
            // numClockPulses is passed through unchanged; RunTest passes the SVF cycle count
            // divided by 50.
            lock (_locker)
            {
                uint deviceHandlerValue = ftHandle.GetValueOfDeviceHandlerAddress();
                return UintToFtcStatus(JTAG_GenerateClockPulses_(deviceHandlerValue, numClockPulses));
            }
        }

        /// <summary>
        /// Same validation and buffer copying as JTAG_Write, but the native call adds the write to
        /// the command sequence that JTAG_ClearCmdSequence clears and JTAG_ExecuteCmdSequence runs.
        /// </summary>
        public static FTC_STATUS JTAG_AddDeviceWriteCmd(DeviceHandle ftHandle,
                                                         Register bInstructionTestData,
                                                         uint NumBitsToWrite,
                                                         ref byte[] WriteDataBuffer,
                                                         uint NumBytesToWrite,
                                                         TAP_CONTROLLER_STATE TapControllerState)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            try
            {
                bool bInstructionOrData;
                if (bInstructionTestData == Register.INSTRUCTION)
                {
                    bInstructionOrData = true;
                }
                else
                {
                    bInstructionOrData = false;
                }

                FTC_STATUS sizeStatus = CheckWriteSizes(NumBitsToWrite, WriteDataBuffer, NumBytesToWrite);
                if (sizeStatus != FTC_STATUS.FTC_SUCCESS)
                {
                    return sizeStatus;
                }

                // This buffer lives only until the native call returns; it is freed right after.
                IntPtr WriteDataBufferIntPtr = Marshal.AllocHGlobal((int)NumBytesToWrite);
                for (int i = 0; i < NumBytesToWrite; i++)
                {
                    Marshal.WriteByte(WriteDataBufferIntPtr, i, WriteDataBuffer[i]);
                }

                lock (_locker)
                {
                    status = UintToFtcStatus(JTAG_AddDeviceWriteCmd_(ftHandle.GetValueOfDeviceHandlerAddress(), bInstructionOrData, NumBitsToWrite, WriteDataBufferIntPtr, NumBytesToWrite, (uint)TapControllerState));
                }

                Marshal.FreeHGlobal(WriteDataBufferIntPtr);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_AddDeviceWriteCmd", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_AddDeviceWriteCmd", ex);
            }
            return status;
        }

        /// <summary>
        /// Has no size checks and no buffer: only the register and bit count are queued, and the
        /// bits read come back through JTAG_ExecuteCmdSequence. With no try/catch here, exceptions
        /// from the import, such as a missing DLL, propagate unwrapped.
        /// </summary>
        public static FTC_STATUS JTAG_AddDeviceReadCmd(DeviceHandle ftHandle,
                                                 Register bInstructionTestData,
                                                 uint NumBitsToRead,
                                                 TAP_CONTROLLER_STATE TapControllerState)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            bool bInstructionOrData;
            if (bInstructionTestData == Register.INSTRUCTION)
            {
                bInstructionOrData = true;
            }
            else
            {
                bInstructionOrData = false;
            }
            lock (_locker)
            {
                status = UintToFtcStatus(JTAG_AddDeviceReadCmd_(ftHandle.GetValueOfDeviceHandlerAddress(), bInstructionOrData, NumBitsToRead, (uint)TapControllerState));
            }
            return status;
        }

        /// Gets the JTAG clock frequency for a specified divisor.
        public static FTC_STATUS JTAG_GetClock(uint ClockDivisor, out uint lpClockFrequencyHz)
        {
            lock (_locker)
            {
                // Needs no device handle; it asks the library what frequency ClockDivisor would
                // give.
                return UintToFtcStatus(JTAG_GetClock_(ClockDivisor, out lpClockFrequencyHz));
            }
        }

        public static FTC_STATUS JTAG_GetDllVersion(out string DllVersion, uint BufferSize)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            DllVersion = null;
            try
            {
                // Sized from BufferSize, which the library is told as well, so it cannot write a
                // longer version than the buffer holds.
                IntPtr DllVersionBuffer = Marshal.AllocHGlobal((int)BufferSize);

                lock (_locker)
                {
                    status = UintToFtcStatus(JTAG_GetDllVersion_(DllVersionBuffer, BufferSize));
                }
                // Read back as ANSI up to the first NUL even on a non-success status, so callers
                // should check the returned status first.
                DllVersion = Marshal.PtrToStringAnsi(DllVersionBuffer);
                Marshal.FreeHGlobal(DllVersionBuffer);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_GetDllVersion", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_GetDllVersion", ex);
            }
            return status;
        }

        public static FTC_STATUS JTAG_ClearCmdSequence()
        {
            /* Clears the in-memory command sequence buffer. */
            lock (_locker)
            {
                // Takes no device handle, unlike the Add and Execute wrappers that build and run
                // the sequence.
                return UintToFtcStatus(JTAG_ClearCmdSequence_());
            }
        }


        /// <summary>
        /// Executes the currently built command sequence.
        /// </summary>
        public static FTC_STATUS JTAG_ExecuteCmdSequence(DeviceHandle ftHandle,
                                                                   out byte[] ReadCmdSequenceDataBuffer,
                                                                   out uint lpNumBytesReturned)
        {
            FTC_STATUS status = FTC_STATUS.FTC_SUCCESS;
            lpNumBytesReturned = 0;
            ReadCmdSequenceDataBuffer = null;
            try
            {
                // 131071 bytes are reserved for whatever the queued read commands return.
                IntPtr ReadCmdSequenceDataBufferIntPtr = Marshal.AllocHGlobal(READ_CMDS_DATA_BUFFER_SIZE);

                lock (_locker)
                {
                    status = UintToFtcStatus(JTAG_ExecuteCmdSequence_(ftHandle.GetValueOfDeviceHandlerAddress(), ReadCmdSequenceDataBufferIntPtr, out lpNumBytesReturned));
                }
                // Unlike JTAG_Read, the managed array is trimmed to the byte count: 5 bytes
                // returned gives a 5-byte array, and a count above 131071 is clamped to 131071 so
                // the copy never runs past the allocation.
                ReadCmdSequenceDataBuffer = new byte[Math.Min(lpNumBytesReturned, (uint)READ_CMDS_DATA_BUFFER_SIZE)];
                for (int i = 0; i < ReadCmdSequenceDataBuffer.Length; i++)
                {
                    ReadCmdSequenceDataBuffer[i] = Marshal.ReadByte(ReadCmdSequenceDataBufferIntPtr, i);
                }
                Marshal.FreeHGlobal(ReadCmdSequenceDataBufferIntPtr);

            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_ExecuteCmdSequence", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_ExecuteCmdSequence", ex);
            }
            return status;
        }
        /// <summary>
        /// Asks the library for the text of a status code in lpLanguage; the message is read back
        /// and the buffer is freed in finally. The returned status belongs to this lookup, not to
        /// the code being described.
        /// </summary>
        public static FTC_STATUS JTAG_GetErrorCodeString(string lpLanguage,
                                                                     FTC_STATUS status,
                                                                     out string errorMessageBuffer,
                                                                     uint bufferSize)
        {
            errorMessageBuffer = String.Empty;
            uint error = 0;
            IntPtr errorMessageIntPtr = IntPtr.Zero;
            try
            {
                errorMessageIntPtr = Marshal.AllocHGlobal((int)bufferSize);
                lock (_locker)
                {
                    // The library's result is kept in error and converted after the finally block,
                    // and errorMessageBuffer is read back whatever that result is.
                    error = JTAG_GetErrorCodeString_(lpLanguage, (uint)status, errorMessageIntPtr, bufferSize);
                }
                errorMessageBuffer = Marshal.PtrToStringAnsi(errorMessageIntPtr);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in FtcJtagWrapper.JTAG_GetDeviceNameLocID", ex);
                throw new Exception("In FtcJtagWrapper.JTAG_GetDeviceNameLocID", ex);
            }
            finally
            {
                Marshal.FreeHGlobal(errorMessageIntPtr);
            }

            return UintToFtcStatus(error);
        }

        public static string JTAG_GetErrorCodeString(FTC_STATUS status)
        {
            string result = String.Empty;
            // Uses language code "EN" and a 200-byte buffer; a failed lookup appends a note to the
            // returned text instead of throwing.
            FTC_STATUS err = JTAG_GetErrorCodeString("EN", status, out result, 200);
            if (err != FTC_STATUS.FTC_SUCCESS)
            {
                result += " Also was error in the JTAG_GetErrorCodeString(FtcStatus status) function. ";
            }

            return result;
        }

        #region D2xx DLL import
        #region JTAG
        /// <summary>
        /// Each import names FTCJTAG.dll literally and returns the raw status as uint; by the
        /// default DllImport rules, bool parameters marshal as 4-byte Win32 BOOL and strings as
        /// ANSI.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetNumDevices")]
        private static extern uint JTAG_GetNumDevices_(out uint numDevices);

        /// <summary>
        /// DeviceName is a caller-allocated buffer of BufferSize bytes; the wrapper owns and frees
        /// it.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetDeviceNameLocID")]
        private static extern uint JTAG_GetDeviceNameLocID_(UInt32 DeviceNameIndex, IntPtr DeviceName, UInt32 BufferSize, out UInt32 lpLocationID);

        /// <summary>
        /// The handle travels as a 32-bit uint in both directions.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_Open")]
        private static extern uint JTAG_Open_(out uint ftHandle);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_OpenEx")]
        private static extern uint JTAG_OpenEx_(string DeviceName, UInt32 LocationID, out uint ftHandle);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_Close")]
        private static extern uint JTAG_Close_(uint ftHandle);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_InitDevice")]
        private static extern uint JTAG_InitDevice_(uint ftHandle, uint ClockDivisor);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_SetClock")]
        private static extern uint JTAG_SetClock_(uint ftHandle, UInt32 clockDivisor, out UInt32 clockFrequencyHz);
        
        /// <summary>
        /// ReadDataBuffer must point to enough memory for the bits requested; the wrappers always
        /// pass 65536 bytes.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_Read")]
        private static extern uint JTAG_Read_(
            uint ftHandle,
            bool bInstructionTestData,
            uint NumBitsToRead,
            IntPtr ReadDataBuffer,
            out uint lpNumBytesReturned, uint TapControllerState);
        
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_Write")]
        private static extern uint JTAG_Write_(
            uint ftHandle, 
            bool bInstructionTestData, 
            UInt32 NumBitsToWrite, 
            IntPtr WriteDataBuffer, 
            uint NumBytesToWrite, 
            uint TapControllerState);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_WriteRead")]
        private static extern uint JTAG_WriteRead_(
            uint ftHandle, 
            bool bInstructionTestData, 
            uint numBitsToWriteRead, 
            IntPtr WriteDataBuffer, 
            uint NumBytesToWrite, 
            IntPtr ReadDataBuffer,
            out uint lpNumBytesReturned, uint TapControllerState);

        /// <summary>
        /// The ref structs let the library write pin levels into managed storage during the call.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetGPIOs")]
        private static extern uint JTAG_GetGPIOs_(uint ftHandle, 
                                                              bool bControlLowInputOutputPins,
                                                              ref FTC_LOW_HIGH_PINS pLowPinsInputData,
                                                              bool bControlHighInputOutputPins,
                                                              ref FTC_LOW_HIGH_PINS pHighPinsInputData);
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_SetGPIOs")]
        private static extern uint JTAG_SetGPIOs_(uint ftHandle, 
                                                              bool bControlLowInputOutputPins,
                                                              ref FTC_INPUT_OUTPUT_PINS pLowInputOutputPinsData,
                                                              bool bControlHighInputOutputPins,
                                                              ref FTC_INPUT_OUTPUT_PINS pHighInputOutputPinsData);


        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GenerateClockPulses")]
        private static extern uint JTAG_GenerateClockPulses_(uint ftHandle, uint numClockPulses);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_AddDeviceWriteCmd")]
        private static extern uint JTAG_AddDeviceWriteCmd_(
            uint ftHandle, 
            bool bInstructionTestData, 
            UInt32 NumBitsToWrite, 
            IntPtr WriteDataBuffer, 
            uint NumBytesToWrite, 
            uint TapControllerState);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_AddDeviceReadCmd")]
        private static extern uint JTAG_AddDeviceReadCmd_(uint ftHandle, 
                                                                      bool bInstructionTestData, 
                                                                      UInt32 NumBitsToRead, 
                                                                      uint TapControllerState);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetClock")]
        private static extern uint JTAG_GetClock_(
            UInt32 ClockDivisor,
            out UInt32 lpClockFrequencyHz);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetDllVersion")]
        private static extern uint JTAG_GetDllVersion_(IntPtr DllVersion, uint BufferSize);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_ClearCmdSequence")]
        private static extern uint JTAG_ClearCmdSequence_();

        /// <summary>
        /// The read buffer is caller-allocated; JTAG_ExecuteCmdSequence passes 131071 bytes.
        /// </summary>
        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_ExecuteCmdSequence")]
        private static extern uint JTAG_ExecuteCmdSequence_(
            uint ftHandle, 
            IntPtr ReadCmdSequenceDataBuffer,
            out uint lpNumBytesReturned);

        [DllImport("FTCJTAG.dll", EntryPoint = "JTAG_GetErrorCodeString")]
        private static extern uint JTAG_GetErrorCodeString_(string lpLanguage, uint statusCode, IntPtr errorMessageBuffer, uint dwBufferSize);
        #endregion
        #endregion
        #region Private Methods

        /// <summary>
        /// Plain cast with no range check: 43 becomes FTC_INVALID_STATUS_CODE, while an unlisted
        /// value such as 6 becomes an FTC_STATUS that prints as 6.
        /// </summary>
        private static FTC_STATUS UintToFtcStatus(uint ftStatus)
        {
            return (FTC_STATUS)ftStatus;
        }

        /// <summary>
        /// Checks the byte count against the array, then the bit count against the bytes. A 4-byte
        /// array with numBytes 5 gives FTC_INVALID_NUMBER_BYTES, numBytes 1 with 10 bits gives
        /// FTC_NUMBER_BYTES_TOO_SMALL, and 2 bytes with 10 bits passes. A null buffer counts as
        /// length 0, so with null only numBytes 0 and numBits 0 pass.
        /// </summary>
        private static FTC_STATUS CheckWriteSizes(uint numBits, byte[] buffer, uint numBytes)
        {
            if (numBytes > (buffer == null ? 0 : buffer.Length))
                return FTC_STATUS.FTC_INVALID_NUMBER_BYTES;
            // Widening to ulong keeps numBytes * 8 from wrapping: in uint arithmetic, 0x20000000 *
            // 8 would come out as 0.
            if ((ulong)numBits > (ulong)numBytes * 8)
                return FTC_STATUS.FTC_NUMBER_BYTES_TOO_SMALL;
            return FTC_STATUS.FTC_SUCCESS;
        }

        
        /// <summary>
        /// Logs the status and turns it into an exception whose message carries the enum name, for
        /// example "Error: FTC_DEVICE_NOT_FOUND".
        /// </summary>
        private static void ThrowExceptionIfNeeded(FTC_STATUS status)
        {
            if (status != FTC_STATUS.FTC_SUCCESS)
            {
                _logger.Error("Error: " + status);
                throw new Exception("Error: " + status);
            }
        }
        #endregion

        #region Device Handle
        /// <summary>
        /// Wraps the raw uint handle from JTAG_Open or JTAG_OpenEx; it has no close or dispose of
        /// its own, so the device stays open until JTAG_Close is called with it.
        /// </summary>
        [Serializable]
        public class DeviceHandle
        {
            private uint deviceHandlerAddress;

            public DeviceHandle(uint deviceHandlerAddress)
            {
                this.deviceHandlerAddress = deviceHandlerAddress;
            }

            public uint GetValueOfDeviceHandlerAddress()
            {
                return deviceHandlerAddress;
            }

            public override string ToString()
            {
                // Prints the handle as a decimal number.
                return Convert.ToString(deviceHandlerAddress);
            }

        }
        #endregion

        #region Patch for OpenJTAG/UpdateFPGA (override UM10204_spi_cli.exe)
        /// <summary>
        /// The exact name JTAG_GetDeviceNameLocID must report for IsPrepared to pick a device;
        /// string.Equals compares ordinally and case-sensitively.
        /// </summary>
        public const string APS_JTAG_SPI_DEVICE_NAME = "Intel(R)APS A";
        /// <summary>
        /// The same file name the DllImport attributes use, though those attributes take it as a
        /// literal rather than from here.
        /// </summary>
        public const string JTAG_USB_PORT_DLL_FILENAME = "FTCJTAG.dll";
        public const int DEFAULT_RETURN_VALUE = -1;

        /// Updates connected device FPGA code with file provided.
        public static bool UpdateFpgaCode(string fpgaCodeFile)
        {
            // Returns true only when the device opened and reset and every command line of the SVF
            // file ran; returns false when a line failed; throws for a missing file or a device
            // that could not be prepared.
            bool res = false;

            //check if file exists
            if (File.Exists(fpgaCodeFile))
            {
                // JtagStart opens the device, and the try/finally starts only after it succeeds,
                // so JtagClose is not called a second time when JtagStart has already closed the
                // device after a failed reset.
                if (FpgaCodeUpdateWrapper.JtagStart())
                {
                    try
                    {
                        if (FpgaCodeUpdateWrapper.parseSVFFile(fpgaCodeFile))
                            res = true;
                    }
                    finally
                    {
                        // Closes the device whether parsing succeeded, failed or threw.
                        FpgaCodeUpdateWrapper.JtagClose();
                    }
                }
                else
                {
                    //no spi device found so throw error
                    _logger.Error(FpgaCodeUpdateWrapper.LastError);
                    // LastError holds the message set by the failing step, for example "Device may
                    // not be connected."
                    throw new Exception(FpgaCodeUpdateWrapper.LastError);
                }
            }
            else
            {
                _logger.Error("FPGA Code file " + fpgaCodeFile +"not found");
                // The log text and the exception text are built separately; only the exception
                // puts the name in angle brackets.
                throw new FileNotFoundException(string.Format("FPGA Code file <{0}> not found", fpgaCodeFile));
            }

            return res;
        }

        /// <summary>
        /// This class updates devices's fpga code from an SVF file.
        /// </summary>
        private static class FpgaCodeUpdateWrapper
        {

            /// <summary>
            /// All state here is static and shared by every call. _lastError is set by IsPrepared
            /// and JtagStart on failure and is never cleared, so it can hold a message from an
            /// earlier attempt.
            /// </summary>
            private static string _lastError = string.Empty;
            /// <summary>
            /// Handle for the device opened in IsPrepared and used by every JTAG call in this
            /// class; concurrent updates in one process would share it.
            /// </summary>
            private static DeviceHandle _deviceHandle;
            /// <summary>
            /// Pin structs kept between GpioOutput calls; SetPinsState resets their directions
            /// before each write.
            /// </summary>
            private static FTC_INPUT_OUTPUT_PINS _pLowInputOutputPinsData;
            private static FTC_INPUT_OUTPUT_PINS _pHighInputOutputPinsData;
            /// <summary>
            /// The TAP state that the most recent SIR or SDR asked the library to end in.
            /// </summary>
            private static TAP_CONTROLLER_STATE _tapState;

            /// <summary>
            /// MASK hex from the last SDR that gave one, reused by SDR lines that have TDO but no
            /// MASK; it starts empty, so such a line fails until a mask has been seen.
            /// </summary>
            private static String _lastMask = "";

            /// <summary>
            /// Returns last error description
            /// </summary>
            public static string LastError
            {
                get { return _lastError; }
            }

            /// <summary>
            /// Command keywords, compared exactly and case-sensitively with the first token of a
            /// line.
            /// </summary>
            const string SIR_STR = "SIR";
            const string RUN_STR = "RUNTEST";
            const string SDR_STR = "SDR";
            /// <summary>
            /// Values written to the InputOutputState fields: true makes a pin an output.
            /// </summary>
            const bool OUTPUT = true;
            const bool INPUT = false;

            /// <summary>
            /// Finds, opens and initialises the device, then resets its TAP; returns false with
            /// LastError set if either step fails.
            /// </summary>
            public static bool JtagStart()
            {
                if (!IsPrepared())
                    return false;

                if (SIR_TRST_idle())
                    return true;

                // A failed TAP reset closes the device again before UpdateFpgaCode reports it.
                _lastError = "Device reset failed.";
                JtagClose();
                return false;
            }

            #region Public Methods
            /// <summary>
            /// Closes connection to device
            /// </summary>
            public static void JtagClose()
            {
                // Uses _deviceHandle as IsPrepared left it; the close status is not checked.
                JTAG_Close(_deviceHandle);
            }

            /// <summary>
            /// Parses and processes each line of svf file.
            /// </summary>
            /// <param name="fileName">svf file name to process</param>
            /// <returns>method returns  if parsed and processed each line else raises error</returns>
            public static bool parseSVFFile(string fileName)
            {
                // Counts every physical line read, including comments and skipped lines, so the
                // number in the error is the file's own line number.
                int lines = 0;
                using FileStream fs = File.OpenRead(fileName);
                using StreamReader sr = new StreamReader(fs);
                while( !sr.EndOfStream )
                {
                    lines++;

                    string curLine = sr.ReadLine();

                        if(curLine != null)
                    {
                        curLine = curLine.Trim(); // remove head and tail spaces

                        // Only single-line statements run: a line must end with ';' and must not
                        // start with '!'. Comments, blank lines and statements spread over several
                        // lines are skipped without error.
                        if (!curLine.StartsWith("!") && curLine.EndsWith(";"))
                        {
                            // The outer ';' and spaces are trimmed and the rest is split on
                            // whitespace, so "SIR 8 TDI (FE);" gives SIR, 8, TDI, (FE). A run of
                            // several spaces produces empty tokens, which changes the token counts
                            // ParseCmd checks.
                            string[] tokens = curLine.Trim(new char[] { ' ', ';' }).Split();

                            // Lines whose first token is not SIR, SDR or RUNTEST are skipped; a
                            // recognised command that fails stops the whole file with false.
                            if (IsCommand(tokens[0]))
                            {
                                if (!ParseCmd(tokens))
                                    return false;
                            }
                        }
            }
                        else
                        {
                        // Reached only when ReadLine returns null while EndOfStream was false.
                        _logger.Error("FPGA Code file " + fileName + "has invalid format at line:" + lines);
                        throw new FormatException(string.Format("FPGA Code file <{0}> has invalid format at line:{1}", fileName,lines));
                    }
                }

                return true;
            }

            /// <summary>
            /// Makes the four high-group pins outputs with levels fixed by bits 4 to 7; bits 0 to 3
            /// go into the low-group struct, which is sent with bControlLowInputOutputPins false.
            /// For example, GpioOutput(0) gives high pins 1 to 4 the levels true, false, true,
            /// true.
            /// </summary>
            private static void GpioOutput(int value)
            {
                SetPinsState();
                byte[] arr = { (byte)value };
                // BitArray numbers bits from the least significant bit of the byte, so bits[0] is
                // value & 1.
                BitArray bits = new BitArray(arr);

                // Pin4 is TRST of our CPLD!!!  we dont need it to be 0 always. keep it 1
                bits[ 4 ] = true;
                // Bits 4 to 7 are forced whatever value holds, so only bits 0 to 3 of the argument
                // reach the structs.
                bits[ 5 ] = false;
                bits[ 6 ] = true;
                bits[ 7 ] = true;

                _pLowInputOutputPinsData.bPin1LowHighState = bits[0];
                _pLowInputOutputPinsData.bPin2LowHighState = bits[1];
                _pLowInputOutputPinsData.bPin3LowHighState = bits[2];
                _pLowInputOutputPinsData.bPin4LowHighState = bits[3];

                _pHighInputOutputPinsData.bPin1LowHighState = bits[4];
                _pHighInputOutputPinsData.bPin2LowHighState = bits[5];
                _pHighInputOutputPinsData.bPin3LowHighState = bits[6];
                _pHighInputOutputPinsData.bPin4LowHighState = bits[7];

                // The returned status is not checked.
                JTAG_SetGPIOs(_deviceHandle,false, _pLowInputOutputPinsData, true, _pHighInputOutputPinsData);
            }

            /// <summary>
            /// Marks the low pins as inputs and the high pins as outputs; GpioOutput calls this
            /// before each write, and nothing else sets these fields.
            /// </summary>
            private static void SetPinsState()
            {
                _pLowInputOutputPinsData.bPin1InputOutputState = INPUT;
                _pLowInputOutputPinsData.bPin2InputOutputState = INPUT;
                _pLowInputOutputPinsData.bPin3InputOutputState = INPUT;
                _pLowInputOutputPinsData.bPin4InputOutputState = INPUT;
                _pHighInputOutputPinsData.bPin1InputOutputState = OUTPUT;
                _pHighInputOutputPinsData.bPin2InputOutputState = OUTPUT;
                _pHighInputOutputPinsData.bPin3InputOutputState = OUTPUT;
                _pHighInputOutputPinsData.bPin4InputOutputState = OUTPUT;
            }

            /// <summary>
            /// Scans devices by index for the first whose name equals APS_JTAG_SPI_DEVICE_NAME,
            /// opens it by name and location, initialises it with divisor 0, and drives the GPIO
            /// pins to their fixed levels. Any exception other than a missing DLL becomes false
            /// with LastError set.
            /// </summary>
            private static bool IsPrepared()
            {
                try
                {
                string DeviceName = null;
                uint LocationID = 0;
                bool foundOne = false; //assume it did not found a valid device

                // Throwing overload: a failed count, and likewise a failed name lookup in the
                // loop, throws into the general catch below.
                uint numDevices = JTAG_GetNumDevices();

                for (uint i = 0; i < numDevices; i++)
                {
                    JTAG_GetDeviceNameLocID(i, out DeviceName, out LocationID);

                    // If not flip/flop device should still update the FPGA code using "new_programmer"
                    if (DeviceName.Equals(APS_JTAG_SPI_DEVICE_NAME))
                    {
                       foundOne = true;
                       break; //found
                    }
                }

                if (foundOne)
                {
                       // The status from JTAG_OpenEx is not checked; a zero handle throws inside
                       // it and the catch below reports "may not be connected".
                       JTAG_OpenEx(DeviceName, LocationID, out _deviceHandle);
                       if (JTAG_InitDevice(_deviceHandle, 0) != FTC_STATUS.FTC_SUCCESS)
                       {
                           _lastError = "Device could not be initialized.";
                           JtagClose();
                           // Cleared after closing so the stale handle is not kept in the shared
                           // field.
                           _deviceHandle = null;
                           return false;
                       }
                       GpioOutput(0);

                }
                else
                {
                    _lastError = "Device may not be connected.";
                    _deviceHandle = null;
                    return false;
                }
                }
                catch (DllNotFoundException ex)
                {
                    _logger.Error("Dll not found on isprepared SPI", ex);
                    // Rethrown unchanged, so a missing FTCJTAG.dll reaches UpdateFpgaCode's caller
                    // as an exception rather than as false.
                    throw;
                }
                catch(Exception ex)
                {
                    _lastError = "Device may not be connected, or is being used by another process.";
                    _deviceHandle = null;
                    _logger.Error(_lastError,ex);
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Converts SVF hex text to little-endian bytes: the last character becomes the low
            /// nibble of byte 0, the one before it the high nibble, and so on. "3FF" gives {0xFF,
            /// 0x03}; an odd length leaves the high nibble of the last byte at 0.
            /// </summary>
            private static byte[] ConvertHexToBytes(string hexString, out int discarded)
            {
                // (Length + 1) / 2 rounds up, so 3 characters need 2 bytes.
                int bytes = (hexString.Length + 1) / 2; // byte array length
                byte[] arr = new byte[bytes];

                int offset = 0;
                discarded = 0; // characters of hexString that are not hex
                // start from lower nibble
                for (int i = 0; i < hexString.Length; i++)
                {
                    char ch = hexString[hexString.Length - i - 1];
                    int nibble;
                    if (ch >= '0' && ch <= '9')
                        nibble = ch - '0';
                    else if (ch >= 'a' && ch <= 'f')
                        nibble = ch - 'a' + 10;
                    else if (ch >= 'A' && ch <= 'F')
                        nibble = ch - 'A' + 10;
                    else
                    {
                        // A non-hex character is counted in discarded and still takes a nibble
                        // slot as 0xF, so later characters keep their positions.
                        discarded++;
                        nibble = 15;
                    }

                    nibble <<= offset;
                    // offset alternates 0, 4, 0, 4, placing even positions counted from the right
                    // in the low nibble and odd positions in the high nibble; i / 2 picks the
                    // byte.
                    offset = 4 - offset; // if offset = 4 then offset becomes 0
                    arr[i / 2] |= (byte)nibble;
                }
                return arr;
            }

            /// <summary>
            /// Shifts BitSize bits of the TDI hex into the instruction register and leaves the TAP
            /// in Run-Test/Idle.
            /// </summary>
            private static bool SIR(uint BitSize, string TDI)
            {
                _tapState = TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE;

                //execute SIR on device
                byte[] arr = ConvertHexToBytes(TDI, out _);
                // Rounds bits up to whole bytes: 8 bits is 1 byte and 10 bits is 2.
                uint numBytes = (BitSize + 7) >> 3;
                FTC_STATUS err = JTAG_Write(_deviceHandle, Register.INSTRUCTION, BitSize, ref arr, numBytes,
                                            _tapState);

                if ( err != FTC_STATUS.FTC_SUCCESS ) return false;

                return true;
            }

            /// <summary>
            /// Writes ten one-bits to the instruction register twice, each time ending in the
            /// Test-Logic state; JtagStart runs this before any SVF line.
            /// </summary>
            private static bool SIR_TRST_idle()
            {  // reset fpga first -> TRST
                uint BitSize = 10;

                // Ten one-bits in SVF hex, since this goes through the hex parser: 0xFF, 0x03.
                string TDI = "3FF";
                _tapState = TAP_CONTROLLER_STATE.TEST_LOGIC_STATE;

                //execute SIR on device
                byte[] arr = ConvertHexToBytes(TDI, out _);
                // 10 bits give 2 bytes, matching the two bytes the hex parser produces.
                uint numBytes = (BitSize + 7) >> 3;
                FTC_STATUS err = JTAG_Write(_deviceHandle, Register.INSTRUCTION, BitSize, ref arr, numBytes, _tapState);

                if (err != FTC_STATUS.FTC_SUCCESS)
                    return false;


                //idle
                _tapState = TAP_CONTROLLER_STATE.TEST_LOGIC_STATE;
                // The second write reuses arr, the bit count and the end state of the first.
                err = JTAG_Write(_deviceHandle, Register.INSTRUCTION, BitSize, ref arr, numBytes, _tapState);

                if (err != FTC_STATUS.FTC_SUCCESS)
                    return false;

                return true;
            }

            /// <summary>
            /// Shifts TDI into the data register, ending in Run-Test/Idle. With TDO, the bits
            /// shifted out and TDO are each ANDed with MASK and compared byte by byte, and any
            /// difference returns false; without TDO it is a plain write.
            /// </summary>
            private static bool SDR(uint BitSize, string TDI, string TDO, string MASK)
            {
                _tapState = TAP_CONTROLLER_STATE.RUN_TEST_IDLE_STATE;


                //execute SDR on device
                // Computed first so the TDO and MASK lengths can be checked against it.
                uint numBytes = (BitSize + 7) >> 3;
                byte[] arr = ConvertHexToBytes(TDI, out _);

                if (TDO != null)
                {
                    byte[] OutData;

                    byte[] tdo_arr = ConvertHexToBytes(TDO, out _); 
                    byte[] mask_arr = ConvertHexToBytes(MASK, out _);

                    // TDO and MASK must each give at least numBytes bytes: for 32 bits, "FF" (1
                    // byte) fails and "FFFFFFFF" passes. Longer strings are allowed, and their
                    // extra bytes are not compared.
                    if (tdo_arr.Length < numBytes || mask_arr.Length < numBytes)
                        return false;

                    FTC_STATUS err = JTAG_WriteRead(_deviceHandle, Register.TESTDATA, BitSize,
                                                    ref arr, numBytes, out OutData, out _, _tapState);

                    if (err != FTC_STATUS.FTC_SUCCESS) return false;
                    // Whole bytes are compared, so when BitSize is not a multiple of 8, bits above
                    // BitSize in the last byte are compared too unless MASK clears them.
                    for (int i = 0; i < numBytes; i++)
                    {
                        // These ANDs change only the local arrays.
                        OutData[i] &= mask_arr[i];
                        tdo_arr[i] &= mask_arr[i];
                        if (OutData[i] != tdo_arr[i])
                            return false;
                    }
                }
                else
                {
                    FTC_STATUS err = JTAG_Write(_deviceHandle, Register.TESTDATA, BitSize, ref arr, numBytes, _tapState);

                    if (err != FTC_STATUS.FTC_SUCCESS) return false;
                }
                
                return true;
            }

            /// <summary>
            /// SVF cycle counts are divided by 50 before being sent as clock pulses: 1000 gives 20
            /// pulses, and any count under 50 gives 0.
            /// </summary>
            private static bool RunTest(uint cycles)
            {
                cycles /= 50; // manual test as a result of experiment I notise that 50 is a good devider
                FTC_STATUS Err = JTAG_GenerateClockPulses(_deviceHandle, cycles);
                if (Err != FTC_STATUS.FTC_SUCCESS) return false;

                return true;
            }

            /// <summary>
            /// Dispatches on the first token and picks argument positions by token count alone; the
            /// keywords in between (TDI, TDO, MASK, TCK) are not checked.
            /// </summary>
            private static bool ParseCmd(string[] cmd)
            {
                // Strips parentheses so "(FE)" becomes "FE"; this changes the caller's array in
                // place.
                for (int i = 0; i < cmd.Length; i++)
                    cmd[i] = cmd[i].Trim(new char[] { ' ', '(', ')' });

                switch (cmd[0])
                {
                    case SIR_STR:
                        // Four tokens: SIR, length, TDI, hex. Extra fields such as SMASK change
                        // the count and fail.
                        if (cmd.Length != 4)
                            return false;
                        // UInt32.Parse throws on a non-numeric length; nothing in this class
                        // catches that, so it reaches UpdateFpgaCode's caller after the finally
                        // block there runs JtagClose.
                        if (!SIR(UInt32.Parse(cmd[1]), cmd[3]))
                            return false;

                        break;

                    case SDR_STR:
                        // 4 tokens means a plain write; 6 means TDO with the remembered mask; 8
                        // means TDO and MASK, and that MASK is then remembered.
                        if (cmd.Length == 4)
                        {
                            if (!SDR(UInt32.Parse(cmd[1]), cmd[3], null, null))
                                return false;

                        }
                        else
                            if (cmd.Length == 6)
                            {
                                // Requires a remembered mask longer than one character; a
                                // single-character mask is treated like none.
                                if (_lastMask.Length > 1)
                                {
                                    if (!SDR(UInt32.Parse(cmd[1]), cmd[3], cmd[5], _lastMask))
                                        return false;
                                }
                                else
                                {
                                    return false;
                                }

                            }
                            else
                                if (cmd.Length == 8)
                                {
                                    if (!SDR(UInt32.Parse(cmd[1]), cmd[3], cmd[5], cmd[7]))
                                        return false;

                                    // Stored only after the SDR succeeds.
                                    _lastMask = cmd[7];
                                }
                                else
                                {
                                    return false;
                                }

                        break;

                    case RUN_STR:
                        // 3 tokens, as in "RUNTEST 100 TCK", take the count from token 1; 6
                        // tokens, as in "RUNTEST IDLE 100 TCK ENDSTATE IDLE", take it from token
                        // 2.
                        if (cmd.Length == 3)
                        {
                            if (!RunTest(UInt32.Parse(cmd[1])))
                                return false;
                        }
                        else
                            if (cmd.Length == 6)
                            {
                                if (!RunTest(UInt32.Parse(cmd[2])))
                                    return false;
                            }
                            else
                            {
                                // no other way
                                return false;
                            }
                        break;

                    default:
                        // parseSVFFile never reaches this, since it passes only commands that
                        // IsCommand accepts.
                        return false;
                }

                return true;
            }

            private static bool IsCommand(string cmdName)
            {
                return (SIR_STR.Equals(cmdName) || SDR_STR.Equals(cmdName) || RUN_STR.Equals(cmdName));
            }
            #endregion
        }

        #endregion
    }
}
