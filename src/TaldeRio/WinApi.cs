namespace TaldeRio;

using System;

public static class WinApi
{
    // copies iCount bytes with msvcrt memcpy
    public static void MemCopyPoint(IntPtr ptrDst, IntPtr ptrSrc, int iCount)
    {
        // Nothing here checks the pointers or iCount; both buffers must hold iCount bytes.
        CameraTools.memcpy(ptrDst, ptrSrc, iCount);
    }
}
