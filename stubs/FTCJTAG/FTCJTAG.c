/*
 * Stand-in for FTDI's native FTCJTAG library and the JTAG target behind it. No registry serves
 * the library and no board is here, so this file holds only the entry points that
 * FtcJtagWrapper imports, written from those callers, plus FTCJTAG_PlugIn, through which the
 * FTD2XX_NET stand-in plugs a channel in. The target is a plain one: an instruction and a test
 * data register that keep the bits last shifted into them, and GPIO levels kept in memory.
 * Built by gcc into FTCJTAG.dll (see stubs/FTD2XX_NET/FTD2XX_NET.csproj).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int32_t BOOL;

enum
{
    FTC_SUCCESS = 0,
    FTC_INVALID_HANDLE = 1,
    FTC_DEVICE_NOT_FOUND = 2,
    FTC_INVALID_DEVICE_NAME_INDEX = 22,
    FTC_DEVICE_NAME_BUFFER_TOO_SMALL = 24,
    FTC_DEVICE_IN_USE = 27,
    FTC_INVALID_FREQUENCY_VALUE = 29,
    FTC_INVALID_NUMBER_BITS = 31,
    FTC_INVALID_TAP_CONTROLLER_STATE = 35,
    FTC_DLL_VERSION_BUFFER_TOO_SMALL = 38,
    FTC_ERROR_MESSAGE_BUFFER_TOO_SMALL = 41,
    FTC_INVALID_LANGUAGE_CODE = 42,
    FTC_INVALID_STATUS_CODE = 43
};

#define MAX_CHANNELS 64
#define MAX_NAME_CHARS 100
#define MAX_DIVISOR 65535
#define BASE_CLOCK_HZ 6000000
#define MAX_REGISTER_BYTES 65536
#define MAX_READ_CMDS_BYTES (32768 * 4 - 1)
#define DLL_VERSION "1.0"

typedef struct
{
    BOOL bPin1InputOutputState;
    BOOL bPin1LowHighState;
    BOOL bPin2InputOutputState;
    BOOL bPin2LowHighState;
    BOOL bPin3InputOutputState;
    BOOL bPin3LowHighState;
    BOOL bPin4InputOutputState;
    BOOL bPin4LowHighState;
} FTC_INPUT_OUTPUT_PINS;

typedef struct
{
    BOOL bPin1LowHighState;
    BOOL bPin2LowHighState;
    BOOL bPin3LowHighState;
    BOOL bPin4LowHighState;
} FTC_LOW_HIGH_PINS;

typedef struct
{
    char name[MAX_NAME_CHARS + 1];
    DWORD locationId;
    DWORD handle; /* 0 while the channel is closed */
    DWORD clockDivisor;
    uint64_t clockPulses;
    /* [0] test data, [1] instruction: indexed by bInstructionTestData */
    uint8_t registers[2][MAX_REGISTER_BYTES];
    BOOL lowPins[4];
    BOOL highPins[4];
} Channel;

typedef struct
{
    BOOL read;
    BOOL bInstructionTestData;
    DWORD numBits;
    uint8_t *data;
} Command;

static Channel channels[MAX_CHANNELS];
static DWORD numChannels = 0;
static DWORD nextHandle = 1;
static Command *commands = NULL;
static DWORD numCommands = 0;
static DWORD numReadCmdsBytes = 0;

static const char *errorMessages[] = {
    "Success", "Invalid handle", "Device not found", "Device not opened", "I/O error",
    "Insufficient resources", "Invalid parameter", "Invalid baud rate",
    "Device not opened for erase", "Device not opened for write", "Failed to write device",
    "EEPROM read failed", "EEPROM write failed", "EEPROM erase failed", "EEPROM not present",
    "EEPROM not programmed", "Invalid arguments", "Not supported", "Other error", NULL,
    "Failed to complete command", "Failed to synchronize device MPSSE",
    "Invalid device name index", "Null device name buffer pointer",
    "Device name buffer too small", "Invalid device name", "Invalid location ID",
    "Device in use", "Too many devices", "Invalid frequency value",
    "Null input/output buffer pointer", "Invalid number of bits",
    "Null write data buffer pointer", "Invalid number of bytes", "Number of bytes too small",
    "Invalid TAP controller state", "Null read data buffer pointer",
    "Null DLL version buffer pointer", "DLL version buffer too small",
    "Null language code buffer pointer", "Null error message buffer pointer",
    "Error message buffer too small", "Invalid language code", "Invalid status code"
};

