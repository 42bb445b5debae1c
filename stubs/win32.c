/* Stand-in for the Windows API and the C++ runtime: only the four routines that the program
   calls, built into libwin32.so beside it. There is no COM here; CoInitialize and
   CoUninitialize only keep COM's count of initializations on the calling thread. */
#include <stdlib.h>

static __thread int comCount;

void *new(unsigned int size)
{
    return malloc(size);
}

void delete(void *memory)
{
    free(memory);
}

/* S_OK for the first initialization on this thread, S_FALSE while already initialized. */
int CoInitialize(void *reserved)
{
    return comCount++ == 0 ? 0 : 1;
}

void CoUninitialize(void)
{
    if (comCount > 0)
        --comCount;
}
