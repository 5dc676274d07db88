/* A plain stand-in for the help viewer's COM automation server and for the one runtime call that
   creates it, CoCreateInstance: built as libole32.so, which Mono on Linux loads for "ole32.dll".
   It keeps the topics shown (its contents, in the order first shown), the current topic, the open
   pane, the index keyword, the collection, the filter and the advised IVsHelpEvents sinks, and
   journals each call it receives on standard output, or in the file HELP_VIEWER_JOURNAL names. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int HRESULT;
typedef unsigned short *BSTR;
typedef struct { unsigned a; unsigned short b, c; unsigned char d[8]; } GUID;
typedef struct Viewer Viewer;
typedef struct { void **vt; Viewer *owner; } Unk; /* an interface pointer; owner is set on the viewer's own */
#define E_FAIL ((HRESULT)0x80004005)
#define CALL(p, slot, type, ...) (((type)(p)->vt[slot])((p), ##__VA_ARGS__))
#define VIEWER(a) {a, 0x19E4, 0x11D3, {0xB8, 0x6B, 0, 0xC0, 0x4F, 0x79, 0xF8, 2}}
static const GUID CLSID_Viewer = VIEWER(0x4A79114D), IID_Help = VIEWER(0x4A791148),
    IID_Events = {0x507E4490, 0x5A8C, 0x11D3, {0xB8, 0x97, 0, 0xC0, 0x4F, 0x79, 0xF8, 2}},
    IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}}, IID_IDispatch = {0x20400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}},
    IID_Container = {0xB196B284, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 7}},
    IID_Point = {0xB196B286, 0xBAB4, 0x101A, {0xB6, 0x9C, 0, 0xAA, 0, 0x34, 0x1D, 7}};

typedef struct { unsigned cookie; Unk *events; } Sink;
struct Viewer {
    Unk help, container, point; /* help first: a Viewer * is its Help pointer */
    int refs, point_refs, ntopics, current, nsinks;
    unsigned last_cookie;
    BSTR *topics, keyword, collection, filter;
    const char *pane;
    Sink *sinks;
};

static unsigned short empty[1];
static int is(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }
static unsigned blen(BSTR s) { return s ? ((unsigned *)s)[-1] / 2 : 0; }
static void bfree(BSTR s) { if (s) free((unsigned *)s - 1); }
static int beq(BSTR a, BSTR b) { return blen(a) == blen(b) && !memcmp(a ? a : empty, b ? b : empty, 2 * blen(a)); }
static BSTR bmake(const unsigned short *text, unsigned n) { /* Mono frees a returned BSTR with free(p - 4) */
    unsigned *p = calloc(1, 4 + 2 * n + 2);
    if (text) memcpy(p + 1, text, 2 * n);
    *p = 2 * n;
    return (BSTR)(p + 1);
}
static BSTR bdup(BSTR s) { return bmake(s, blen(s)); }

static char *ascii(BSTR s) { /* the text for the journal, in one of four rotating buffers; past ASCII, '?' */
    static char bufs[4][1024];
    static int k;
    char *o = bufs[k++ & 3];
    unsigned i = 0;
    for (; i < blen(s) && i < 1023; i++) o[i] = s[i] < 0x80 ? s[i] : '?';
    o[i] = 0;
    return o;
}

static HRESULT journal(HRESULT hr, const char *format, ...) {
    const char *name = getenv("HELP_VIEWER_JOURNAL");
    FILE *file = name ? fopen(name, "a") : NULL, *out = file ? file : stdout;
    va_list args;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fprintf(out, " -> 0x%08X\n", (unsigned)hr);
    if (file) fclose(file); else fflush(out);
    return hr;
}

static int find(Viewer *v, BSTR url) {
    for (int i = 0; i < v->ntopics; i++) if (beq(v->topics[i], url)) return i;
    return -1;
}

static BSTR show(Viewer *v, BSTR url) { /* url becomes the current topic, and joins the contents if new */
    if ((v->current = find(v, url)) < 0) {
        v->topics = realloc(v->topics, (v->ntopics + 1) * sizeof(BSTR));
        v->topics[v->current = v->ntopics++] = bdup(url);
    }
    return url;
}

static void close_viewer(Viewer *v) {
    while (v->ntopics) bfree(v->topics[--v->ntopics]);
    v->pane = NULL, v->current = -1;
}

static int drop(Viewer *v) {
    if (--v->refs) return v->refs;
    for (int i = 0; i < v->nsinks; i++) CALL(v->sinks[i].events, 2, unsigned (*)(Unk *));
    close_viewer(v);
    bfree(v->keyword), bfree(v->collection), bfree(v->filter);
    free(v->topics), free(v->sinks), free(v);
    return 0;
}

static HRESULT AddRef(Unk *p) { return journal(++p->owner->refs, "AddRef()"); }
static HRESULT Release(Unk *p) { return journal(drop(p->owner), "Release()"); }
static HRESULT PointAddRef(Unk *p) { p->owner->refs++; return journal(++p->owner->point_refs, "point.AddRef()"); }
static HRESULT PointRelease(Unk *p) { int n = --p->owner->point_refs; drop(p->owner); return journal(n, "point.Release()"); }
static HRESULT NotImplemented(void) { return journal(0x80004001, "(an IDispatch or Enum member)"); }

