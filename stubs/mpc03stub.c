/* Stand-in for Windows' setupapi.dll, hid.dll and kernel32.dll as USBFunctions
 * calls them, with one HID device behind them: an MPC03 board (VID 0x107C,
 * PID 0x0003, version 0x0100) that takes and hands back its configuration
 * the way MPC03Functions speaks to it. Not part of the library: Mono loads
 * it in place of those DLLs through SCProgrammerDotNetHelpers.dll.config.
 * Its handles are pointers, as in a 64-bit process on Windows.
 * Setting MPC03_UNPLUGGED unplugs the board. */
#include <stdlib.h>
#include <string.h>

#define REPORT 9
#define MEMORY 65536
#define DEVICE_PATH "\\\\?\\hid#vid_107c&pid_0003#mpc03"
#define DEVICE_SET ((void *)&deviceSet)
#define DEVICE_HANDLE ((void *)&opened)

typedef struct { int Size; unsigned short VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

static unsigned char config[MEMORY];
static int configCount, configCrc;
static int deviceSet, opened, receiving, expectedCrc, expectedCount, receivedCount, readIndex;
static unsigned char answer[REPORT];
static int answerWaiting;

/* CRC-16/ARC: reflected polynomial 0x8005, seed 0 */
static int crc16(const unsigned char *data, int count)
{
    unsigned short crc = 0;
    for (int i = 0; i < count; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}

static void reply(int b1, int b2, int b3, int b4, int b5)
{
    memset(answer, 0, REPORT);
    answer[1] = b1; answer[2] = b2; answer[3] = b3; answer[4] = b4; answer[5] = b5;
    answerWaiting = 1;
}

static void board(const unsigned char *report)
{
    if (receiving) {
        for (int x = 1; x < REPORT && receivedCount < expectedCount; x++)
            config[receivedCount++] = report[x];
        int done = receivedCount == expectedCount, passed = done && crc16(config, receivedCount) == expectedCrc;
        if (passed) {
            configCount = receivedCount;
            configCrc = expectedCrc;
        }
        receiving = !done;
        reply(0x11, passed ? 0x01 : 0x00, 0x01, 0, 0);
    } else if (report[1] == 0x10) {
        expectedCrc = report[2] << 8 | report[3];
        expectedCount = report[4] << 8 | report[5];
        configCount = receivedCount = 0;
        receiving = expectedCount > 0;
        reply(0x11, 0x01, 0, 0, 0);
    } else if (report[1] == 0x20 && report[2] == 0 && report[3] == 0 && report[4] == 0) {
        readIndex = 0;
        reply(0x21, configCrc >> 8, configCrc & 0xFF, configCount >> 8, configCount & 0xFF);
    } else if (report[1] == 0x20 && report[2] == 0 && report[4] == 1 && readIndex < configCount) {
        memset(answer, 0, REPORT);
        for (int x = 1; x < REPORT && readIndex < configCount; x++)
            answer[x] = config[readIndex++];
        answerWaiting = 1;
    }
}

int HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hidGuid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                               0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hidGuid, 16);
    return 1;
}

void *SetupDiGetClassDevs(void *classGuid, const char *enumerator, unsigned int hwndParent, unsigned int flags)
{
    return DEVICE_SET;
}

int SetupDiEnumDeviceInterfaces(void *set, unsigned int infoData, void *classGuid, int memberIndex, void *interfaceData)
{
    return set == DEVICE_SET && memberIndex == 0 && getenv("MPC03_UNPLUGGED") == NULL;
}

int SetupDiGetDeviceInterfaceDetail(void *set, void *interfaceData, unsigned char *detail, int detailSize, int *requiredSize, int infoData)
{
    int size = 4 + (int)sizeof(DEVICE_PATH);
    *requiredSize = size;
    /* cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_A: 8 in a 64-bit process, 5 in a 32-bit one */
    if (detail == NULL || detailSize < size || *(unsigned int *)detail != (sizeof(void *) == 8 ? 8 : 5))
        return 0;
    memcpy(detail + 4, DEVICE_PATH, sizeof(DEVICE_PATH));
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == DEVICE_SET;
}

void *CreateFile(const char *fileName, unsigned int access, unsigned int shareMode, unsigned int security,
                 unsigned int creation, unsigned int flags, unsigned int templateFile)
{
    if (strcmp(fileName, DEVICE_PATH) != 0 || getenv("MPC03_UNPLUGGED") != NULL)
        return (void *)-1;
    opened = 1;
    receiving = answerWaiting = 0;
    return DEVICE_HANDLE;
}

int HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    if (handle != DEVICE_HANDLE || !opened)
        return 0;
    attributes->VendorID = 0x107C;
    attributes->ProductID = 0x0003;
    attributes->VersionNumber = 0x0100;
    return 1;
}

int CloseHandle(void *handle)
{
    if (handle != DEVICE_HANDLE || !opened)
        return 0;
    opened = 0;
    return 1;
}

int ReadFile(void *handle, unsigned char *buffer, int count, int *read, int overlapped)
{
    *read = 0;
    if (handle != DEVICE_HANDLE || !opened || !answerWaiting || count != REPORT)
        return 0;
    memcpy(buffer, answer, REPORT);
    answerWaiting = 0;
    *read = REPORT;
    return 1;
}

int WriteFile(void *handle, const unsigned char *buffer, int count, int *written, int overlapped)
{
    *written = 0;
    if (handle != DEVICE_HANDLE || !opened || count != REPORT)
        return 0;
    board(buffer);
    *written = REPORT;
    return 1;
}
