/* Stand-in for the Windows loader (kernel32.dll): LoadLibrary through dlopen. */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
}
