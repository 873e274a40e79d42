/* Stand-in for Windows' ole32.dll and the Shell Link COM class (CLSID 00021401-...), which this machine
   lacks. It is not Windows: CoCreateInstance hands out one object whose vtables answer IUnknown,
   IShellLinkW (SetPath, SetWorkingDirectory, SetIconLocation and SetDescription keep their values) and
   IPersistFile (Save writes a small text file at the given path holding the target, working directory,
   icon and description); every other method returns E_NOTIMPL. Mono loads it as libole32.so from
   LD_LIBRARY_PATH. Strings arrive as UTF-16. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)

typedef struct Link {
    void **shellLink;   /* IShellLinkW vtable */
    void **persistFile; /* IPersistFile vtable */
    int refs;
    WCHAR *path, *directory, *icon, *description;
} Link;

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persistFile)); }

static WCHAR *copy_wide(const WCHAR *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    WCHAR *copy = calloc(length + 1, sizeof(WCHAR));
    if (text) memcpy(copy, text, length * sizeof(WCHAR));
    return copy;
}

/* UTF-16 to UTF-8, cut to the buffer. */
static const char *utf8(const WCHAR *text, char *buffer, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) buffer[n++] = (char)c;
        else if (c < 0x800) { buffer[n++] = (char)(0xC0 | c >> 6); buffer[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { buffer[n++] = (char)(0xE0 | c >> 12); buffer[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[n++] = (char)(0x80 | (c & 0x3F)); }
        else { buffer[n++] = (char)(0xF0 | c >> 18); buffer[n++] = (char)(0x80 | (c >> 12 & 0x3F)); buffer[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buffer[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    buffer[n] = 0;
    return buffer;
}

static HRESULT query_interface(Link *link, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &link->shellLink;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &link->persistFile;
    else { *out = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}

static uint32_t release(Link *link)
{
    if (--link->refs) return link->refs;
    free(link->path); free(link->directory); free(link->icon); free(link->description); free(link);
    return 0;
}

static HRESULT link_query(void *self, const GUID *iid, void **out) { return query_interface(self, iid, out); }
static uint32_t link_add_ref(void *self) { return ++((Link *)self)->refs; }
static uint32_t link_release(void *self) { return release(self); }
static HRESULT not_implemented(void) { return E_NOTIMPL; }
static HRESULT set_description(Link *link, const WCHAR *text) { free(link->description); link->description = copy_wide(text); return S_OK; }
static HRESULT set_directory(Link *link, const WCHAR *text) { free(link->directory); link->directory = copy_wide(text); return S_OK; }
static HRESULT set_icon(Link *link, const WCHAR *text, int index) { (void)index; free(link->icon); link->icon = copy_wide(text); return S_OK; }
static HRESULT set_path(Link *link, const WCHAR *text) { free(link->path); link->path = copy_wide(text); return S_OK; }

static HRESULT persist_query(void *self, const GUID *iid, void **out) { return query_interface(from_persist(self), iid, out); }
static uint32_t persist_add_ref(void *self) { return ++from_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }

static HRESULT persist_save(void *self, const WCHAR *file_name, int remember)
{
    (void)remember;
    Link *link = from_persist(self);
    char name[4096], text[4096];
    FILE *file = fopen(utf8(file_name, name, sizeof name), "w");
    if (!file) return E_FAIL;
    fprintf(file, "[Shell link stand-in]\nTarget=%s\n", utf8(link->path, text, sizeof text));
    fprintf(file, "WorkingDirectory=%s\n", utf8(link->directory, text, sizeof text));
    fprintf(file, "Icon=%s\n", utf8(link->icon, text, sizeof text));
    fprintf(file, "Description=%s\n", utf8(link->description, text, sizeof text));
    return fclose(file) ? E_FAIL : S_OK;
}

/* IShellLinkW: IUnknown's 3, then GetPath, GetIDList, SetIDList, GetDescription, SetDescription,
   GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey, GetShowCmd,
   SetShowCmd, GetIconLocation, SetIconLocation, SetRelativePath, Resolve, SetPath. */
static void *shell_link_vtable[21] = {
    link_query, link_add_ref, link_release,
    not_implemented, not_implemented, not_implemented, not_implemented, set_description,
    not_implemented, set_directory, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented, set_icon,
    not_implemented, not_implemented, set_path,
};

/* IPersistFile: IUnknown's 3, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persist_file_vtable[9] = {
    persist_query, persist_add_ref, persist_release,
    not_implemented, not_implemented, not_implemented, persist_save, not_implemented, not_implemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)clsid; (void)outer; (void)context;
    Link *link = calloc(1, sizeof(Link));
    link->shellLink = shell_link_vtable;
    link->persistFile = persist_file_vtable;
    HRESULT result = query_interface(link, iid, out);
    if (result != S_OK) free(link);
    return result;
}
