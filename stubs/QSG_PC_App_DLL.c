/*
 * Stand-in for the lighting-control unit's USB library (a device is not rebuilt here).
 * It exports only the functions that src/Device.cs calls. The unit's memory is a file:
 * the path in DEVICE_EEPROM, else eeprom.bin in the current directory; its length is the
 * memory's size. With no such file no unit is attached. Each call returns one status byte
 * with DeviceResult's values.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SUCCESS 0xFF
#define COULD_NOT_CONNECT 0x01
#define ADDRESS_OUT_OF_RANGE 0x04

static FILE *open_memory(const char *mode, long *size)
{
    const char *path = getenv("DEVICE_EEPROM");
    FILE *memory = fopen(path != NULL && path[0] != '\0' ? path : "eeprom.bin", mode);

    if (memory != NULL)
    {
        fseek(memory, 0, SEEK_END);
        *size = ftell(memory);
    }
    return memory;
}

static unsigned char transfer(int address, int count, unsigned char *buffer, int write)
{
    long size;
    size_t moved;
    FILE *memory = open_memory(write ? "r+b" : "rb", &size);

    if (memory == NULL)
        return COULD_NOT_CONNECT;
    if (address < 0 || count < 0 || (long)address + count > size)
    {
        fclose(memory);
        return ADDRESS_OUT_OF_RANGE;
    }
    fseek(memory, address, SEEK_SET);
    moved = write ? fwrite(buffer, 1, count, memory) : fread(buffer, 1, count, memory);
    fclose(memory);
    return moved == (size_t)count ? SUCCESS : COULD_NOT_CONNECT;
}

static unsigned char attached(void)
{
    long size;
    FILE *memory = open_memory("rb", &size);

    if (memory == NULL)
        return COULD_NOT_CONNECT;
    fclose(memory);
    return SUCCESS;
}

unsigned char USB_DLL_TestConnection(int *serial)
{
    unsigned char result = attached();

    if (result == SUCCESS)
        *serial = 1234567;
    return result;
}

unsigned char USB_DLL_ReadFromEEPROM(int address, int count, unsigned char *saveHere)
{
    return transfer(address, count, saveHere, 0);
}

unsigned char USB_DLL_WriteToEEPROM(int address, int count, unsigned char *copyFromHere)
{
    return transfer(address, count, copyFromHere, 1);
}

unsigned char USB_DLL_SoftRestart(void)
{
    return attached();
}

unsigned char USB_DLL_GetGrafikEyeCodeVer(unsigned char *copyToHere)
{
    unsigned char result = attached();

    if (result == SUCCESS)
        memcpy(copyToHere, "1.00A", 5);
    return result;
}
