/* Stand-in for Windows' kernel32.dll, for Mono only: the two calls that NativeMethods makes,
 * LoadLibrary and GetProcAddress, over dlopen and dlsym. KeyShotSwAddIn.dll.config maps
 * kernel32.dll to this library on systems other than Windows. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return module ? dlsym(module, procName) : 0;
}
