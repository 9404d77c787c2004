/* Stand-in for user32.dll, Windows' window manager, which is not rebuilt here: only the calls
   the dashboard's Program makes. The user closes the shown window at once: if it is the main
   window (libsciter's handle says so), GetMessage answers WM_QUIT and the message loop ends; else
   no message ever comes and GetMessage waits for good. MessageBox writes its caption and text to
   stderr; the others do nothing. */
#include <stdio.h>
#include <unistd.h>
#include "utf16.h"

static int *shown;

int GetMessage(void *msg, void *hwnd, unsigned min, unsigned max)
{
    (void)msg; (void)hwnd; (void)min; (void)max;
    if (shown && *shown) return 0;
    for (;;) pause();
}
int TranslateMessage(void *msg) { (void)msg; return 1; }
void *DispatchMessage(void *msg) { (void)msg; return 0; }
int ShowWindow(void *hwnd, int cmd) { (void)cmd; shown = hwnd; return 1; }
int UpdateWindow(void *hwnd) { (void)hwnd; return 1; }
int SetWindowText(void *hwnd, const uint16_t *text) { (void)hwnd; (void)text; return 1; }
void *LoadImage(void *hinst, const uint16_t *name, unsigned type, int cx, int cy, unsigned load)
{
    static int image;
    (void)hinst; (void)name; (void)type; (void)cx; (void)cy; (void)load;
    return &image;
}
void *SendMessage(void *hwnd, unsigned msg, void *wparam, void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

int MessageBox(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char t[8192], c[512];
    (void)hwnd; (void)type;
    utf16_to_utf8(text, t, sizeof t);
    utf16_to_utf8(caption, c, sizeof c);
    fprintf(stderr, "%s: %s\n", c, t);
    return 1; /* IDOK */
}
