/*
 * Stand-in for the vendor's native UsbClink.dll, which cannot be had here: the two functions
 * Pinvoke.cs declares, with its Command and Return layouts. Built into libUsbClink.so, which Mono
 * loads for DllImport("UsbClink.dll"). The packet format is this stand-in's own:
 *
 *   request: 'C' (new protocol) or 'c', command count, then per command
 *            channel, type (0 read, 1 write), size (CommandSize), register, length,
 *            and for a write its length data bytes
 *   answer:  'R', slot count, then per slot status (0 is good), length, data bytes
 *
 * The caller's buffers hold one report; the commands SimpleIO sends fit in 64 bytes.
 */
#include <stdint.h>
#include <string.h>

typedef struct
{
    int32_t Channel;
    uint8_t Data[64];
    int32_t Length;
    int32_t Register;
    int32_t Size;
    int32_t Type;
} Command;

typedef struct
{
    int32_t Status;
    int32_t Length;
    uint8_t Data[32];
} Return;

void MakePacket(int newProtocol, uint8_t *packet, int count, const Command *commands)
{
    int p = 0;
    packet[p++] = newProtocol ? 'C' : 'c';
    packet[p++] = (uint8_t)count;
    for (int i = 0; i < count; i++)
    {
        const Command *c = &commands[i];
        packet[p++] = (uint8_t)c->Channel;
        packet[p++] = (uint8_t)c->Type;
        packet[p++] = (uint8_t)c->Size;
        packet[p++] = (uint8_t)c->Register;
        packet[p++] = (uint8_t)c->Length;
        if (c->Type == 1)
        {
            memcpy(packet + p, c->Data, c->Length);
            p += c->Length;
        }
    }
}

/* Slots the answer does not hold keep the status the caller set. */
void ParsePacket(int count, Return *returns, const uint8_t *data)
{
    if (data[0] != 'R')
        return;
    int p = 2;
    for (int i = 0; i < count && i < data[1]; i++)
    {
        int length = data[p + 1];
        returns[i].Status = data[p];
        returns[i].Length = length > 32 ? 32 : length;
        memcpy(returns[i].Data, data + p + 2, returns[i].Length);
        p += 2 + length;
    }
}
