// Stand-in for the product's native image module (CyretixPack), which owns the handle that images are handed to:
// it keeps a copy of each image's pixels with its width and height, by handle and name, for a caller to read back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TaldeRio
{
    public static class CyretixPack
    {
        // (handle, name) -> (width, height, pixels)
        public static readonly Dictionary<Tuple<IntPtr, string>, Tuple<int, int, byte[]>> Images =
            new Dictionary<Tuple<IntPtr, string>, Tuple<int, int, byte[]>>();

        public static void SetImage(IntPtr hHandle, string sName, int iWidth, int iHeight, int iBits, IntPtr data, int iChannels)
        {
            byte[] aPixels = new byte[iWidth * iHeight * iChannels * iBits / 8];
            Marshal.Copy(data, aPixels, 0, aPixels.Length);
            lock (Images)
                Images[Tuple.Create(hHandle, sName)] = Tuple.Create(iWidth, iHeight, aPixels);
        }
    }
}
