internal partial class Module
{
    /// <summary>
    /// Like every extern here, this is marked PreserveSig, so the native return value comes back
    /// unchanged instead of being turned into an exception. SuppressUnmanagedCodeSecurity skips the
    /// security stack walk on each call.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int memcmp(void* first, void* second, uint count);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* memmove(void* destination, void* source, uint count);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void CoTaskMemFree(void* memory);

    [System.Runtime.InteropServices.DllImport("win32")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void delete(void* memory);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int CloseHandle(void* handle);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* section);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* NewArray(uint size);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int SetEvent(void* handle);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* section);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* section);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe uint WaitForSingleObject(void* handle, uint milliseconds);

    /// <summary>
    /// Called only from ConstructVideoInput, while comInitCount is zero.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("win32")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int CoInitialize(void* reserved);

    /// <summary>
    /// Called only from DestroyVideoInput, once comInitCount is zero.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("win32")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern void CoUninitialize();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int CoCreateInstance(_GUID* classId, IUnknown* outer, uint context, _GUID* interfaceId, void** result);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int VariantClear(tagVARIANT* variant);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void VariantInit(tagVARIANT* variant);

    /// <summary>
    /// Takes a size in bytes. ResetDevice treats a null result as an empty slot; Main and
    /// ConstructVideoDevice use the result directly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("win32")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* @new(uint size);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void* CreateEventW(_SECURITY_ATTRIBUTES* attributes, int manualReset, int initialState, ushort* name);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* section);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void DeleteArray(void* memory);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe int ResetEvent(void* handle);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern void Sleep(uint milliseconds);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void ThrowLengthError(std._String_base* text);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void _CxxThrowException(void* exception, _s__ThrowInfo* throwInfo);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern unsafe void ThrowRangeError(std._String_base* text);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig), System.Security.SuppressUnmanagedCodeSecurityAttribute]
    public static extern uint _wWinMainCRTStartup();

    /// <summary>
    /// Shared by ConstructVideoInput and DestroyVideoInput as a nesting count of COM
    /// initialization. For example, two constructions move it 0→1→2 with a single CoInitialize; the
    /// first destroy brings it to 1 without uninitializing, and the second brings it to 0 and calls
    /// CoUninitialize.
    /// </summary>
    public static int comInitCount;

    /// <summary>
    /// The managed start: brings up a device in each of the 20 slots, then tears it all down.
    /// </summary>
    public static unsafe int Main()
    {
        // The raw block is sized by sizeof(videoInput) and then initialized in place, so the
        // device table and COM count are set before any slot is used.
        videoInput* input = ConstructVideoInput((videoInput*)@new((uint)sizeof(videoInput)));

        // Every slot starts null, so each call here only allocates and constructs a device; the
        // destroy branch in ResetDevice is not reached on this pass.
        for (int deviceID = 0; deviceID < 20; ++deviceID)
            ResetDevice(input, deviceID);

        // Teardown must come before delete, because DestroyVideoInput reads the device table that
        // lives inside this block.
        DestroyVideoInput(input);

        // After DestroyVideoInput, the table still holds pointers to freed devices, so nothing may
        // touch input again before this call.
        delete(input);

        return 0;
    }

    /// <summary>
    /// Leaves all 20 slots empty for ResetDevice to fill, and adds one level of COM
    /// initialization; only the first level calls CoInitialize.
    /// </summary>
    public static unsafe videoInput* ConstructVideoInput(videoInput* input)
    {
        // The device table is 20 pointers starting 148 bytes into the input block. ResetDevice and
        // DestroyVideoInput use the same offset, so all three must change together.
        videoDevice** devices = (videoDevice**)((byte*)input + 148);

        for (int deviceID = 0; deviceID < 20; ++deviceID)
            devices[deviceID] = null;

        if (comInitCount == 0)
            CoInitialize(null);

        // The count rises on every construction, including ones that skipped CoInitialize.
        ++comInitCount;

        return input;
    }

    public static unsafe videoDevice* ConstructVideoDevice(videoDevice* device)
    {
        // Only the callback is set up here. The device's other bytes keep whatever @new returned.
        // DestroyVideoDevice undoes exactly this allocation.
        device->sgCallback = (SampleGrabberCallback*)@new((uint)sizeof(SampleGrabberCallback));

        return device;
    }

    /// <summary>
    /// The device allocated its callback, so it releases and frees it.
    /// </summary>
    public static unsafe void DestroyVideoDevice(videoDevice* device)
    {
        // The release call has no effect on memory, since SampleGrabberRelease only returns a
        // constant; the delete that follows is what frees the callback.
        SampleGrabberRelease(device->sgCallback);

        delete(device->sgCallback);
    }

    /// <summary>
    /// Returns a fixed 1 without reading the callback. No reference count is kept, so the callback
    /// lives exactly as long as its owning device.
    /// </summary>
    public static unsafe uint SampleGrabberAddRef(SampleGrabberCallback* callback)
        => 1;

    /// <summary>
    /// Returns a fixed 2 whatever the callback. DestroyVideoDevice ignores the result.
    /// </summary>
    public static unsafe uint SampleGrabberRelease(SampleGrabberCallback* callback)
        => 2;

    /// <summary>
    /// Ignores riid and hands back the callback itself for any requested interface, returning 0
    /// without adjusting any count.
    /// </summary>
    public static unsafe int SampleGrabberQueryInterface(SampleGrabberCallback* callback, _GUID* riid, void** ppvObject)
    {
        *ppvObject = callback;

        return 0;
    }

    /// <summary>
    /// Returns the same negative value for every call; the time, buffer and length are never read.
    /// </summary>
    public static unsafe int SampleGrabberSampleCB(SampleGrabberCallback* callback, double Time, byte* pBuffer, int BufferLen)
        => -2147467263;

    public static unsafe void ResetDevice(videoInput* input, int deviceID)
    {
        // IDs outside 0–19, such as -1 or 20, return at once with nothing freed or allocated.
        if (deviceID >= 0 && deviceID < 20)
        {
            // Same table and offset as ConstructVideoInput.
            videoDevice** devices = (videoDevice**)((byte*)input + 148);
            videoDevice* block = devices[deviceID];

            // An existing device is fully destroyed and freed before a new one is made, so a slot
            // never holds two devices.
            if (block != null)
            {
                DestroyVideoDevice(block);

                delete(block);

                // Nulling here means that if the allocation or construction below throws, the slot
                // does not point at freed memory.
                devices[deviceID] = null;
            }

            // The block is a fixed 892 bytes rather than sizeof(videoDevice), unlike the
            // videoInput allocation in Main.
            block = (videoDevice*)@new(892);

            videoDevice* device;

            // If construction throws, the fresh block is freed before rethrowing, and the slot stays
            // empty on that path.
            try
            {
                // A null from @new skips construction, and the slot ends up null rather than
                // failing.
                if (block != null)
                    device = ConstructVideoDevice(block);
                else
                    device = null;
            }
            catch
            {
                delete(block);
                throw;
            }

            // The slot gets the new device only after construction has finished.
            devices[deviceID] = device;
        }
    }

    public static unsafe void DestroyVideoInput(videoInput* input)
    {
        videoDevice** slot = (videoDevice**)((byte*)input + 148);
        // Matches the 20 entries that ConstructVideoInput clears and ResetDevice fills.
        uint remaining = 20;

        do
        {
            videoDevice* device = *slot;

            // Empty slots, whether never filled or left null after a failed allocation, are
            // skipped.
            if (device != null)
            {
                DestroyVideoDevice(device);

                // The slot keeps its now dangling pointer; callers must free or abandon the input
                // block next, as Main does.
                delete(device);
            }

            // The walk steps one pointer per slot, as ResetDevice indexes the table.
            ++slot;

            --remaining;
        }
        while (remaining > 0);

        // The guard keeps the count from going below zero when destroys outnumber constructions.
        if (comInitCount > 0)
            --comInitCount;

        // COM is shut down only when the last counted level is gone, so an outer videoInput still
        // in use keeps COM initialized.
        if (comInitCount == 0)
            CoUninitialize();
    }
}
