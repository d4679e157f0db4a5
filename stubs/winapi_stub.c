/*
 * Stand-in for two Windows libraries, xinput1_4.dll and user32.dll, so that TiltTrace's
 * controller capture and media keys run on a machine without them (Linux here). It is not the
 * real XInput or user32: it knows only the two calls TiltTrace makes.
 *
 * XInputGetState(0, state) reports a connected pad whose sticks, triggers and buttons step along
 * a fixed eight-step script, one step per call; any other user index is "not connected".
 * SendMessage / SendMessageW print the command they were sent and report it handled.
 *
 * The test project builds it under the names the DllImports look for:
 *   cc -shared -fPIC -o xinput1_4.dll winapi_stub.c
 *   cc -shared -fPIC -o user32.dll winapi_stub.c
 */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    uint16_t buttons;
    uint8_t left_trigger, right_trigger;
    int16_t thumb_lx, thumb_ly, thumb_rx, thumb_ry;
} gamepad;

typedef struct {
    uint32_t packet_number;
    gamepad pad;
} xinput_state;

#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

/* Buttons: A (0x1000) pressed for two steps, then B (0x2000) for one. */
static const gamepad script[8] = {
    {0x0000,   0,   0,      0,      0,     0,     0},
    {0x1000,  64,   0,  16000,   8000,     0,     0},
    {0x1000, 128,  32,  32767,  16000,  9000,     0},
    {0x0000, 255,  64,  16000,      0, 20000, -9000},
    {0x0000, 128, 128,      0, -16000,     0,     0},
    {0x2000,  64, 255, -16000, -32768, -9000,  9000},
    {0x0000,   0, 128, -32768,      0,     0, 20000},
    {0x0000,   0,   0, -16000,   8000,     0,     0},
};

static uint32_t calls;

uint32_t XInputGetState(uint32_t user_index, xinput_state *state)
{
    if (user_index != 0) return ERROR_DEVICE_NOT_CONNECTED;
    calls++;
    state->packet_number = calls;
    state->pad = script[calls % 8];
    return ERROR_SUCCESS;
}

intptr_t SendMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    printf("user32 stand-in: message 0x%04x to %p, command %ld\n", message, window, (long)(lparam >> 16));
    fflush(stdout);
    return 1;
}

intptr_t SendMessage(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam)
{
    return SendMessageW(window, message, wparam, lparam);
}
