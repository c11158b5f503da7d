/*
 * Stand-in for SnxHidLib.DLL, the Sonix ISP library of the dongle's vendor, for hosts without
 * it. Built with gcc into a shared object named SnxHidLib.DLL beside FirmwareUpdate.exe, where
 * DllImport finds it by that name. It simulates one chip on VID 0x1024, PID 0xB000, and holds
 * only the calls that Form1 makes.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define FLASH_SIZE 0x10000
#define PART_SIZE 0x100

#define ERROR_NONE 0
#define ERROR_FILE 1
#define ERROR_FORMAT 2
#define ERROR_NOT_LOADED 3

static uint8_t image[FLASH_SIZE];
static uint8_t flash[FLASH_SIZE];
static int image_size;
static int written;
static int writing;
static uint16_t last_error;

int32_t SnxISP_GetDevNum(uint16_t vid, uint16_t pid)
{
    return vid == 0x1024 && pid == 0xB000 ? 1 : 0;
}

void SnxISP_SetDevIndex(int32_t index)
{
    (void)index;
}

static int hex_byte(const char *text, int *value)
{
    unsigned int byte;
    if (sscanf(text, "%2x", &byte) != 1)
    {
        return 0;
    }
    *value = (int)byte;
    return 1;
}

/* Reads the data records of an Intel HEX file into the image; stops at the end-of-file record. */
int SnxISP_LoadHexFileData(const char *file_name)
{
    char line[600];
    FILE *file = fopen(file_name, "r");
    image_size = 0;
    if (file == NULL)
    {
        last_error = ERROR_FILE;
        return 0;
    }

    memset(image, 0xFF, sizeof(image));
    last_error = ERROR_FORMAT;
    while (fgets(line, sizeof(line), file) != NULL)
    {
        int length, address_high, address_low, type, value, sum, i;
        if (line[0] != ':' || !hex_byte(line + 1, &length) || !hex_byte(line + 3, &address_high)
            || !hex_byte(line + 5, &address_low) || !hex_byte(line + 7, &type)
            || strlen(line) < (size_t)(11 + 2 * length)
            || (address_high << 8) + address_low + length > FLASH_SIZE)
        {
            break;
        }

        int address = (address_high << 8) | address_low;
        sum = length + address_high + address_low + type;
        for (i = 0; i <= length && hex_byte(line + 9 + 2 * i, &value); i++)
        {
            sum += value;
            if (i < length && type == 0)
            {
                image[address + i] = (uint8_t)value;
            }
        }
        if (i <= length || (sum & 0xFF) != 0)
        {
            break;
        }
        if (type == 0 && address + length > image_size)
        {
            image_size = address + length;
        }
        if (type == 1)
        {
            last_error = image_size > 0 ? ERROR_NONE : ERROR_FORMAT;
            break;
        }
    }
    fclose(file);
    if (last_error != ERROR_NONE)
    {
        image_size = 0;
    }
    return last_error == ERROR_NONE;
}

uint16_t SnxISP_StartISP(void)
{
    if (image_size == 0)
    {
        last_error = ERROR_NOT_LOADED;
        return last_error;
    }
    written = 0;
    writing = 1;
    last_error = ERROR_NONE;
    return last_error;
}

/* Writes the next part of the image into the chip and returns the percentage written. */
int32_t SnxISP_GetISPProcessPos(void)
{
    if (writing)
    {
        int part = image_size - written < PART_SIZE ? image_size - written : PART_SIZE;
        memcpy(flash + written, image + written, part);
        written += part;
        writing = written < image_size;
    }
    return image_size == 0 ? 0 : written * 100 / image_size;
}

int SnxISP_IsWorkFinished(void)
{
    return !writing;
}

uint16_t SnxISP_GetLastErrorCode(void)
{
    return last_error;
}
