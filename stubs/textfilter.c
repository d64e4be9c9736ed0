/* Stand-in for a Windows IFilter library: a plain-text filter with DllGetClassObject, a class
   factory and an object with IFilter and IPersistFile, laid out per the Windows COM ABI.
   Load reads the file as UTF-8; GetChunk hands out one text chunk per line, its line end
   included. Members nobody calls answer E_NOTIMPL. register.sh registers it. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint32_t ULONG;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

typedef struct
{
    ULONG idChunk;
    int breakType;
    int flags;
    ULONG locale;
    GUID guidPropSet;
    ULONG ulKind;
    union { ULONG propid; WCHAR *lpwstr; } id;
    ULONG idChunkSource, cwcStartSource, cwcLenSource;
} STAT_CHUNK;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define FILTER_E_END_OF_CHUNKS ((HRESULT)0x80041700)
#define FILTER_E_NO_MORE_TEXT ((HRESULT)0x80041701)
#define FILTER_S_LAST_TEXT ((HRESULT)0x00041709)
#define SAME(a, b) (memcmp(a, b, sizeof(GUID)) == 0)

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IClassFactory = {1, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x10B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IFilter = {0x89BCB740, 0x6119, 0x101A, {0xBC, 0xB7, 0x00, 0xDD, 0x01, 0x06, 0x55, 0xAF}};
/* This filter's CLSID, {5E7A0C3D-9B1F-4A26-8C4E-2D6B1F0A9E31}, as the build registers it */
static const GUID CLSID_TextFilter = {0x5E7A0C3D, 0x9B1F, 0x4A26, {0x8C, 0x4E, 0x2D, 0x6B, 0x1F, 0x0A, 0x9E, 0x31}};
/* The property a chunk of contents belongs to: PSGUID_STORAGE, PID_STG_CONTENTS */
static const GUID PSGUID_STORAGE = {0xB725F130, 0x47EF, 0x101A, {0xA5, 0xF1, 0x02, 0x60, 0x8C, 0x9E, 0xEB, 0xAC}};

typedef struct
{
    void **filterVtbl; /* IFilter, and the object's IUnknown */
    void **persistVtbl; /* IPersistFile */
    ULONG refs;
    WCHAR *text;
    size_t length, chunkEnd, textPos;
    ULONG chunkId;
} TextFilter;

static TextFilter *FromPersist(void *persist)
{
    return (TextFilter *)((void ***)persist - 1);
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

static ULONG FilterAddRef(TextFilter *self)
{
    return __sync_add_and_fetch(&self->refs, 1);
}

static HRESULT FilterQueryInterface(TextFilter *self, const GUID *iid, void **out)
{
    if (SAME(iid, &IID_IUnknown) || SAME(iid, &IID_IFilter))
        *out = &self->filterVtbl;
    else if (SAME(iid, &IID_IPersistFile))
        *out = &self->persistVtbl;
    else
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    FilterAddRef(self);
    return S_OK;
}

static ULONG FilterRelease(TextFilter *self)
{
    ULONG refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0)
    {
        free(self->text);
        free(self);
    }
    return refs;
}

static HRESULT Init(TextFilter *self, ULONG flags, ULONG attributeCount, void *attributes, ULONG *outFlags)
{
    *outFlags = 0;
    return S_OK;
}

static HRESULT GetChunk(TextFilter *self, STAT_CHUNK *chunk)
{
    size_t start = self->chunkEnd, end = start;
    if (start >= self->length)
        return FILTER_E_END_OF_CHUNKS;
    while (end < self->length && self->text[end++] != '\n')
        ;
    memset(chunk, 0, sizeof *chunk);
    chunk->idChunk = chunk->idChunkSource = ++self->chunkId;
    chunk->flags = 1; /* CHUNK_TEXT */
    chunk->guidPropSet = PSGUID_STORAGE;
    chunk->ulKind = 1; /* PRSPEC_PROPID */
    chunk->id.propid = 19; /* PID_STG_CONTENTS */
    chunk->cwcStartSource = start;
    chunk->cwcLenSource = end - start;
    self->textPos = start;
    self->chunkEnd = end;
    return S_OK;
}

