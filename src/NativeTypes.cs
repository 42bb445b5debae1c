// Types that only the native declarations in Module point to; nothing reads a member of them.
internal struct _RTL_CRITICAL_SECTION
{
}

internal struct _GUID
{
}

internal struct IUnknown
{
}

internal struct tagVARIANT
{
}

internal struct _SECURITY_ATTRIBUTES
{
}

internal struct _s__ThrowInfo
{
}

namespace std
{
    internal struct _String_base
    {
    }
}
