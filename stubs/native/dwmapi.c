/* Stand-in for dwmapi.dll (built into libdwmapi.so): the desktop window manager calls MainForm makes
   answer S_OK. */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t hwnd, int attr, const void *value, int size) { return 0; }

int DwmExtendFrameIntoClientArea(intptr_t hwnd, const void *margins) { return 0; }
