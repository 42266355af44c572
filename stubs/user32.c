/* Stand-in for Windows' user32.dll under Mono: the two functions that OnlineSetup imports to drag its
   borderless window. There is no window manager call for them here, so they do nothing. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam) { return 0; }