static Channel *FindOpenChannel(DWORD ftHandle)
{
    for (DWORD i = 0; i < numChannels; i++)
    {
        if (ftHandle != 0 && channels[i].handle == ftHandle)
            return &channels[i];
    }
    return NULL;
}

/* Leaves an empty string in a text buffer that a failed call does not fill. */
static DWORD FailText(char *buffer, DWORD bufferSize, DWORD status)
{
    if (bufferSize > 0)
        buffer[0] = '\0';
    return status;
}

static DWORD CopyText(const char *text, char *buffer, DWORD bufferSize, DWORD tooSmall)
{
    if (strlen(text) + 1 > bufferSize)
        return FailText(buffer, bufferSize, tooSmall);
    strcpy(buffer, text);
    return FTC_SUCCESS;
}

static DWORD OpenChannel(Channel *channel, DWORD *ftHandle)
{
    *ftHandle = 0;
    if (channel == NULL)
        return FTC_DEVICE_NOT_FOUND;
    if (channel->handle != 0)
        return FTC_DEVICE_IN_USE;
    channel->handle = nextHandle++;
    *ftHandle = channel->handle;
    return FTC_SUCCESS;
}

/* Shifts numBits new bits into a register; the bits it held come out into oldBits if given. */
static DWORD Shift(Channel *channel, BOOL bInstructionTestData, DWORD numBits, const uint8_t *newBits,
                   uint8_t *oldBits, DWORD *numBytesReturned, DWORD tapControllerState)
{
    uint8_t *reg = channel->registers[bInstructionTestData ? 1 : 0];
    DWORD numBytes = (numBits + 7) / 8;
    if (tapControllerState < 1 || tapControllerState > 6)
        return FTC_INVALID_TAP_CONTROLLER_STATE;
    if (numBits > MAX_REGISTER_BYTES * 8)
        return FTC_INVALID_NUMBER_BITS;
    if (oldBits != NULL)
    {
        memcpy(oldBits, reg, numBytes);
        if (numBits % 8 != 0)
            oldBits[numBytes - 1] &= (uint8_t)((1 << (numBits % 8)) - 1);
        *numBytesReturned = numBytes;
    }
    if (newBits != NULL)
    {
        memset(reg, 0, MAX_REGISTER_BYTES);
        memcpy(reg, newBits, numBytes);
        if (numBits % 8 != 0)
            reg[numBytes - 1] &= (uint8_t)((1 << (numBits % 8)) - 1);
    }
    return FTC_SUCCESS;
}

static DWORD AddCommand(DWORD ftHandle, BOOL read, BOOL bInstructionTestData, DWORD numBits,
                        const uint8_t *data, DWORD tapControllerState)
{
    DWORD numBytes = (numBits + 7) / 8;
    if (FindOpenChannel(ftHandle) == NULL)
        return FTC_INVALID_HANDLE;
    if (tapControllerState < 1 || tapControllerState > 6)
        return FTC_INVALID_TAP_CONTROLLER_STATE;
    if (numBits > MAX_REGISTER_BYTES * 8 || (read && numReadCmdsBytes + numBytes > MAX_READ_CMDS_BYTES))
        return FTC_INVALID_NUMBER_BITS;
    commands = realloc(commands, (numCommands + 1) * sizeof(Command));
    commands[numCommands].read = read;
    commands[numCommands].bInstructionTestData = bInstructionTestData;
    commands[numCommands].numBits = numBits;
    commands[numCommands].data = NULL;
    if (!read)
    {
        commands[numCommands].data = malloc(numBytes + 1);
        memcpy(commands[numCommands].data, data, numBytes);
    }
    else
        numReadCmdsBytes += numBytes;
    numCommands++;
    return FTC_SUCCESS;
}

void FTCJTAG_PlugIn(const char *deviceName, DWORD locationId)
{
    if (numChannels == MAX_CHANNELS)
        return;
    memset(&channels[numChannels], 0, sizeof(Channel));
    strncpy(channels[numChannels].name, deviceName, MAX_NAME_CHARS);
    channels[numChannels].locationId = locationId;
    numChannels++;
}

DWORD JTAG_GetNumDevices(DWORD *lpdwNumDevices)
{
    *lpdwNumDevices = numChannels;
    return FTC_SUCCESS;
}

