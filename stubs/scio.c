/* Stand-in for scio.dll, the parallel port driver that ParallelPort calls (Inp32/Out32), which
 * can't be had here. Built as libscio.so; Mono's DllImport("scio.dll") finds it beside the
 * assembly. No hardware is touched: each port address latches the last byte written by Out32,
 * and Inp32 returns it. When SCIO_TRACE names a file, each Out32 appends "address value" in hex
 * to it, so what reached the port can be read afterwards. */
#include <stdio.h>
#include <stdlib.h>

static unsigned char latch[65536];

short Inp32(short portAddress)
{
    return latch[(unsigned short)portAddress];
}

void Out32(short portAddress, short value)
{
    const char *tracePath = getenv("SCIO_TRACE");
    latch[(unsigned short)portAddress] = (unsigned char)value;
    if (tracePath != NULL && *tracePath != '\0')
    {
        FILE *trace = fopen(tracePath, "a");
        if (trace != NULL)
        {
            fprintf(trace, "%X %02X\n", (unsigned short)portAddress, (unsigned char)value);
            fclose(trace);
        }
    }
}
