/*
 * Stand-in for Windows' ole32.dll (built as libole32.so beside the agent): CoCreateInstance as Mono calls
 * it, handed over to an activator that the host registers with SetActivator. The activator returns the
 * new object's IUnknown, or null when the class is not registered.
 */
typedef void *(*activator_fn)(const void *clsid);

static activator_fn activator;

void SetActivator(activator_fn fn)
{
	activator = fn;
}

void *CoCreateInstance(const void *clsid, void *outer, unsigned int context, const void *iid)
{
	return activator ? activator(clsid) : 0;
}
