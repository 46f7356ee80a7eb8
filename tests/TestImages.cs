/*
 * Builds small 8-bit gray test images from a per-pixel function, and converts them between
 * CProImage, Bitmap and raw byte arrays through CameraTools. Spots supplies such a function for
 * bright rectangles on a dark ground. Mask builds per-row open ranges, and TempPath gives unique
 * scratch file names.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using DALSA.SaperaProcessing.CPro;
using Xunit;

// CameraTools' settings and CyretixOcr.Instance are shared: no two tests run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeRio.Tests
{
    // images for the tests
    static class TestImages
    {
        // an 8-bit gray image, each pixel fPixel(x, y)
        public static CProImage Gray(int iWidth, int iHeight, Func<int, int, int> fPixel)
        {
            // Pixels are laid out row by row at index j * iWidth + i; the cast to byte wraps
            // values outside 0..255, so 256 becomes 0.
            byte[] aPixels = new byte[iWidth * iHeight];
            for (int j = 0; j < iHeight; j++)
                for (int i = 0; i < iWidth; i++)
                    aPixels[j * iWidth + i] = (byte)fPixel(i, j);
            CProImage img = new CProImage(iWidth, iHeight, CProData.FormatEnum.FormatGray);
            // The copy and the read-back in Pixels both treat the image data as exactly width *
            // height bytes, with no row padding.
            Marshal.Copy(aPixels, 0, img.GetData(), aPixels.Length);
            return img;
        }

        public static Bitmap Bitmap(int iWidth, int iHeight, Func<int, int, int> fPixel)
        {
            return CameraTools.CProImage2Bitmap(Gray(iWidth, iHeight, fPixel));
        }

        public static byte[] Pixels(CProImage img)
        {
            byte[] aPixels = new byte[img.Width * img.Height];
            Marshal.Copy(img.GetData(), aPixels, 0, aPixels.Length);
            return aPixels;
        }

        public static byte[] Pixels(Bitmap bmp)
        {
            return Pixels(CameraTools.Bitmap2CProImage(bmp));
        }

        // iBright inside the rectangles, iDark elsewhere
        public static Func<int, int, int> Spots(int iDark, int iBright, params Rectangle[] aRect)
        {
            // Rectangle.Contains leaves out the right and bottom edges, so Rectangle(1, 1, 2, 2)
            // lights only (1,1), (2,1), (1,2) and (2,2).
            return (x, y) => Array.Exists(aRect, r => r.Contains(x, y)) ? iBright : iDark;
        }

        // every row open from X1 to X2
        public static MaskItem[] Mask(int iHeight, int iX1, int iX2)
        {
            MaskItem[] aMask = new MaskItem[iHeight];
            for (int j = 0; j < iHeight; j++)
            {
                aMask[j].X1 = iX1;
                aMask[j].X2 = iX2;
            }

            return aMask;
        }

        public static string TempPath(string sName)
        {
            // The GUID in "N" form is 32 hex digits put before sName; only the path is built, and
            // no file is created.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + sName);
        }
    }
}
