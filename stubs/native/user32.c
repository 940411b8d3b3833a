/* Stand-in for the user32.dll functions that the app's MainForm calls (built into libuser32.so):
   each answers as Windows does on success. */
#include <stdint.h>

int GetSystemMetrics(int index)
{
    /* SM_CYFRAME and SM_CXPADDEDBORDER at 96 DPI */
    return index == 33 || index == 92 ? 4 : 0;
}

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk) { return 1; }

int UnregisterHotKey(intptr_t hwnd, int id) { return 1; }

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
