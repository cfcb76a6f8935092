/* Stand-in for the Windows DLLs kernel32, user32 and shell32 on Linux/Mono.
 * Only the entry points the project calls. Built as libkernel32.so, libuser32.so
 * and libshell32.so so that Mono's DllImport finds it beside the assemblies. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

/* kernel32: LoadLibrary, GetProcAddress and FreeLibrary over dlopen, dlsym and dlclose; '\' reads as '/'. */
void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
        if (*c == '\\') *c = '/';
    void *module = dlopen(path, RTLD_NOW);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *procName) { return module ? dlsym(module, procName) : NULL; }

int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* user32: there are no Windows windows here, so no window is in front and none has a title. */
void *GetForegroundWindow(void) { return NULL; }

int GetWindowText(void *hWnd, char *text, int maxCount)
{
    if (text && maxCount > 0) text[0] = '\0';
    return 0;
}

int DestroyIcon(void *hIcon) { return 1; }

/* shell32: no stock icons here; hIcon stays empty and the caller takes its own. */
unsigned int SHGetStockIconInfo(unsigned int siid, unsigned int flags, void *sii) { return 0x80004005u; }
