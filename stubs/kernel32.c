/* Stand-in for kernel32.dll on Linux: the three functions LibraryUnloader calls, over dlopen,
   dlsym and dlclose. ExtractText.exe.config maps kernel32.dll here under Mono only.
   RTLD_NODELETE keeps a freed library mapped: Mono releases COM objects at exit, after
   LibraryHandleTracker may have freed the library that serves them. */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_NODELETE);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