static HRESULT GetText(TextFilter *self, ULONG *count, WCHAR *buffer)
{
    size_t n = self->chunkEnd - self->textPos;
    if (n == 0)
        return FILTER_E_NO_MORE_TEXT;
    if (n > *count)
        n = *count;
    memcpy(buffer, self->text + self->textPos, n * sizeof(WCHAR));
    self->textPos += n;
    *count = n;
    return self->textPos == self->chunkEnd ? FILTER_S_LAST_TEXT : S_OK;
}

/* Converts between encodings with iconv; returns the bytes written */
static size_t Convert(const char *to, const char *from, const void *in, size_t inBytes, void *out, size_t outBytes)
{
    iconv_t converter = iconv_open(to, from);
    char *inPtr = (char *)in, *outPtr = out;
    size_t outLeft = outBytes;
    iconv(converter, &inPtr, &inBytes, &outPtr, &outLeft);
    iconv_close(converter);
    return outBytes - outLeft;
}

static HRESULT PersistQueryInterface(void *self, const GUID *iid, void **out)
{
    return FilterQueryInterface(FromPersist(self), iid, out);
}

static ULONG PersistAddRef(void *self)
{
    return FilterAddRef(FromPersist(self));
}

static ULONG PersistRelease(void *self)
{
    return FilterRelease(FromPersist(self));
}

static HRESULT Load(void *persist, const WCHAR *fileName, ULONG mode)
{
    TextFilter *self = FromPersist(persist);
    char path[4096];
    size_t nameLength = 0, size;
    while (fileName[nameLength])
        nameLength++;
    path[Convert("UTF-8", "UTF-16LE", fileName, nameLength * sizeof(WCHAR), path, sizeof path - 1)] = 0;
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return STG_E_FILENOTFOUND;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    char *bytes = malloc(size + 1);
    size = fread(bytes, 1, size, file);
    fclose(file);
    free(self->text);
    self->text = malloc((size + 1) * sizeof(WCHAR));
    self->length = Convert("UTF-16LE", "UTF-8", bytes, size, self->text, size * sizeof(WCHAR)) / sizeof(WCHAR);
    self->chunkEnd = self->textPos = 0;
    free(bytes);
    return S_OK;
}

static void *filterVtbl[] = {FilterQueryInterface, FilterAddRef, FilterRelease, Init, GetChunk, GetText,
                             NotImplemented, NotImplemented};
static void *persistVtbl[] = {PersistQueryInterface, PersistAddRef, PersistRelease, NotImplemented, NotImplemented,
                              Load, NotImplemented, NotImplemented, NotImplemented};

static HRESULT FactoryQueryInterface(void *self, const GUID *iid, void **out)
{
    if (!SAME(iid, &IID_IUnknown) && !SAME(iid, &IID_IClassFactory))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    return S_OK;
}

/* The factory is one static object: AddRef and Release count nothing */
static ULONG FactoryRefs(void *self)
{
    return 1;
}

static HRESULT CreateInstance(void *self, void *outer, const GUID *iid, void **out)
{
    TextFilter *filter = calloc(1, sizeof *filter);
    filter->filterVtbl = filterVtbl;
    filter->persistVtbl = persistVtbl;
    filter->refs = 1;
    HRESULT result = FilterQueryInterface(filter, iid, out);
    FilterRelease(filter);
    return result;
}

static void *factoryVtbl[] = {FactoryQueryInterface, FactoryRefs, FactoryRefs, CreateInstance, NotImplemented};
static void *factory = factoryVtbl;

HRESULT DllGetClassObject(const GUID *clsid, const GUID *iid, void **out)
{
    if (!SAME(clsid, &CLSID_TextFilter))
    {
        *out = NULL;
        return CLASS_E_CLASSNOTAVAILABLE;
    }
    return FactoryQueryInterface(&factory, iid, out);
}
