/// <summary>
/// Only the table of 20 videoDevice* slots, starting 148 bytes in, is read; the size holds it on a
/// 64-bit host.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 308)]
internal struct videoInput
{
}

internal unsafe struct videoDevice
{
    public SampleGrabberCallback* sgCallback;
}

internal struct SampleGrabberCallback
{
}
