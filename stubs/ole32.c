/* Stand-in for Windows' ole32.dll (built as libole32.so): the two calls the project makes,
   GetRunningObjectTable and CreateBindCtx, over the managed running object table that the
   CAD stand-in (RunningObjectTable.cs) hands over once through SetRunningObjectTable. */
#include <stddef.h>

typedef struct IUnknown IUnknown;
typedef struct {
    int (*QueryInterface)(IUnknown *self, const void *iid, void **out);
    unsigned (*AddRef)(IUnknown *self);
    unsigned (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { IUnknownVtbl *vtbl; };

static IUnknown *table;

void SetRunningObjectTable(IUnknown *rot)
{
    rot->vtbl->AddRef(rot);
    table = rot;
}

int GetRunningObjectTable(unsigned reserved, IUnknown **rot)
{
    *rot = table;
    if (!table) return 0x80004005; /* E_FAIL */
    table->vtbl->AddRef(table);
    return 0;
}

/* The stand-in's item monikers need no bind context, so none is made. */
int CreateBindCtx(unsigned reserved, void **bindCtx)
{
    *bindCtx = NULL;
    return 0;
}
