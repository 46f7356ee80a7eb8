/*
 * Checks CameraTools and CyretixOcr image helpers: conversions among CProImage, 8- and 32-bit
 * Bitmaps and a SapBuffer, BMP save and load, handing images to the CyretixPack module, flat-field
 * line averaging, per-row white balance, tile stitching, ellipse masks and image statistics. Most
 * images are drawn from the Pattern function, so the expected pixels come from the same formula
 * and the converted results can be compared byte for byte. Temporary files are deleted at the end
 * of each test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DALSA.SaperaLT.SapClassBasic;
using DALSA.SaperaProcessing.CPro;
using Xunit;
using static TaldeRio.Tests.TestImages;

namespace TaldeRio.Tests
{
    public class ImageToolsTests
    {
        /// <summary>
        /// Pattern values at sample points: (3, 1) gives 61 and (9, 2) gives 143; on the grids used
        /// here every value stays below 256.
        /// </summary>
        static readonly Func<int, int, int> Pattern = (x, y) => x * 7 + y * 40;

        [Fact]
        public void BitmapAndCProImageConvertBothWays()
        {
            byte[] aExpected = Pixels(Gray(8, 4, Pattern));
            Bitmap bmp = CameraTools.CProImage2Bitmap(Gray(8, 4, Pattern));
            Assert.Equal(aExpected, Pixels(CameraTools.Bitmap2CProImage(bmp)));
            Assert.Equal(aExpected, Pixels(CyretixOcr.Bitmap2CProImage(CyretixOcr.CProImage2Bitmap(Gray(8, 4, Pattern)))));
            Assert.Equal(aExpected, Pixels(CyretixOcr.GetCProImageFromBitmap(CyretixOcr.GetBitmapFromCProImage(Gray(8, 4, Pattern)))));
            // a width that is not a multiple of 4 pads the Bitmap's rows
            byte[] aOdd = Pixels(Gray(10, 3, Pattern));
            Bitmap bmpOdd = CameraTools.CProImage2Bitmap(Gray(10, 3, Pattern));
            // A 10-pixel row is padded to 12 bytes in the Bitmap, and the last real pixel still
            // reads as the opaque gray 143.
            Assert.Equal(Color.FromArgb(255, 143, 143, 143), bmpOdd.GetPixel(9, 2));
            Assert.Equal(aOdd, Pixels(CameraTools.Bitmap2CProImage(bmpOdd)));
            Assert.Equal(aOdd, Pixels(CyretixOcr.Bitmap2CProImage(CyretixOcr.CProImage2Bitmap(Gray(10, 3, Pattern)))));

            Bitmap bmp32 = CameraTools.Bitmap8ToBitmap32(bmp, 200);
            // The second argument sets the alpha to 200; CProImage8ToBitmap32 keeps it at 255.
            Assert.Equal(Color.FromArgb(200, 61, 61, 61), bmp32.GetPixel(3, 1));
            Assert.Equal(Color.FromArgb(255, 61, 61, 61), CameraTools.CProImage8ToBitmap32(Gray(8, 4, Pattern)).GetPixel(3, 1));

            // The 8-bit converters return null for a 32-bit Bitmap and for a float image, rather
            // than throwing.
            Assert.Null(CameraTools.Bitmap2CProImage(bmp32));
            Assert.Null(CyretixOcr.Bitmap2CProImage(bmp32));
            Assert.Null(CameraTools.Bitmap8ToBitmap32(bmp32));
            CProImage imgFloat = new CProImage(8, 4, CProData.FormatEnum.FormatFloat);
            Assert.Null(CameraTools.CProImage2Bitmap(imgFloat));
            Assert.Null(CyretixOcr.CProImage2Bitmap(imgFloat));
            Assert.Null(CameraTools.CProImage8ToBitmap32(imgFloat));
        }

        [Fact]
        public void ImagesSaveAndLoadAsBmpFiles()
        {
            string sFile1 = TempPath(".bmp"), sFile2 = TempPath(".bmp");
            // saved over a larger file, the file keeps no tail of it
            CameraTools.FastSaveCProImage(Gray(64, 48, Pattern), sFile1);
            CameraTools.FastSaveCProImage(Gray(8, 4, Pattern), sFile1);
            // 1110 bytes are 14 + 40 header bytes, a 256-entry palette of 1024 bytes and 8 x 4
            // pixel bytes with no row padding, so nothing of the earlier 64 x 48 file is left.
            Assert.Equal(1110, new FileInfo(sFile1).Length);
            CyretixOcr.FastSaveCProImage(Gray(8, 4, Pattern), sFile2);
            byte[] aExpected = Pixels(Gray(8, 4, Pattern));
            Assert.Equal(aExpected, Pixels(CyretixOcr.FastLoadCProImage(sFile1)));
            Assert.Equal(aExpected, Pixels(CameraTools.FastLoadCProImage(sFile2)));
            Assert.Equal(aExpected, Pixels(CyretixOcr.FastLoadBitmapEx(sFile1)));
            File.Delete(sFile1);
            File.Delete(sFile2);
        }

        [Fact]
        public void SapBufferBecomesBitmap()
        {
            SapBuffer buf = new SapBuffer(8, 4);
            buf.GetAddress(buf.Index, out IntPtr ptrBuffer);
            byte[] aExpected = Pixels(Gray(8, 4, Pattern));
            // The buffer is filled by hand through the address it exposes, just as a grabber fills
            // it.
            Marshal.Copy(aExpected, 0, ptrBuffer, aExpected.Length);
            Assert.Equal(aExpected, Pixels(CameraTools.SapBufferToBitmap(buf)));

            buf = new SapBuffer(10, 3);
            buf.GetAddress(buf.Index, out ptrBuffer);
            aExpected = Pixels(Gray(10, 3, Pattern));
            Marshal.Copy(aExpected, 0, ptrBuffer, aExpected.Length);
            // The buffer pitch is 10 while the Bitmap rows are padded, so this checks the copy row
            // by row.
            Bitmap bmpOdd = CameraTools.SapBufferToBitmap(buf);
            Assert.Equal(Color.FromArgb(255, 143, 143, 143), bmpOdd.GetPixel(9, 2));
            Assert.Equal(aExpected, Pixels(bmpOdd));
        }

        [Fact]
        public void ImagesAreHandedToTheNativeModule()
        {
            IntPtr hHandle = new IntPtr(7);
            Assert.True(CameraTools.SetCProImageEx(hHandle, "whole", Gray(10, 2, Pattern)));
            // The module stores each image by (handle, name), so reading it back checks the
            // dimensions and a copy of the pixels.
            Tuple<int, int, byte[]> whole = CyretixPack.Images[Tuple.Create(hHandle, "whole")];
            Assert.Equal(Tuple.Create(10, 2), Tuple.Create(whole.Item1, whole.Item2));
            Assert.Equal(Pixels(Gray(10, 2, Pattern)), whole.Item3);

            Assert.True(CameraTools.SetCProImageEx2(hHandle, "cut", Gray(10, 2, Pattern)));
            Tuple<int, int, byte[]> cut = CyretixPack.Images[Tuple.Create(hHandle, "cut")];
            // With SetCProImageEx2 a 10-wide image arrives 8 wide, holding the first 8 columns of
            // each row.
            Assert.Equal(Tuple.Create(8, 2), Tuple.Create(cut.Item1, cut.Item2));
            Assert.Equal(Pixels(Gray(8, 2, Pattern)), cut.Item3);

            CProImage imgFloat = new CProImage(8, 2, CProData.FormatEnum.FormatFloat);
            Assert.False(CameraTools.SetCProImageEx(hHandle, "float", imgFloat));
            Assert.False(CameraTools.SetCProImageEx2(hHandle, "float", imgFloat));
        }

        [Fact]
        public void FlatFieldLinesAverageSubtractAndPersist()
        {
            double[] aLine = null, aParallel = null;
            int iCount = 0, iParallelCount = 0;
            foreach (int iLevel in new[] { 10, 30 })
            {
                // Each row averages to level + 10·y + 0.5, since x % 2 alternates 0 and 1; the two
                // levels 10 and 30 then give 20.5, 30.5 and 40.5.
                Assert.True(CameraTools.MeanCProImageToLineData(Gray(8, 3, (x, y) => iLevel + y * 10 + x % 2), ref aLine, ref iCount));
                Assert.True(CameraTools.MeanCProImageToLineData(Gray(8, 3, (x, y) => iLevel + y * 10 + x % 2), ref aParallel, ref iParallelCount, true));
            }

            Assert.Equal(new[] { 20.5, 30.5, 40.5 }, aLine);
            Assert.Equal(aLine, aParallel);
            Assert.Equal(2, iCount);
            // An image with 4 rows does not fit the 3-value line already collected, so the call
            // fails.
            Assert.False(CameraTools.MeanCProImageToLineData(Gray(8, 4, Pattern), ref aLine, ref iCount));

            Assert.True(CameraTools.FlatSubDark(aLine, new[] { 0.5, 40.5, 0 }));
            // 20.5 − 0.5 = 20, 30.5 − 40.5 = −10, which ends up as 0, and 40.5 − 0 = 40.5.
            Assert.Equal(new[] { 20.0, 0, 40.5 }, aLine);
            Assert.False(CameraTools.FlatSubDark(aLine, new double[2]));

            string sFile = TempPath(".line");
            // The mean count 5 is stored with the line and comes back through LoadLineData.
            CameraTools.SaveLineData(sFile, aLine, 5);
            double[] aLoaded = null;
            int iMeanNum = 0;
            Assert.True(CameraTools.LoadLineData(sFile, ref aLoaded, ref iMeanNum));
            Assert.Equal(aLine, aLoaded);
            Assert.Equal(5, iMeanNum);
            File.Delete(sFile);
            Assert.False(CameraTools.LoadLineData(sFile, ref aLoaded, ref iMeanNum));
        }

        [Fact]
        public void WhiteBalanceCorrectsEachRow()
        {
            Func<int, int, int> fPixel = (x, y) => 10 + 60 * x + 10 * y;
            double[] aK = null, aT = null;
            // Each row gets its own gain, here target / line value: 200 / 100 = 2 and 200 / 50 =
            // 4.
            Assert.True(CameraTools.LineDataToWBParam(new[] { 100.0, 50 }, 200, null, 0, ref aK, ref aT));
            Assert.Equal(new[] { 2.0, 4 }, aK);
            // Row 0 gives 10·2 = 20 and 70·2 = 140; row 1 gives 20·4 = 80 and 80·4 = 320, which is
            // capped at 255.
            Assert.Equal(new byte[] { 20, 140, 80, 255 }, Pixels(CameraTools.MakeWBCProImage(Gray(2, 2, fPixel), aK, null)));
            Assert.Equal(new byte[] { 20, 140, 80, 255 }, Pixels(CameraTools.MakeWBCProImage(Gray(2, 2, fPixel), aK, null, true)));
            // Three image rows against two gains give null.
            Assert.Null(CameraTools.MakeWBCProImage(Gray(2, 3, fPixel), aK, null));

            Assert.True(CameraTools.LineDataToWBParam(new[] { 100.0, 50 }, 200, new[] { 20.0, 10 }, 60, ref aK, ref aT));
            // With dark values: (200 − 60) / (100 − 20) = 1.75 and (200 − 60) / (50 − 10) = 3.5,
            // and the offsets are 60 − 20·1.75 = 60 − 10·3.5 = 25.
            Assert.Equal(new[] { 1.75, 3.5 }, aK);
            Assert.Equal(new[] { 25.0, 25 }, aT);
            Assert.False(CameraTools.LineDataToWBParam(new[] { 100.0 }, 200, new[] { 20.0, 10 }, 60, ref aK, ref aT));
            // 10·1.75 + 25 = 42.5 and 70·1.75 + 25 = 147.5 come out as 42 and 147, so fractions
            // are dropped; 80·3.5 + 25 = 305 is capped at 255.
            Assert.Equal(new byte[] { 42, 147, 95, 255 }, Pixels(CameraTools.MakeWBCProImage(Gray(2, 2, fPixel), aK, aT)));
            Assert.Equal(new byte[] { 42, 147, 95, 255 }, Pixels(CameraTools.MakeWBCProImage(Gray(2, 2, fPixel), aK, aT, true)));

            CProImage img = Gray(2, 2, fPixel);
            // The same object is returned, changed in place: (10 − 5)·1.75 + 1 = 9.75 becomes 9,
            // and (80 − 10)·3.5 + 2 = 247.
            Assert.Same(img, CameraTools.MakeWBCProImageWithoutCopy(img, new[] { 5.0, 10 }, aK, new[] { 1.0, 2 }));
            Assert.Equal(new byte[] { 9, 114, 37, 247 }, Pixels(img));
            img = Gray(2, 2, fPixel);
            CameraTools.MakeWBCProImageWithoutCopy(img, new[] { 5.0, 10 }, aK, null, true);
            // With no offsets: (10 − 5)·1.75 = 8.75 becomes 8 and (70 − 5)·1.75 = 113.75 becomes
            // 113.
            Assert.Equal(new byte[] { 8, 113, 35, 245 }, Pixels(img));
        }

        [Fact]
        public void TilesStitchBlendAndAverage()
        {
            CProImage imgMap = Gray(16, 8, (x, y) => 100);
            Assert.True(CameraTools.PuzzleImageMix(imgMap, Gray(8, 4, (x, y) => 200), 2, 4, 1));
            byte[] aMap = Pixels(imgMap);
            // The tile's 200 shows at (4, 2), (8, 3) and (11, 4), while (4, 1), (3, 2) and (8, 5)
            // keep the map's 100.
            Assert.Equal(new byte[] { 100, 100, 200, 200, 200, 100 }, new[] { aMap[1 * 16 + 4], aMap[2 * 16 + 3], aMap[2 * 16 + 4], aMap[4 * 16 + 11], aMap[3 * 16 + 8], aMap[5 * 16 + 8] });

            imgMap = Gray(16, 8, (x, y) => 100);
            CameraTools.PuzzleImageMix(imgMap, Gray(8, 4, (x, y) => 200), 2, 4, 1, 1);
            aMap = Pixels(imgMap);
            // The extra argument blends the tile's edge row: row 2 becomes 150, the mean of 100
            // and 200, while row 3 takes the full 200.
            Assert.Equal(new byte[] { 100, 150, 200 }, new[] { aMap[1 * 16 + 4], aMap[2 * 16 + 4], aMap[3 * 16 + 4] });

            double[] aLine = new double[2];
            Assert.True(CameraTools.SumImageToLine(aLine, Bitmap(4, 2, (x, y) => x + 10 * y)));
            // Row sums: 0+1+2+3 = 6 and 10+11+12+13 = 46.
            Assert.Equal(new[] { 6.0, 46 }, aLine);

            int[] aSum = new int[8];
            CameraTools.AddImage(aSum, Bitmap(4, 2, (x, y) => x + 10 * y));
            CameraTools.AddImage(aSum, Bitmap(4, 2, (x, y) => x + 10 * y + 2));
            Bitmap bmpAvg = CameraTools.AvgImage(aSum, 2, 4, 2);
            // Each image adds into the int sums, and dividing by the count 2 gives x + 10·y + 1.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 11, 12, 13, 14 }, Pixels(bmpAvg));
            // Row means of the averaged image: (1+2+3+4)/4 = 2.5 and 12.5.
            Assert.Equal(new[] { 2.5, 12.5 }, CameraTools.AvgImageToLine(bmpAvg, 4, 2));
        }

        [Fact]
        public void MasksFollowTheEllipseAndCutImages()
        {
            MaskItem[] aMask = CameraTools.MakeMaskParamEx2(40, 40, 20, 20, 10, 10, 4, 21, 22, 3);
            // Row 5 is empty, shown by X1 greater than X2; row 10 holds a single column and row 20
            // spans 11..30.
            Assert.True(aMask[5].X1 > aMask[5].X2);
            Assert.Equal(new[] { 20, 20, 12, 28, 11, 30, 14, 29 },
                         new[] { aMask[10].X1, aMask[10].X2, aMask[15].X1, aMask[15].X2, aMask[20].X1, aMask[20].X2, aMask[21].X1, aMask[21].X2 });
            Assert.True(CameraTools.PointInMaskParam(aMask, new Point(20, 20)));
            Assert.False(CameraTools.PointInMaskParam(aMask, new Point(5, 20)));
            Assert.False(CameraTools.PointInMaskParam(aMask, new Point(20, 40)));
            Assert.False(CameraTools.PointInMaskParam(null, new Point(20, 20)));

            // Rows 0 and 1 of this cut are empty, and row 5 keeps columns 4..7.
            MaskItem[] aPart = CameraTools.MakeMaskInfo(aMask, 8, 9, 8, 8);
            Assert.Equal(new[] { 8, 7, 8, 7, 4, 7 }, new[] { aPart[0].X1, aPart[0].X2, aPart[1].X1, aPart[1].X2, aPart[5].X1, aPart[5].X2 });
            Assert.Null(CameraTools.MakeMaskInfo(aMask, 0, 38, 8, 4));

            CProImage img = Gray(40, 40, (x, y) => 9);
            Assert.True(CameraTools.MakeMaskImage(img, aMask, 1));
            byte[] aPixels = Pixels(img);
            // Outside pixels take the fill value 1: on row 20 the columns 10 and 31 lie outside,
            // 11 and 30 inside, and all of the empty row 5 is outside.
            Assert.Equal(new byte[] { 1, 9, 9, 1, 1 }, new[] { aPixels[20 * 40 + 10], aPixels[20 * 40 + 11], aPixels[20 * 40 + 30], aPixels[20 * 40 + 31], aPixels[5 * 40 + 20] });
            Assert.False(CameraTools.MakeMaskImage(Gray(40, 8, Pattern), aMask));

            img = Gray(40, 44, (x, y) => 9);
            Assert.True(CameraTools.MakeMaskImageEx(img, aMask, 1));
            aPixels = Pixels(img);
            // Row 42 is past the mask's rows and is filled as outside.
            Assert.Equal(new byte[] { 9, 1, 1 }, new[] { aPixels[20 * 40 + 20], aPixels[20 * 40 + 31], aPixels[42 * 40 + 20] });

            img = Gray(20, 20, (x, y) => 9);
            Assert.True(CameraTools.MakeMaskImageEx_Scale(img, aMask, 2));
            aPixels = Pixels(img);
            // Each image pixel stands for a 2 x 2 block of the mask: row 10 maps to mask row 20,
            // whose span 11..30 keeps columns 5..15; the default fill here is 0.
            Assert.Equal(new byte[] { 0, 9, 9, 0, 0 }, new[] { aPixels[10 * 20 + 4], aPixels[10 * 20 + 5], aPixels[10 * 20 + 15], aPixels[10 * 20 + 16], aPixels[2 * 20 + 10] });

            // The window starts at column 8 and mask row 19; its row 2 is mask row 21, which
            // starts at X1 14, that is window column 6.
            byte[] aImage = Pixels(CameraTools.MaskParam2ImageEx(8, 4, 8, 19, aMask));
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 255 }, aImage.Take(8));
            Assert.Equal(new byte[] { 0, 255 }, new[] { aImage[2 * 8 + 5], aImage[2 * 8 + 6] });
            // row 10 keeps its one column, X1 = X2 = 20
            Assert.Equal(new byte[] { 0, 255, 0 }, Pixels(CameraTools.MaskParam2ImageEx(8, 1, 16, 10, aMask)).Skip(3).Take(3));

            MaskItem[] aZoom = CameraTools.ZoomMaskParam(aMask, 2);
            Assert.Equal(80, aZoom.Length);
            // Rows double to 80, and row 40, from row 20 (11..30), spans 22..60.
            Assert.Equal(new[] { 22, 60 }, new[] { aZoom[40].X1, aZoom[40].X2 });
            Assert.True(aZoom[10].X1 > aZoom[10].X2);
        }

        [Fact]
        public unsafe void StatisticsOfImages()
        {
            byte[] aData = { 1, 3, 9, 9, 5, 7, 9, 9 };
            double fMean = 0, fStd = 0;
            fixed (byte* ptrData = aData)
                Assert.True(CameraTools.CalcMeanStd(ptrData, 4, 2, 4, 0, 0, 2, ref fMean, ref fStd));
            Assert.Equal(4, fMean);
            Assert.Equal(Math.Sqrt(5), fStd, 6);

            // columns alternate 100 and 110: every window has mean 105 and deviation 5
            CProImage imgSnr = CameraTools.MakeSNRImage(Gray(16, 16, (x, y) => 100 + 10 * (x % 2)), 8);
            float[,] aSnr = CameraTools.FloatImageToArray(imgSnr);
            // The array is indexed [y, x]: x = 4 is a 100 column, giving (100 − 105)/5 = −1, and x
            // = 15 a 110 column, giving +1.
            Assert.Equal(-1f, aSnr[3, 4]);
            Assert.Equal(1f, aSnr[12, 15]);
            // The byte image maps −1 and 1 to 123 and 133, that is 128 + 5·SNR.
            Assert.Equal(new byte[] { 123, 133 }, new[] { Pixels(CameraTools.FloatImageToByteImage(imgSnr))[0], Pixels(CameraTools.FloatImageToByteImage(imgSnr))[1] });
            // A flat image has no deviation, and its SNR comes out as 0.
            Assert.Equal(0f, CameraTools.FloatImageToArray(CameraTools.MakeSNRImage(Gray(16, 16, (x, y) => 50), 8))[5, 5]);

            // The rectangle is clipped to columns 0..3 of the image, half −1 and half +1, so mean
            // 0 and deviation 1; a rectangle fully outside returns false.
            Assert.True(CameraTools.StatsFloatImage(aSnr, new Rectangle(-2, 0, 6, 20), out float fMeanF, out float fSd, out float fMin, out float fMax));
            Assert.Equal(new[] { 0f, 1, -1, 1 }, new[] { fMeanF, fSd, fMin, fMax });
            Assert.False(CameraTools.StatsFloatImage(aSnr, new Rectangle(20, 0, 6, 6), out fMeanF, out fSd, out fMin, out fMax));

            // 5 is the distance from (0, 0) to the y = 5 line through (0, 5) and (10, 5).
            Assert.Equal(5, CameraTools.CalDistanc(0, 0, 0, 5, 10, 5), 6);
        }

        [Fact]
        public void BitmapTagHoldsRowAndColumn()
        {
            Bitmap bmp = Bitmap(4, 1, Pattern);
            // Row and column are stored on the Bitmap itself and read back through the extension
            // methods.
            bmp.SetBitmapTagInfo(3, 17);
            int iRow = 0, iCol = 0;
            bmp.GetBitmapTagInfo(ref iRow, ref iCol);
            Assert.Equal(new[] { 3, 17 }, new[] { iRow, iCol });
        }
    }
}
