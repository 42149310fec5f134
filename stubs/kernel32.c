/* Stand-in for Windows' kernel32.dll under Mono, mapped by LevelHorizon.dll.config: no Windows
   module is loaded here, so GetModuleHandle finds none and returns 0. */
#include <stddef.h>

void *GetModuleHandle(const void *moduleName) {
    return NULL;
}