static HRESULT QueryInterface(Unk *p, const GUID *iid, Unk **out) {
    Viewer *v = p->owner;
    *out = is(iid, &IID_IUnknown) || is(iid, &IID_IDispatch) || is(iid, &IID_Help) ? &v->help
           : is(iid, &IID_Container) ? &v->container : is(iid, &IID_Point) ? &v->point : NULL;
    if (*out) CALL(*out, 1, HRESULT (*)(Unk *));
    return journal(*out ? 0 : 0x80004002, "QueryInterface(%08X)", iid->a);
}
static HRESULT PointQueryInterface(Unk *p, const GUID *iid, Unk **out) { /* the point has its own identity */
    if ((*out = is(iid, &IID_IUnknown) || is(iid, &IID_Point) ? p : NULL)) PointAddRef(p);
    return journal(*out ? 0 : 0x80004002, "point.QueryInterface(%08X)", iid->a);
}

#define PANE(name) static HRESULT name(Viewer *v) { v->pane = #name; return journal(0, #name "()"); }
PANE(Contents) PANE(Index) PANE(Search) PANE(IndexResults) PANE(SearchResults) PANE(FilterUI)
static HRESULT CanShowFilterUI(Viewer *v) { return journal(0, "CanShowFilterUI()"); }

static HRESULT by_id(Viewer *v, const char *name, BSTR file, unsigned id) { /* shows file#id */
    char number[16];
    unsigned n = blen(file), m = snprintf(number, sizeof number, "#%u", id);
    BSTR topic = bmake(NULL, n + m);
    if (file) memcpy(topic, file, 2 * n);
    for (unsigned i = 0; i < m; i++) topic[n + i] = number[i];
    journal(0, "%s(%s, %u): shows %s", name, ascii(file), id, ascii(show(v, topic)));
    bfree(topic);
    return 0;
}
static HRESULT DisplayTopicFromId(Viewer *v, BSTR file, unsigned id) { return by_id(v, "DisplayTopicFromId", file, id); }
static HRESULT DisplayTopicFrom_OLD_Help(Viewer *v, BSTR file, unsigned id) { return by_id(v, "DisplayTopicFrom_OLD_Help", file, id); }
static HRESULT DisplayTopicFromURL(Viewer *v, BSTR url) { return journal(0, "DisplayTopicFromURL(%s): shows %s", ascii(url), ascii(show(v, url))); }

static HRESULT DisplayTopicFromURLEx(Viewer *v, BSTR url, Unk *events) {
    if (events) CALL(events, 7, HRESULT (*)(Unk *, BSTR, void *), url, NULL);
    journal(0, "DisplayTopicFromURLEx(%s, %s): shows %s", ascii(url), events ? "events" : "null", ascii(show(v, url)));
    if (events) CALL(events, 8, HRESULT (*)(Unk *, BSTR, void *), url, NULL);
    return 0;
}

static HRESULT by_keyword(Viewer *v, const char *name, BSTR keyword) { /* the first topic whose URL holds it */
    unsigned m = blen(keyword);
    for (int i = 0; i < v->ntopics; i++)
        for (unsigned j = 0; m && j + m <= blen(v->topics[i]); j++)
            if (!memcmp(v->topics[i] + j, keyword, 2 * m)) return journal(0, "%s(%s): shows %s", name, ascii(keyword), ascii(show(v, v->topics[i])));
    return journal(E_FAIL, "%s(%s)", name, ascii(keyword));
}
static HRESULT DisplayTopicFromKeyword(Viewer *v, BSTR keyword) { return by_keyword(v, "DisplayTopicFromKeyword", keyword); }
static HRESULT DisplayTopicFromF1Keyword(Viewer *v, BSTR keyword) { return by_keyword(v, "DisplayTopicFromF1Keyword", keyword); }

static HRESULT in_contents(Viewer *v, const char *name, BSTR url) { return journal(find(v, url) < 0 ? E_FAIL : 0, "%s(%s)", name, ascii(url)); }
static HRESULT SyncContents(Viewer *v, BSTR url) { return in_contents(v, "SyncContents", url); }
static HRESULT CanSyncContents(Viewer *v, BSTR url) { return in_contents(v, "CanSyncContents", url); }

static HRESULT step(Viewer *v, const char *name, BSTR url, int by, BSTR *out) {
    int i = find(v, url);
    if (i < 0 || i + by < 0 || i + by >= v->ntopics) return journal(E_FAIL, "%s(%s)", name, ascii(url));
    return journal(0, "%s(%s) = %s", name, ascii(url), ascii(*out = bdup(v->topics[i + by])));
}
static HRESULT GetNextTopic(Viewer *v, BSTR url, BSTR *out) { return step(v, "GetNextTopic", url, 1, out); }
static HRESULT GetPrevTopic(Viewer *v, BSTR url, BSTR *out) { return step(v, "GetPrevTopic", url, -1, out); }

