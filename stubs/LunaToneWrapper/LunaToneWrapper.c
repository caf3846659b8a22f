/*
 * Stand-in for the native Lunatone DALI-USB wrapper (LunaToneWrapperWin32.dll), built as
 * libLunaToneWrapperWin32.so. It offers one simulated DALI-USB interface and holds the simulated DALI
 * bus that this interface and the DALI-Buster driver stand-in (through SendFrame) share.
 *
 * The bus carries the control gear listed in the file named by DALI_BUS, loaded when an interface
 * connects. One gear per line, fields separated by blanks, '#' starts a comment line:
 *
 *   random  short  types  version  groups  [bank:bytes ...]
 *
 *   random   24-bit random address (0x... for hex)
 *   short    short address 0..63, or - for none
 *   types    device types, comma-separated, e.g. 6 or 1,6
 *   version  the answer to QUERY VERSION NUMBER, e.g. 0x08 for DALI-2 (2.0), 1 for DALI-1
 *   groups   16-bit group membership mask, bit n = group n
 *   bank     memory bank number as DTR1 (high byte) and DTR2 (low byte) select it, e.g. 0 or 0x6432,
 *            then ':' and its bytes from offset 0 on as hex digits, e.g. 0:1A00020304
 *
 * Answers are a reply byte (0..255); SEND_NO_ANSWER when no gear answered, SEND_COLLISION when more
 * than one gear answered at once (equal answers included), SEND_ERROR when the interface is not open.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define SEND_NO_ANSWER (-2)
#define SEND_COLLISION (-3)
#define SEND_ERROR (-4)
#define NO_ANSWER (-1)
#define MAX_GEAR 64
#define MAX_BANKS 8
#define MAX_TYPES 8
#define DEVICE_SERIAL "00000001"

typedef struct {
    int number;
    int length;
    unsigned char bytes[256];
} Bank;

typedef struct {
    unsigned long random;
    int shortAddress;
    unsigned char types[MAX_TYPES];
    int typeCount;
    unsigned char version;
    unsigned int groups;
    unsigned char dtr0, dtr1, dtr2;
    unsigned char level, maxLevel, minLevel, powerOnLevel, failureLevel, fadeTime, fadeRate, operatingMode;
    int initialised, withdrawn, writeEnabled, enabledType;
    Bank banks[MAX_BANKS];
    int bankCount;
} Gear;

typedef struct {
    int NumberOfDevices;
    void *DeviceInfos;
} DeviceListInfo;

typedef struct {
    char SerialNumber[32];
} DeviceInfo;

static Gear gear[MAX_GEAR];
static int gearCount;
static unsigned long searchAddress = 0xFFFFFF;
static int powered = 1;
static int opened;
static pthread_mutex_t busLock = PTHREAD_MUTEX_INITIALIZER;

static void ResetGear(Gear *g)
{
    g->level = g->maxLevel = g->powerOnLevel = g->failureLevel = 254;
    g->minLevel = 1;
    g->fadeTime = g->fadeRate = 0;
    g->groups = 0;
    g->random = 0xFFFFFF;
}

static int ParseGear(char *line, Gear *g)
{
    char *field[5 + MAX_BANKS];
    int count = 0;
    for (char *token = strtok(line, " \t\r\n"); token && count < 5 + MAX_BANKS; token = strtok(NULL, " \t\r\n"))
        field[count++] = token;
    if (count < 5 || field[0][0] == '#')
        return 0;

    memset(g, 0, sizeof(*g));
    ResetGear(g);
    g->random = strtoul(field[0], NULL, 0) & 0xFFFFFF;
    g->shortAddress = field[1][0] == '-' ? -1 : (int)strtol(field[1], NULL, 0);
    for (char *type = field[2]; *type && g->typeCount < MAX_TYPES; type = strchr(type, ',') ? strchr(type, ',') + 1 : "")
        g->types[g->typeCount++] = (unsigned char)strtoul(type, NULL, 0);
    g->version = (unsigned char)strtoul(field[3], NULL, 0);
    g->groups = (unsigned int)strtoul(field[4], NULL, 0);
    g->enabledType = -1;

    for (int i = 5; i < count; i++) {
        char *bytes = strchr(field[i], ':');
        if (!bytes)
            continue;
        Bank *bank = &g->banks[g->bankCount++];
        bank->number = (int)strtol(field[i], NULL, 0);
        for (bytes++; bytes[0] && bytes[1] && bank->length < 256; bytes += 2) {
            char pair[3] = { bytes[0], bytes[1], 0 };
            bank->bytes[bank->length++] = (unsigned char)strtoul(pair, NULL, 16);
        }
    }
    return 1;
}

int LoadBus(const char *path)
{
    char line[2048];
    FILE *file = path && *path ? fopen(path, "r") : NULL;

    pthread_mutex_lock(&busLock);
    gearCount = 0;
    searchAddress = 0xFFFFFF;
    powered = 1;
    srand((unsigned)time(NULL));
    while (file && gearCount < MAX_GEAR && fgets(line, sizeof(line), file))
        gearCount += ParseGear(line, &gear[gearCount]);
    pthread_mutex_unlock(&busLock);
    if (file)
        fclose(file);
    return file != NULL;
}

static int Selected(const Gear *g, unsigned char address)
{
    if (address >= 0xFE)
        return 1;
    if (address >= 0xFC)
        return g->shortAddress < 0;
    if ((address & 0x80) == 0)
        return g->shortAddress == ((address >> 1) & 0x3F);
    if ((address & 0xE0) == 0x80)
        return (g->groups >> ((address >> 1) & 0x0F)) & 1;
    return 0;
}

static Bank *SelectedBank(Gear *g)
{
    for (int i = 0; i < g->bankCount; i++)
        if (g->banks[i].number == (g->dtr1 << 8 | g->dtr2))
            return &g->banks[i];
    return NULL;
}

static int HasType(const Gear *g, int type)
{
    for (int i = 0; i < g->typeCount; i++)
        if (g->types[i] == type)
            return 1;
    return 0;
}

static int ReadMemory(Gear *g)
{
    Bank *bank = SelectedBank(g);
    if (!bank || g->dtr0 >= bank->length)
        return NO_ANSWER;
    return bank->bytes[g->dtr0++];
}

static int WriteMemory(Gear *g, unsigned char data, int answer)
{
    Bank *bank = SelectedBank(g);
    if (!g->writeEnabled || !bank || bank->number == 0 || g->dtr0 >= bank->length)
        return NO_ANSWER;
    bank->bytes[g->dtr0++] = data;
    return answer ? data : NO_ANSWER;
}

static int SpecialCommand(Gear *g, unsigned char address, unsigned char data)
{
    int selectedInSearch = g->initialised && !g->withdrawn && g->random == searchAddress;

    switch (address) {
    case 0xA1: g->initialised = g->withdrawn = 0; return NO_ANSWER;
    case 0xA3: g->dtr0 = data; return NO_ANSWER;
    case 0xA5:
        if (data == 0 || (data == 0xFF && g->shortAddress < 0) || (data & 1 && g->shortAddress == ((data >> 1) & 0x3F))) {
            g->initialised = 1;
            g->withdrawn = 0;
        }
        return NO_ANSWER;
    case 0xA7:
        if (g->initialised)
            g->random = ((unsigned long)rand() << 12 ^ (unsigned long)rand()) & 0xFFFFFF;
        return NO_ANSWER;
    case 0xA9: return g->initialised && !g->withdrawn && g->random <= searchAddress ? 0xFF : NO_ANSWER;
    case 0xAB: if (selectedInSearch) g->withdrawn = 1; return NO_ANSWER;
    case 0xB7: if (selectedInSearch) g->shortAddress = data == 0xFF ? -1 : (data >> 1) & 0x3F; return NO_ANSWER;
    case 0xB9: return g->initialised && g->shortAddress == ((data >> 1) & 0x3F) ? 0xFF : NO_ANSWER;
    case 0xBB: return selectedInSearch ? (g->shortAddress < 0 ? 0xFF : g->shortAddress << 1 | 1) : NO_ANSWER;
    case 0xC1: g->enabledType = data; return NO_ANSWER;
    case 0xC3: g->dtr1 = data; return NO_ANSWER;
    case 0xC5: g->dtr2 = data; return NO_ANSWER;
    case 0xC7: return WriteMemory(g, data, 1);
    case 0xC9: return WriteMemory(g, data, 0);
    default: return NO_ANSWER;
    }
}

static int StepLevel(Gear *g, int step)
{
    int level = g->level + step;
    if (g->level > 0 && level >= g->minLevel && level <= g->maxLevel)
        g->level = (unsigned char)level;
    return NO_ANSWER;
}

static int Command(Gear *g, unsigned char command)
{
    int enabledType = g->enabledType;
    g->enabledType = -1;
    if (command >= 0xE0) {
        if (enabledType < 0 || !HasType(g, enabledType))
            return NO_ANSWER;
        return command == 0xFF ? 1 : NO_ANSWER;
    }

    if (command >= 0x60 && command <= 0x6F) { g->groups |= 1u << (command & 0x0F); return NO_ANSWER; }
    if (command >= 0x70 && command <= 0x7F) { g->groups &= ~(1u << (command & 0x0F)); return NO_ANSWER; }

    switch (command) {
    case 0x00: g->level = 0; return NO_ANSWER;
    case 0x01: case 0x03: return StepLevel(g, 1);
    case 0x02: case 0x04: return StepLevel(g, -1);
    case 0x05: g->level = g->maxLevel; return NO_ANSWER;
    case 0x06: g->level = g->minLevel; return NO_ANSWER;
    case 0x08: if (g->level == 0) g->level = g->minLevel; else StepLevel(g, 1); return NO_ANSWER;
    case 0x20: ResetGear(g); return NO_ANSWER;
    case 0x21: g->dtr0 = g->level; return NO_ANSWER;
    case 0x23: g->operatingMode = g->dtr0; return NO_ANSWER;
    case 0x2A: g->maxLevel = g->dtr0; return NO_ANSWER;
    case 0x2B: g->minLevel = g->dtr0; return NO_ANSWER;
    case 0x2C: g->failureLevel = g->dtr0; return NO_ANSWER;
    case 0x2D: g->powerOnLevel = g->dtr0; return NO_ANSWER;
    case 0x2E: g->fadeTime = g->dtr0; return NO_ANSWER;
    case 0x2F: g->fadeRate = g->dtr0; return NO_ANSWER;
    case 0x80:
        if (g->dtr0 == 0xFF || g->dtr0 & 1)
            g->shortAddress = g->dtr0 == 0xFF ? -1 : (g->dtr0 >> 1) & 0x3F;
        return NO_ANSWER;
    case 0x81: g->writeEnabled = 1; return NO_ANSWER;
    case 0x91: return 0xFF;
    case 0x96: return g->shortAddress < 0 ? 0xFF : NO_ANSWER;
    case 0x97: return g->version;
    case 0x98: return g->dtr0;
    case 0x99: return g->typeCount == 0 ? 254 : g->typeCount == 1 ? g->types[0] : 0xFF;
    case 0x9C: return g->dtr1;
    case 0x9D: return g->dtr2;
    case 0xA0: return g->level;
    case 0xC0: return g->groups & 0xFF;
    case 0xC1: return g->groups >> 8;
    case 0xC2: return (int)(g->random >> 16 & 0xFF);
    case 0xC3: return (int)(g->random >> 8 & 0xFF);
    case 0xC4: return (int)(g->random & 0xFF);
    case 0xC5: return ReadMemory(g);
    default: return NO_ANSWER;
    }
}

/* One forward frame to every gear; the answers they give make the backward frame. */
int SendFrame(unsigned char address, unsigned char data, int sendTwice)
{
    int answer = NO_ANSWER, collision = 0;
    int special = address >= 0xA1 && address <= 0xCB && (address & 1);
    (void)sendTwice;

    pthread_mutex_lock(&busLock);
    for (int i = 0; powered && i < gearCount; i++) {
        Gear *g = &gear[i];
        int reply;
        if (special) {
            reply = SpecialCommand(g, address, data);
        } else {
            if (!Selected(g, address))
                continue;
            int keepsWriteEnable = (address & 1) && (data == 0x81 || data == 0x98 || data == 0x9C || data == 0x9D);
            if (!keepsWriteEnable)
                g->writeEnabled = 0;
            if (address & 1) {
                reply = Command(g, data);
            } else {
                if (data != 0xFF)
                    g->level = data;
                reply = NO_ANSWER;
            }
        }
        if (reply == NO_ANSWER)
            continue;
        collision |= answer != NO_ANSWER;
        answer = reply;
    }
    if (special && address >= 0xB1 && address <= 0xB5) {
        int shift = (0xB5 - address) * 4;
        searchAddress = (searchAddress & ~(0xFFUL << shift)) | (unsigned long)data << shift;
    }
    pthread_mutex_unlock(&busLock);
    return collision ? SEND_COLLISION : answer == NO_ANSWER ? SEND_NO_ANSWER : answer;
}

