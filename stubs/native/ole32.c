/* Stand-in for Windows' ole32.dll (COM): CoCreateInstance for the shell's FileOpenDialog only.
   The dialog shows nothing: Show answers as a user who presses OK at once on the folder it was
   opened at (SetFolder), or as one who cancels when no folder was set. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct Unk { void **v; } Unk;
typedef struct { void **v; int refs; uint32_t options; Unk *folder; } Dialog;

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IFileOpenDialog = {0xd57c7288, 0xd4ad, 0x4768, {0xbe, 0x02, 0x9d, 0x96, 0x95, 0x32, 0xd9, 0x60}};
static const GUID CLSID_FileOpenDialog = {0xDC1C5A9C, 0xE88A, 0x4dde, {0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7}};

#define ADDREF(u) ((uint32_t (*)(Unk *))(u)->v[1])(u)
#define RELEASE(u) ((uint32_t (*)(Unk *))(u)->v[2])(u)

static HRESULT QueryInterface(Dialog *d, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IFileOpenDialog, sizeof(GUID)))
    {
        *out = NULL;
        return (HRESULT)0x80004002; /* E_NOINTERFACE */
    }
    d->refs++;
    *out = d;
    return 0;
}

static uint32_t AddRef(Dialog *d) { return ++d->refs; }

static uint32_t Release(Dialog *d)
{
    if (--d->refs) return d->refs;
    if (d->folder) RELEASE(d->folder);
    free(d);
    return 0;
}

static HRESULT Show(Dialog *d, void *parent)
{
    return d->folder ? 0 : (HRESULT)0x800704C7; /* HRESULT_FROM_WIN32(ERROR_CANCELLED) */
}

static HRESULT SetOptions(Dialog *d, uint32_t fos) { d->options = fos; return 0; }
static HRESULT GetOptions(Dialog *d, uint32_t *fos) { *fos = d->options; return 0; }

static HRESULT SetFolder(Dialog *d, Unk *item)
{
    if (item) ADDREF(item);
    if (d->folder) RELEASE(d->folder);
    d->folder = item;
    return 0;
}

static HRESULT SetTitle(Dialog *d, const uint16_t *title) { return 0; }

static HRESULT GetResult(Dialog *d, Unk **item)
{
    if (!(*item = d->folder)) return (HRESULT)0x8000FFFF; /* E_UNEXPECTED */
    ADDREF(d->folder);
    return 0;
}

static HRESULT NotImpl(void) { return (HRESULT)0x80004001; }

/* IUnknown, then IFileOpenDialog's slots in FolderPicker's order. */
static void *vtbl[29] = {
    [3 ... 28] = NotImpl,
    [0] = QueryInterface, [1] = AddRef, [2] = Release, [3] = Show, [9] = SetOptions,
    [10] = GetOptions, [12] = SetFolder, [17] = SetTitle, [20] = GetResult,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_FileOpenDialog, sizeof(GUID))) return (HRESULT)0x80040154; /* REGDB_E_CLASSNOTREG */
    Dialog *d = calloc(1, sizeof(Dialog));
    d->v = vtbl;
    d->refs = 1;
    d->options = 0x1808; /* the defaults: PATHMUSTEXIST | FILEMUSTEXIST | NOCHANGEDIR */
    HRESULT hr = QueryInterface(d, iid, out);
    Release(d);
    return hr;
}