DWORD JTAG_GetDeviceNameLocID(DWORD dwDeviceNameIndex, char *lpDeviceNameBuffer, DWORD dwBufferSize,
                              DWORD *lpdwLocationID)
{
    if (dwDeviceNameIndex >= numChannels)
        return FailText(lpDeviceNameBuffer, dwBufferSize, FTC_INVALID_DEVICE_NAME_INDEX);
    *lpdwLocationID = channels[dwDeviceNameIndex].locationId;
    return CopyText(channels[dwDeviceNameIndex].name, lpDeviceNameBuffer, dwBufferSize,
                    FTC_DEVICE_NAME_BUFFER_TOO_SMALL);
}

DWORD JTAG_Open(DWORD *pftHandle)
{
    return OpenChannel(numChannels > 0 ? &channels[0] : NULL, pftHandle);
}

DWORD JTAG_OpenEx(const char *lpDeviceName, DWORD dwLocationID, DWORD *pftHandle)
{
    for (DWORD i = 0; i < numChannels; i++)
    {
        if (strcmp(channels[i].name, lpDeviceName) == 0 && channels[i].locationId == dwLocationID)
            return OpenChannel(&channels[i], pftHandle);
    }
    return OpenChannel(NULL, pftHandle);
}

DWORD JTAG_Close(DWORD ftHandle)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    channel->handle = 0;
    return FTC_SUCCESS;
}

DWORD JTAG_GetClock(DWORD dwClockDivisor, DWORD *lpdwClockFrequencyHz)
{
    if (dwClockDivisor > MAX_DIVISOR)
        return FTC_INVALID_FREQUENCY_VALUE;
    *lpdwClockFrequencyHz = BASE_CLOCK_HZ / (1 + dwClockDivisor);
    return FTC_SUCCESS;
}

DWORD JTAG_SetClock(DWORD ftHandle, DWORD dwClockDivisor, DWORD *lpdwClockFrequencyHz)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    DWORD status = JTAG_GetClock(dwClockDivisor, lpdwClockFrequencyHz);
    if (status == FTC_SUCCESS)
        channel->clockDivisor = dwClockDivisor;
    return status;
}

DWORD JTAG_InitDevice(DWORD ftHandle, DWORD dwClockDivisor)
{
    DWORD clockFrequencyHz;
    return JTAG_SetClock(ftHandle, dwClockDivisor, &clockFrequencyHz);
}

DWORD JTAG_Write(DWORD ftHandle, BOOL bInstructionTestData, DWORD dwNumBitsToWrite,
                 uint8_t *pWriteDataBuffer, DWORD dwNumBytesToWrite, DWORD dwTapControllerState)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    return Shift(channel, bInstructionTestData, dwNumBitsToWrite, pWriteDataBuffer, NULL, NULL,
                 dwTapControllerState);
}

DWORD JTAG_WriteRead(DWORD ftHandle, BOOL bInstructionTestData, DWORD dwNumBitsToWriteRead,
                     uint8_t *pWriteDataBuffer, DWORD dwNumBytesToWrite, uint8_t *pReadDataBuffer,
                     DWORD *lpdwNumBytesReturned, DWORD dwTapControllerState)
{
    Channel *channel = FindOpenChannel(ftHandle);
    *lpdwNumBytesReturned = 0;
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    return Shift(channel, bInstructionTestData, dwNumBitsToWriteRead, pWriteDataBuffer, pReadDataBuffer,
                 lpdwNumBytesReturned, dwTapControllerState);
}

DWORD JTAG_Read(DWORD ftHandle, BOOL bInstructionTestData, DWORD dwNumBitsToRead, uint8_t *pReadDataBuffer,
                DWORD *lpdwNumBytesReturned, DWORD dwTapControllerState)
{
    return JTAG_WriteRead(ftHandle, bInstructionTestData, dwNumBitsToRead, NULL, 0, pReadDataBuffer,
                          lpdwNumBytesReturned, dwTapControllerState);
}

DWORD JTAG_SetGPIOs(DWORD ftHandle, BOOL bControlLowInputOutputPins, FTC_INPUT_OUTPUT_PINS *pLowInputOutputPinsData,
                    BOOL bControlHighInputOutputPins, FTC_INPUT_OUTPUT_PINS *pHighInputOutputPinsData)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    for (int group = 0; group < 2; group++)
    {
        BOOL control = group == 0 ? bControlLowInputOutputPins : bControlHighInputOutputPins;
        BOOL *pins = (BOOL *)(group == 0 ? pLowInputOutputPinsData : pHighInputOutputPinsData);
        BOOL *levels = group == 0 ? channel->lowPins : channel->highPins;
        for (int pin = 0; control && pin < 4; pin++)
        {
            /* pins holds pairs: is the pin an output, and its level */
            if (pins[2 * pin])
                levels[pin] = pins[2 * pin + 1] != 0;
        }
    }
    return FTC_SUCCESS;
}

