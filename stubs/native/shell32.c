/* Stand-in for Windows' shell32.dll: SHCreateItemFromParsingName, giving an IShellItem that holds
   the path and gives it back from GetDisplayName. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { void **v; int refs; uint16_t *path; size_t size; } Item;

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellItem = {0x43826D1E, 0xE718, 0x42EE, {0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE}};

static HRESULT QueryInterface(Item *it, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IShellItem, sizeof(GUID)))
    {
        *out = NULL;
        return (HRESULT)0x80004002; /* E_NOINTERFACE */
    }
    it->refs++;
    *out = it;
    return 0;
}

static uint32_t AddRef(Item *it) { return ++it->refs; }

static uint32_t Release(Item *it)
{
    if (--it->refs) return it->refs;
    free(it->path);
    free(it);
    return 0;
}

/* Every SIGDN gives the file-system path; the caller frees the copy. */
static HRESULT GetDisplayName(Item *it, uint32_t sigdn, uint16_t **name)
{
    *name = malloc(it->size);
    memcpy(*name, it->path, it->size);
    return 0;
}

static HRESULT NotImpl(void) { return (HRESULT)0x80004001; }

static void *vtbl[8] = {
    QueryInterface, AddRef, Release, NotImpl /* BindToHandler */, NotImpl /* GetParent */,
    GetDisplayName, NotImpl /* GetAttributes */, NotImpl /* Compare */,
};

HRESULT SHCreateItemFromParsingName(const uint16_t *path, void *pbc, const GUID *iid, void **out)
{
    size_t n = 0;
    while (path[n]) n++;
    Item *it = calloc(1, sizeof(Item));
    it->v = vtbl;
    it->refs = 1;
    it->size = (n + 1) * 2;
    it->path = malloc(it->size);
    memcpy(it->path, path, it->size);
    HRESULT hr = QueryInterface(it, iid, out);
    Release(it);
    return hr;
}
