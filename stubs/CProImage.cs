// Stand-in for Sapera Processing's CProImage and the data types beside it (CProData, CProRect, CProFPoint, CProVector).
// Pixels are kept in one pinned array, rows Width pixels apart with no padding: 1 byte a pixel for gray, 4 for float.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DALSA.SaperaProcessing.CPro
{
    public class CProData
    {
        public enum FormatEnum
        {
            FormatGray = 1,
            Format8Gray = FormatGray,
            FormatFloat = 2
        }
    }

    public struct CProRect
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public CProRect(int iX, int iY, int iWidth, int iHeight)
        {
            x = iX;
            y = iY;
            width = iWidth;
            height = iHeight;
        }
    }

    public struct CProFPoint
    {
        public float x;
        public float y;
    }

    public class CProVector : IDisposable
    {
        internal double[] Data = new double[0];

        public int Size
        {
            get { return Data.Length; }
        }

        public double get_Data(int iIndex)
        {
            return Data[iIndex];
        }

        public void Dispose()
        {
        }
    }

    public class CProImage : IDisposable
    {
        byte[] mPixels;
        GCHandle mHandle;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public CProData.FormatEnum Format { get; private set; }
        public CProRect Roi { get; set; }

        public CProImage()
        {
        }

        public CProImage(int iWidth, int iHeight, CProData.FormatEnum eFormat)
        {
            Set(iWidth, iHeight, eFormat);
        }

        internal static int BytesPerPixel(CProData.FormatEnum eFormat)
        {
            return eFormat == CProData.FormatEnum.FormatFloat ? 4 : 1;
        }

        internal byte[] Pixels
        {
            get { return mPixels; }
        }

        // value of pixel i (row-major), gray or float
        internal float GetValue(int i)
        {
            if (Format == CProData.FormatEnum.FormatFloat)
                return BitConverter.ToSingle(mPixels, i * 4);
            return mPixels[i];
        }

        // makes this image iWidth x iHeight of eFormat over aPixels, the whole image as Roi
        internal void Take(int iWidth, int iHeight, CProData.FormatEnum eFormat, byte[] aPixels)
        {
            Dispose();
            mPixels = aPixels;
            mHandle = GCHandle.Alloc(aPixels, GCHandleType.Pinned);
            Width = iWidth;
            Height = iHeight;
            Format = eFormat;
            Roi = new CProRect(0, 0, iWidth, iHeight);
        }

        public void Set(int iWidth, int iHeight, CProData.FormatEnum eFormat)
        {
            Take(iWidth, iHeight, eFormat, new byte[iWidth * iHeight * BytesPerPixel(eFormat)]);
        }

        public IntPtr GetData()
        {
            return mHandle.IsAllocated ? mHandle.AddrOfPinnedObject() : IntPtr.Zero;
        }

        public void ReleaseData()
        {
        }

        // this image becomes a copy of the Roi of imgSrc
        public void Copy(CProImage imgSrc)
        {
            CProRect roi = imgSrc.Roi;
            int iBpp = BytesPerPixel(imgSrc.Format);
            byte[] aPixels = new byte[roi.width * roi.height * iBpp];
            for (int j = 0; j < roi.height; j++)
                Array.Copy(imgSrc.mPixels, ((roi.y + j) * imgSrc.Width + roi.x) * iBpp,
                           aPixels, j * roi.width * iBpp, roi.width * iBpp);
            Take(roi.width, roi.height, imgSrc.Format, aPixels);
        }

        // an 8-bit gray BMP
        public void Save(string sFileName)
        {
            using (Bitmap bmp = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed))
            {
                ColorPalette palette = bmp.Palette;
                for (int i = 0; i < palette.Entries.Length; i++)
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);
                bmp.Palette = palette;
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, Width, Height),
                                               ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                for (int j = 0; j < Height; j++)
                    Marshal.Copy(mPixels, j * Width, data.Scan0 + j * data.Stride, Width);
                bmp.UnlockBits(data);
                bmp.Save(sFileName, ImageFormat.Bmp);
            }
        }

        public void Dispose()
        {
            if (mHandle.IsAllocated)
                mHandle.Free();
            mPixels = null;
        }
    }
}
