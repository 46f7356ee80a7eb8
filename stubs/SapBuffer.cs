// Stand-in for Sapera LT's SapBuffer, a frame grabber's image buffer (a device): one 8-bit buffer in memory,
// which lives as long as the process, as a grabber's buffers do.
using System;
using System.Runtime.InteropServices;

namespace DALSA.SaperaLT.SapClassBasic
{
    public class SapBuffer
    {
        IntPtr mAddress;

        public SapBuffer(int iWidth, int iHeight)
        {
            Width = iWidth;
            Height = iHeight;
            mAddress = Marshal.AllocHGlobal(iWidth * iHeight);
        }

        public int Width { get; }
        public int Height { get; }

        public int Pitch
        {
            get { return Width; }
        }

        public int Index
        {
            get { return 0; }
        }

        public void GetAddress(int iIndex, out IntPtr address)
        {
            address = mAddress;
        }
    }
}
