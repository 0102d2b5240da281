/* Stand-in for Windows' kernel32: the library's LoadLibrary, GetProcAddress and FreeLibrary imports,
   done with dlopen, dlsym and dlclose. Built as kernel32.dll and libkernel32.so, the two names the
   library imports it by. */
#include <dlfcn.h>

void* LoadLibrary(const char* dllToLoad)
{
    return dlopen(dllToLoad, RTLD_NOW);
}

/* A handle that LoadLibrary did not give finds nothing, as on Windows. */
void* GetProcAddress(void* hModule, const char* procedureName)
{
    return hModule ? dlsym(hModule, procedureName) : 0;
}

int FreeLibrary(void* hModule)
{
    return hModule && dlclose(hModule) == 0;
}
