/* Stand-in for the four kernel32.dll calls that src/Shimmy.cs makes to load the native engine
   on Windows. Built to libkernel32.so, which src/SimpleLPR2.dll.config maps kernel32.dll to for
   Mono. LoadLibrary, GetProcAddress and FreeLibrary hand on to dlopen, dlsym and dlclose.
   SetDllDirectory has nothing to do here: the engine's own dependencies come from the system's
   library path. */

#include <dlfcn.h>
#include <stdint.h>

void *LoadLibrary(const char *lpFileName)
{
	return dlopen(lpFileName, RTLD_NOW | RTLD_LOCAL);
}

void SetDllDirectory(const char *lpFileName)
{
}

intptr_t FreeLibrary(void *library)
{
	return dlclose(library) == 0;
}

void *GetProcAddress(void *hModule, const char *procedureName)
{
	return dlsym(hModule, procedureName);
}
