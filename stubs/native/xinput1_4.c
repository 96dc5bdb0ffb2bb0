/*
 * Stand-in for the XInput (xinput1_4.dll) calls of DorneVik.Native.NativeMethods, built as
 * libxinput1_4.so, which Mono loads for "xinput1_4.dll" through LD_LIBRARY_PATH. There are no pads
 * here: the file named by DORNEVIK_STANDIN_PADS holds them and is read afresh on every call, so a
 * change of the file is an input change. No variable or no file: no pad is connected.
 *
 * File format, one line per connected pad, fields separated by blanks:
 *   slot packet buttons left-trigger right-trigger left-x left-y right-x right-y battery-type battery-level
 *   slot            0-3; a slot without a line is not connected
 *   packet          the packet number; the caller sees a new input only when it changes
 *   buttons         XINPUT_GAMEPAD bits, e.g. 0x1000 = A, 0x2000 = B, 0x0001 = d-pad up
 *   triggers        0-255
 *   sticks          -32768..32767, up positive
 *   battery-type    0 disconnected, 1 wired, 2 alkaline, 3 NiMH, 255 unknown
 *   battery-level   0 empty, 1 low, 2 medium, 3 full
 * Numbers are decimal, or hexadecimal after 0x. Blank lines and lines starting with # are skipped.
 * Example:  0 17 0x1000 0 255 0 32767 -1200 0 2 1
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    uint16_t wButtons;
    uint8_t bLeftTrigger, bRightTrigger;
    int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;

typedef struct
{
    uint32_t dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

typedef struct { uint8_t BatteryType, BatteryLevel; } XINPUT_BATTERY_INFORMATION;

enum { Success = 0, BadArguments = 160, DeviceNotConnected = 1167, Fields = 11 };

static long number(const char *text, char **end)
{
    const char *s = text;
    while (*s == ' ' || *s == '\t') s++;
    return s[0] == '0' && (s[1] == 'x' || s[1] == 'X') ? strtol(s, end, 16) : strtol(s, end, 10);
}

/* Fills the fields of the pad in the slot; returns the XInput result code. */
static uint32_t read_pad(uint32_t slot, long field[Fields])
{
    if (slot > 3) return BadArguments;
    const char *name = getenv("DORNEVIK_STANDIN_PADS");
    FILE *f = name && *name ? fopen(name, "r") : NULL;
    if (!f) return DeviceNotConnected;
    char line[512];
    uint32_t result = DeviceNotConnected;
    while (result != Success && fgets(line, sizeof line, f))
    {
        char *at = line, *end;
        int count = 0;
        for (; count < Fields; count++, at = end)
        {
            field[count] = number(at, &end);
            if (end == at) break;
        }
        if (count == Fields && field[0] == (long)slot) result = Success;
    }
    fclose(f);
    return result;
}

uint32_t XInputGetState(uint32_t userIndex, XINPUT_STATE *state)
{
    long f[Fields];
    uint32_t result = read_pad(userIndex, f);
    if (result != Success || !state) return result;
    state->dwPacketNumber = (uint32_t)f[1];
    state->Gamepad.wButtons = (uint16_t)f[2];
    state->Gamepad.bLeftTrigger = (uint8_t)f[3];
    state->Gamepad.bRightTrigger = (uint8_t)f[4];
    state->Gamepad.sThumbLX = (int16_t)f[5];
    state->Gamepad.sThumbLY = (int16_t)f[6];
    state->Gamepad.sThumbRX = (int16_t)f[7];
    state->Gamepad.sThumbRY = (int16_t)f[8];
    return Success;
}

/* Only the gamepad's own battery (devType 0) is asked for. */
uint32_t XInputGetBatteryInformation(uint32_t userIndex, uint8_t devType, XINPUT_BATTERY_INFORMATION *information)
{
    long f[Fields];
    uint32_t result = read_pad(userIndex, f);
    (void)devType;
    if (result != Success || !information) return result;
    information->BatteryType = (uint8_t)f[9];
    information->BatteryLevel = (uint8_t)f[10];
    return Success;
}
