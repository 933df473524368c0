/* Stand-in for the COM runtime's ole32 under Mono: CoCreateInstance hands out the one object
 * that managed code registered here (the card terminal stand-in), whatever class is asked for. */
typedef struct Unknown Unknown;
struct Unknown
{
    struct
    {
        int (*QueryInterface)(Unknown *self, const void *iid, void **object);
    } *vtable;
};

static Unknown *registered;

void RegisterObject(Unknown *object)
{
    registered = object;
}

int CoCreateInstance(const void *clsid, void *outer, unsigned context, const void *iid, void **object)
{
    *object = 0;
    if (!registered)
        return 0x80040154; /* REGDB_E_CLASSNOTREG */
    return registered->vtable->QueryInterface(registered, iid, object);
}