DWORD JTAG_GetGPIOs(DWORD ftHandle, BOOL bControlLowInputOutputPins, FTC_LOW_HIGH_PINS *pLowPinsInputData,
                    BOOL bControlHighInputOutputPins, FTC_LOW_HIGH_PINS *pHighPinsInputData)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    if (bControlLowInputOutputPins)
        memcpy(pLowPinsInputData, channel->lowPins, sizeof(channel->lowPins));
    if (bControlHighInputOutputPins)
        memcpy(pHighPinsInputData, channel->highPins, sizeof(channel->highPins));
    return FTC_SUCCESS;
}

DWORD JTAG_GenerateClockPulses(DWORD ftHandle, DWORD dwNumClockPulses)
{
    Channel *channel = FindOpenChannel(ftHandle);
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    channel->clockPulses += dwNumClockPulses;
    return FTC_SUCCESS;
}

DWORD JTAG_AddDeviceWriteCmd(DWORD ftHandle, BOOL bInstructionTestData, DWORD dwNumBitsToWrite,
                             uint8_t *pWriteDataBuffer, DWORD dwNumBytesToWrite, DWORD dwTapControllerState)
{
    return AddCommand(ftHandle, 0, bInstructionTestData, dwNumBitsToWrite, pWriteDataBuffer, dwTapControllerState);
}

DWORD JTAG_AddDeviceReadCmd(DWORD ftHandle, BOOL bInstructionTestData, DWORD dwNumBitsToRead,
                            DWORD dwTapControllerState)
{
    return AddCommand(ftHandle, 1, bInstructionTestData, dwNumBitsToRead, NULL, dwTapControllerState);
}

DWORD JTAG_ClearCmdSequence(void)
{
    for (DWORD i = 0; i < numCommands; i++)
        free(commands[i].data);
    numCommands = 0;
    numReadCmdsBytes = 0;
    return FTC_SUCCESS;
}

/* Runs the queue in order; the data of its reads comes back one after another. */
DWORD JTAG_ExecuteCmdSequence(DWORD ftHandle, uint8_t *pReadCmdSequenceDataBuffer, DWORD *lpdwNumBytesReturned)
{
    Channel *channel = FindOpenChannel(ftHandle);
    *lpdwNumBytesReturned = 0;
    if (channel == NULL)
        return FTC_INVALID_HANDLE;
    for (DWORD i = 0; i < numCommands; i++)
    {
        DWORD numBytesRead = 0;
        /* the tap state was checked when the command was queued */
        Shift(channel, commands[i].bInstructionTestData, commands[i].numBits, commands[i].data,
              commands[i].read ? pReadCmdSequenceDataBuffer + *lpdwNumBytesReturned : NULL, &numBytesRead, 1);
        *lpdwNumBytesReturned += numBytesRead;
    }
    return JTAG_ClearCmdSequence();
}

DWORD JTAG_GetDllVersion(char *lpDllVersionBuffer, DWORD dwBufferSize)
{
    return CopyText(DLL_VERSION, lpDllVersionBuffer, dwBufferSize, FTC_DLL_VERSION_BUFFER_TOO_SMALL);
}

DWORD JTAG_GetErrorCodeString(const char *lpLanguage, DWORD dwStatusCode, char *lpErrorMessageBuffer,
                              DWORD dwBufferSize)
{
    if (strcmp(lpLanguage, "EN") != 0)
        return FailText(lpErrorMessageBuffer, dwBufferSize, FTC_INVALID_LANGUAGE_CODE);
    if (dwStatusCode >= sizeof(errorMessages) / sizeof(errorMessages[0]) || errorMessages[dwStatusCode] == NULL)
        return FailText(lpErrorMessageBuffer, dwBufferSize, FTC_INVALID_STATUS_CODE);
    return CopyText(errorMessages[dwStatusCode], lpErrorMessageBuffer, dwBufferSize,
                    FTC_ERROR_MESSAGE_BUFFER_TOO_SMALL);
}
