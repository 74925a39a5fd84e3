/* Stand-in for the few user32.dll calls that TalraRel makes, for Mono on Linux, where there is no
   user32: the window menu and cue banners are Windows' own, so each call only reports success. */
#include <stdint.h>

void *GetSystemMenu(void *hwnd, int revert) { return hwnd; }

int AppendMenuW(void *menu, int flags, intptr_t id, const uint16_t *text) { return 1; }

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const uint16_t *lparam) { return 1; }