void GetDLLVersionString(char *reply)
{
    strcpy(reply, "1.0 simulated");
}

int OpenDevice(const char *serialNumber)
{
    if (!serialNumber || strcmp(serialNumber, DEVICE_SERIAL) != 0)
        return 0;
    LoadBus(getenv("DALI_BUS"));
    opened = 1;
    return 1;
}

int CloseDevice(void)
{
    opened = 0;
    return 1;
}

/* Lunatone command numbers follow the DALI command ids: -1 DIRECT ARC POWER, 0..0xFF commands,
 * 0x100 + n the special command with address byte 0xA1 + 2n, (type << 16) | opcode the commands of a
 * device type. The address is given in address-byte form, 2 * short address, 0xFE for broadcast. */
int SendData(unsigned int command, unsigned int data, unsigned short address, int sendTwice)
{
    int id = (int)command;
    if (!opened)
        return SEND_ERROR;
    if (id < 0)
        return SendFrame(address & 0xFE, (unsigned char)data, sendTwice);
    if (id >= 0x10000) {
        SendFrame(0xC1, (unsigned char)(id >> 16), 0);
        return SendFrame(address | 1, (unsigned char)id, sendTwice);
    }
    if (id >= 0x100)
        return SendFrame((unsigned char)(0xA1 + 2 * (id - 0x100)), (unsigned char)data, sendTwice);
    return SendFrame(address | 1, (unsigned char)id, sendTwice);
}

void SetBusPower(int on)
{
    pthread_mutex_lock(&busLock);
    powered = on;
    pthread_mutex_unlock(&busLock);
}

void GetDeviceInformation(char *deviceName, char *manufacturer)
{
    strcpy(deviceName, "DALI-USB");
    strcpy(manufacturer, "simulated");
}

DeviceListInfo *Scan(void)
{
    DeviceListInfo *list = calloc(1, sizeof(DeviceListInfo));
    DeviceInfo *device = calloc(1, sizeof(DeviceInfo));
    strcpy(device->SerialNumber, DEVICE_SERIAL);
    list->NumberOfDevices = 1;
    list->DeviceInfos = device;
    return list;
}

void FreeFoundDevicesWin32(DeviceListInfo *list)
{
    if (!list)
        return;
    free(list->DeviceInfos);
    free(list);
}
