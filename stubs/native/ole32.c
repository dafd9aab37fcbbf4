/* Stand-in for ole32.dll's Running Object Table: CreateBindCtx, CreateItemMoniker and
   GetRunningObjectTable, COM objects with vtables. The table holds objects by their monikers'
   display names; objects live as long as the process. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;
typedef int HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define MK_E_UNAVAILABLE ((HRESULT)0x800401E3)

struct object {
    void **vtable;
    unsigned references;
    wchar16 *name;
};

struct registration {
    wchar16 *name;
    void *unknown;
};

static struct registration *table;
static unsigned registrations;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t length(const wchar16 *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    return n;
}

static wchar16 *join(const wchar16 *first, const wchar16 *second)
{
    size_t a = length(first), b = length(second);
    wchar16 *text = malloc((a + b + 1) * sizeof *text);
    memcpy(text, first, a * sizeof *text);
    memcpy(text + a, second, (b + 1) * sizeof *text);
    return text;
}

static int same(const wchar16 *a, const wchar16 *b)
{
    return length(a) == length(b) && memcmp(a, b, length(a) * sizeof *a) == 0;
}

static unsigned call_add_ref(void *unknown)
{
    return ((unsigned (*)(void *))(*(void ***)unknown)[1])(unknown);
}

static HRESULT query_interface(struct object *self, const void *iid, void **out)
{
    self->references++;
    *out = self;
    return S_OK;
}

static unsigned add_ref(struct object *self) { return ++self->references; }
static unsigned release(struct object *self) { return --self->references; }
static HRESULT not_implemented(void) { return E_NOTIMPL; }

static struct registration *find(struct object *moniker)
{
    for (unsigned i = 0; i < registrations; i++)
        if (table[i].name && same(table[i].name, moniker->name))
            return &table[i];
    return NULL;
}

static HRESULT rot_register(struct object *self, unsigned flags, void *unknown, struct object *moniker, unsigned *cookie)
{
    call_add_ref(unknown);
    pthread_mutex_lock(&lock);
    table = realloc(table, (registrations + 1) * sizeof *table);
    table[registrations].name = join(moniker->name, (const wchar16[]){ 0 });
    table[registrations].unknown = unknown;
    *cookie = ++registrations;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT rot_is_running(struct object *self, struct object *moniker)
{
    pthread_mutex_lock(&lock);
    HRESULT result = find(moniker) ? S_OK : S_FALSE;
    pthread_mutex_unlock(&lock);
    return result;
}

static HRESULT rot_get_object(struct object *self, struct object *moniker, void **unknown)
{
    pthread_mutex_lock(&lock);
    struct registration *found = find(moniker);
    *unknown = found ? found->unknown : NULL;
    pthread_mutex_unlock(&lock);
    if (!found)
        return MK_E_UNAVAILABLE;
    call_add_ref(*unknown);
    return S_OK;
}

static HRESULT moniker_display_name(struct object *self, void *bind_context, void *left, wchar16 **name)
{
    *name = join(self->name, (const wchar16[]){ 0 });
    return S_OK;
}

#define IUNKNOWN (void *)query_interface, (void *)add_ref, (void *)release
#define NI (void *)not_implemented

/* IRunningObjectTable: Register, Revoke, IsRunning, GetObject, NoteChangeTime,
   GetTimeOfLastChange, EnumRunning. */
static void *rot_vtable[] = { IUNKNOWN, (void *)rot_register, NI, (void *)rot_is_running, (void *)rot_get_object, NI, NI, NI };
/* IMoniker: IPersist (1), IPersistStream (4), then BindToObject ... GetDisplayName (13th) ... */
static void *moniker_vtable[] = { IUNKNOWN, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI, (void *)moniker_display_name, NI, NI };
/* IBindCtx: ten methods, none of which the stand-in needs. */
static void *bind_context_vtable[] = { IUNKNOWN, NI, NI, NI, NI, NI, NI, NI, NI, NI, NI };
static struct object rot = { rot_vtable, 1, NULL };

static struct object *create(void **vtable, wchar16 *name)
{
    struct object *made = malloc(sizeof *made);
    made->vtable = vtable;
    made->references = 1;
    made->name = name;
    return made;
}

HRESULT GetRunningObjectTable(unsigned reserved, struct object **table_out)
{
    rot.references++;
    *table_out = &rot;
    return S_OK;
}

HRESULT CreateBindCtx(unsigned reserved, struct object **context)
{
    *context = create(bind_context_vtable, NULL);
    return S_OK;
}

HRESULT CreateItemMoniker(const wchar16 *delimiter, const wchar16 *item, struct object **moniker)
{
    *moniker = create(moniker_vtable, join(delimiter, item));
    return S_OK;
}