static HRESULT Close(Viewer *v) { close_viewer(v); return journal(0, "Close()"); }

static HRESULT SyncIndex(Viewer *v, BSTR keyword, int show) {
    bfree(v->keyword);
    v->keyword = bdup(keyword);
    if (show) v->pane = "Index";
    return journal(0, "SyncIndex(%s, %d)", ascii(keyword), show);
}

static HRESULT SetCollection(Viewer *v, BSTR collection, BSTR filter) {
    int new_collection = !beq(collection, v->collection), new_filter = !beq(filter, v->filter);
    bfree(v->collection), bfree(v->filter);
    v->collection = bdup(collection), v->filter = bdup(filter);
    for (int i = 0; i < v->nsinks; i++)
        if (new_collection) CALL(v->sinks[i].events, 8, HRESULT (*)(Unk *, BSTR, BSTR), v->collection, v->filter);
        else if (new_filter) CALL(v->sinks[i].events, 7, HRESULT (*)(Unk *, BSTR), v->filter);
    return journal(0, "SetCollection(%s, %s): sends %s to %d sinks", ascii(collection), ascii(filter),
                   new_collection ? "OnCollectionChanged" : new_filter ? "OnFilterChanged" : "nothing", v->nsinks);
}

static HRESULT GetObject(Viewer *v, BSTR moniker, BSTR options, Unk **out) {
    int found = v->collection && beq(moniker, v->collection);
    if (found) AddRef(*out = &v->help);
    return journal(found ? 0 : E_FAIL, "GetObject(%s, %s)%s", ascii(moniker), ascii(options), found ? " = the viewer" : "");
}

static HRESULT FindConnectionPoint(Unk *p, const GUID *iid, Unk **out) {
    if ((*out = is(iid, &IID_Events) ? &p->owner->point : NULL)) PointAddRef(*out);
    return journal(*out ? 0 : 0x80040200, "FindConnectionPoint(%08X)", iid->a); /* CONNECT_E_NOCONNECTION */
}

static HRESULT GetConnectionInterface(Unk *p, GUID *out) { *out = IID_Events; return journal(0, "GetConnectionInterface()"); }
static HRESULT GetConnectionPointContainer(Unk *p, Unk **out) {
    p->owner->refs++;
    *out = &p->owner->container;
    return journal(0, "GetConnectionPointContainer()");
}

static HRESULT Advise(Unk *p, Unk *sink, unsigned *cookie) {
    Viewer *v = p->owner;
    Unk *events;
    HRESULT hr = CALL(sink, 0, HRESULT (*)(Unk *, const GUID *, Unk **), &IID_Events, &events); /* keeps the sink */
    if (hr) return journal(hr, "Advise()");
    v->sinks = realloc(v->sinks, (v->nsinks + 1) * sizeof(Sink));
    v->sinks[v->nsinks++] = (Sink){*cookie = ++v->last_cookie, events};
    return journal(0, "Advise() = cookie %u", *cookie);
}

static HRESULT Unadvise(Unk *p, unsigned cookie) {
    Viewer *v = p->owner;
    for (int i = 0; i < v->nsinks; i++)
        if (v->sinks[i].cookie == cookie) {
            CALL(v->sinks[i].events, 2, unsigned (*)(Unk *));
            memmove(v->sinks + i, v->sinks + i + 1, (--v->nsinks - i) * sizeof(Sink));
            return journal(0, "Unadvise(%u)", cookie);
        }
    return journal(0x80040200, "Unadvise(%u)", cookie);
}

static void *help_vt[] = {QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, Contents, Index, Search, IndexResults, SearchResults, DisplayTopicFromId, DisplayTopicFromURL,
    DisplayTopicFromURLEx, DisplayTopicFromKeyword, DisplayTopicFromF1Keyword, DisplayTopicFrom_OLD_Help,
    SyncContents, CanSyncContents, GetNextTopic, GetPrevTopic, FilterUI, CanShowFilterUI, Close, SyncIndex,
    SetCollection, GetObject};
static void *container_vt[] = {QueryInterface, AddRef, Release, NotImplemented, FindConnectionPoint};
static void *point_vt[] = {PointQueryInterface, PointAddRef, PointRelease, GetConnectionInterface,
    GetConnectionPointContainer, Advise, Unadvise, NotImplemented};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, Unk **out) {
    Viewer *v = is(clsid, &CLSID_Viewer) ? calloc(1, sizeof(Viewer)) : NULL;
    HRESULT hr = 0x80040154; /* REGDB_E_CLASSNOTREG */
    *out = NULL;
    if (v) {
        v->help = (Unk){help_vt, v}, v->container = (Unk){container_vt, v}, v->point = (Unk){point_vt, v}, v->current = -1;
        if ((hr = QueryInterface(&v->help, iid, out))) free(v);
    }
    return journal(hr, "CoCreateInstance(%08X)", clsid->a);
}
