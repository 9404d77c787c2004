/* Stand-in for sciter.dll, the Sciter HTML renderer, which is not rebuilt here: SciterAPI()
   hands out a table laid out as the dashboard's Program.Fn reads it (a 4-byte version, then one
   function pointer a slot from offset 8). Slot 30 makes a "window" (a non-zero handle, nothing
   is drawn) that points at an int: non-zero when it was made with SW_MAIN (0x80), the flag for a
   window whose closing ends the application; slot 6 "loads" the page and succeeds only when the
   file can be read. */
#include <stdio.h>
#include "utf16.h"

static int window;

static void *create_window(unsigned flags, void *frame, void *delegate, void *param, void *parent)
{
    (void)frame; (void)delegate; (void)param; (void)parent;
    window = (flags & 0x80) != 0;
    return &window;
}

static int load_file(void *hwnd, const uint16_t *filename)
{
    char path[4096];
    FILE *f;
    (void)hwnd;
    utf16_to_utf8(filename, path, sizeof path);
    if (!(f = fopen(path, "rb"))) return 0;
    fclose(f);
    return 1;
}

static struct { uint32_t version, pad; void *slot[31]; } api;

void *SciterAPI(void)
{
    api.version = 1;
    api.slot[6] = (void *)load_file;
    api.slot[30] = (void *)create_window;
    return &api;
}
