/*
 * Tests drive the native Module routines for video input objects. Each object is built in memory
 * from Module.@new, given devices through ResetDevice, then destroyed and deleted. Slots reads the
 * object's device pointer table at byte offset 148, so the tests can check slot contents directly.
 * The tests also check the process-wide COM state and Module.comInitCount, which these objects
 * change as they are created and destroyed.
 */
using Xunit;

public unsafe class ModuleTests
{
    /// <summary>
    /// The constructor runs on raw memory from Module.@new. Free undoes both steps in reverse
    /// order, destroying the object before deleting its memory.
    /// </summary>
    static videoInput* NewInput() => Module.ConstructVideoInput((videoInput*)Module.@new((uint)sizeof(videoInput)));

    /// <summary>
    /// The table holds 20 device pointers, indexed 0 to 19.
    /// </summary>
    static videoDevice** Slots(videoInput* input) => (videoDevice**)((byte*)input + 148);

    static void Free(videoInput* input)
    {
        Module.DestroyVideoInput(input);
        Module.delete(input);
    }

    /// <summary>S_OK (0) when COM was uninitialized, S_FALSE (1) while it still is initialized.</summary>
    static int ComState()
    {
        // The probe pairs its own CoInitialize with CoUninitialize, so it leaves the COM state as
        // it found it.
        int result = Module.CoInitialize(null);
        Module.CoUninitialize();
        return result;
    }

    [Fact]
    public void StartRunsAndLeavesComUninitialized()
    {
        Assert.Equal(0, Module.Main());
        Assert.Equal(0, Module.comInitCount);
        Assert.Equal(0, ComState());
    }

    [Fact]
    public void ResetDeviceFillsOnlyItsOwnSlot()
    {
        videoInput* input = NewInput();
        videoDevice** slots = Slots(input);
        // A freshly constructed input has every slot null.
        for (int i = 0; i < 20; ++i)
            Assert.True(slots[i] == null);

        Module.ResetDevice(input, 3);
        for (int i = 0; i < 20; ++i)
            Assert.Equal(i == 3, slots[i] != null);
        Assert.True(slots[3]->sgCallback != null);

        nint[] before = new nint[20];
        for (int i = 0; i < 20; ++i)
            before[i] = (nint)slots[i];
        // The out-of-range indices -1 and 20 must leave every slot unchanged.
        Module.ResetDevice(input, -1);
        Module.ResetDevice(input, 20);
        for (int i = 0; i < 20; ++i)
            Assert.Equal(before[i], (nint)slots[i]);

        Module.ResetDevice(input, 3);
        Assert.True(slots[3] != null && slots[3]->sgCallback != null);

        Free(input);
    }

    [Fact]
    public void DestroyVideoInputUninitializesComWithTheLastInput()
    {
        videoInput* first = NewInput();
        videoInput* second = NewInput();
        for (int i = 0; i < 20; ++i)
        {
            Module.ResetDevice(first, i);
            Module.ResetDevice(second, i);
        }

        // While the second input is alive, the count stays at 1 and COM stays initialized.
        Free(first);
        Assert.Equal(1, Module.comInitCount);
        Assert.Equal(1, ComState());

        Free(second);
        Assert.Equal(0, Module.comInitCount);
        Assert.Equal(0, ComState());
    }

    [Fact]
    public void SampleGrabberCallbackAnswersAsWritten()
    {
        videoInput* input = NewInput();
        Module.ResetDevice(input, 0);
        SampleGrabberCallback* callback = Slots(input)[0]->sgCallback;

        void* found;
        // A null interface id still returns 0 and yields the callback itself.
        Assert.Equal(0, Module.SampleGrabberQueryInterface(callback, null, &found));
        Assert.True(found == callback);
        Assert.Equal(1u, Module.SampleGrabberAddRef(callback));
        Assert.Equal(2u, Module.SampleGrabberRelease(callback));
        Assert.Equal(-2147467263, Module.SampleGrabberSampleCB(callback, 0, null, 0));

        Free(input);
    }
}
