/* Stand-in for the Windows API calls of Gambit.exe (user32.dll and kernel32.dll), which Mono
 * answers from this library when it is loaded with LD_PRELOAD. */
#include <stdio.h>
#include <stdint.h>

int SetProcessDPIAware(void) { return 1; }

int FlashWindow(void *hwnd, int invert) {
  printf("FlashWindow: flashed window %p\n", hwnd);
  fflush(stdout);
  return 0;
}

/* The path arrives as UTF-16; the handle is only a token that the file can be opened. */
void *LoadLibraryW(const uint16_t *path) {
  char name[4096], *p = name;
  for (; *path && p < name + sizeof name - 4; path++)
    if (*path < 0x80) *p++ = (char)*path;
    else if (*path < 0x800) { *p++ = 0xC0 | *path >> 6; *p++ = 0x80 | (*path & 0x3F); }
    else { *p++ = 0xE0 | *path >> 12; *p++ = 0x80 | (*path >> 6 & 0x3F); *p++ = 0x80 | (*path & 0x3F); }
  *p = 0;
  FILE *f = fopen(name, "rb");
  if (!f) return NULL;
  fclose(f);
  return (void *)1;
}
