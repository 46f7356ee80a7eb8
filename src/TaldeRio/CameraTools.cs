/*
 * Supplies static helpers for 8-bit grayscale images: conversion among Sapera SapBuffer, CProImage
 * and GDI+ Bitmap; per-row flat-field correction from averaged row profiles; masks kept as one
 * inclusive [X1, X2] span per row; and blob defect detection with Hough-based rejection of blobs
 * lying on straight lines. Row profiles pass from MeanCProImageToLineData through FlatSubDark and
 * LineDataToWBParam into the MakeWBCProImage methods. Detection thresholds, masks and runs
 * CProBlob, and then BlobAnalysis or RemoveShotline filter the blobs. Public static fields are
 * shared tuning values read by the debug save, GetShotLineEx and the Marco detectors. CProImage
 * rows are addressed width bytes apart, and Bitmap rows by BitmapData.Stride.
 */
using DALSA.SaperaLT.SapClassBasic;

namespace TaldeRio;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DALSA.SaperaProcessing.CPro;
using DALSA.SaperaProcessing.CProBlob;
using DALSA.SaperaProcessing.CProOcr;

public class CameraTools
{
    /// <summary>
    /// When true, DetectDefectEx and DetectDefectNew save their local-threshold result as
    /// Thresh_{type}_{row:00}{col:00}.bmp. The name is appended to DebugImagePath with no separator
    /// added, so the path needs its trailing backslash.
    /// </summary>
    public static bool DebugImageMode = false;
    public static string DebugImagePath = "D:\\DebugImage\\";
    /// <summary>
    /// The three ShotLine values feed both CProHoughSegment passes in GetShotLineEx. GetShotLine
    /// sets its own literal values instead, so changing these has no effect there.
    /// </summary>
    public static int ShotLineMaxSegments = 100;
    public static int ShotLineMinPtsPerLine = 200;
    public static int ShotLineMaxSegmentGap = 400;
    /// <summary>
    /// The Marco values are picked by iType in DetectDefectEx_Macro and DetectDefectEx_MacroNew:
    /// the Light set for iType 1 and the Dark set for iType 2. NSize is the side of the square
    /// local-threshold window and Threshold is its offset.
    /// </summary>
    public static int MarcoLightNSize = 200;
    public static int MarcoDarkNSize = 200;
    public static int MarcoLightThreshold = 10;
    public static int MarcoDarkThreshold = 10;
    /// <summary>
    /// An area limit of 0 or less is not written to CProBlob, which leaves the library's own limit
    /// in place. Only positive values restrict blob size.
    /// </summary>
    public static int MarcoLightMinArea = 0;
    public static int MarcoDarkMinArea = 0;
    public static int MarcoLightMaxArea = 0;
    public static int MarcoDarkMaxArea = 0;
    /// <summary>
    /// DilateFactor is the width of the first dilation. That factor plus 10 is both its height and
    /// the side of the following square erosion, so 51 gives a 51 by 61 dilation and a 61 by 61
    /// erosion.
    /// </summary>
    public static int MarcoLightDilateFactor = 51;
    public static int MarcoDarkDilateFactor = 51;

    /// <summary>
    /// Binds the C runtime memcpy. The count is in bytes, nothing is bounds-checked and the regions
    /// must not overlap, so each caller computes exact row offsets and lengths itself.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

    /// <param name="buf">Bit=8 (PixelDepth > 8 / 3)</param>
    public static Bitmap SapBufferToBitmap(SapBuffer buf)
    {
        // Copies the current buffer (buf.Index) of an 8-bit SapBuffer into a new 8bpp indexed
        // Bitmap that the caller owns. Source rows are buf.Pitch bytes apart and bitmap rows are
        // BitmapData.Stride bytes apart, padded to a multiple of 4, so the copy runs one row at a
        // time, iWidth bytes each. Example: width 1001 gives a bitmap stride of 1004, and the last
        // 3 bytes of each bitmap row are never written.
        int iWidth = buf.Width;
        int iHeight = buf.Height;
        int iStride = buf.Pitch;
        IntPtr ptrBuffer;
        // GetAddress only yields a pointer into Sapera's buffer memory. The pixels are read
        // through it below, so the buffer must stay alive until the method returns.
        buf.GetAddress(buf.Index, out ptrBuffer);
        Bitmap bmpGray = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
        ColorPalette cPalette = bmpGray.Palette;
        // A new 8bpp indexed bitmap does not come with a gray palette; setting entry i to (i, i,
        // i) makes pixel value i show as gray level i. The Palette getter returns a copy, which is
        // why it is assigned back afterwards.
        for (int i = 0; i < cPalette.Entries.Length; i++)
            cPalette.Entries[i] = Color.FromArgb(255, i, i, i);
        bmpGray.Palette = cPalette;
        //将位图锁住    
        BitmapData dtmap = bmpGray.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                            ImageLockMode.WriteOnly,
                                            PixelFormat.Format8bppIndexed);
        // Stride, not width, separates destination rows. Using iWidth here would shear the image
        // whenever the width is not a multiple of 4.
        int iWidthByte = dtmap.Stride;
        unsafe
        {
            byte* bufp = (byte*)ptrBuffer; //起始位置
            byte* dstp = (byte*)dtmap.Scan0.ToPointer();
            // Each destination row starts at j times the bitmap stride and each source row at j
            // times the Sapera pitch. Only the first iWidth bytes of a row are pixel data.
            for (int j = 0; j < iHeight; j++)
                WinApi.MemCopyPoint((IntPtr)(dstp + j * iWidthByte), (IntPtr)(bufp + j * iStride), iWidth);
        }

        bmpGray.UnlockBits(dtmap);
        return bmpGray;
    }

    /// <param name="a_Img">Format = FormatGray</param>
    public static bool SetCProImageEx(IntPtr a_hHnd, string a_sName, CProImage a_Img)
    {
        // Only FormatGray images are passed on; for any other format nothing is sent and false is
        // returned. The image is handed to CyretixPack.SetImage under a_sName as width, height, 8
        // bits per pixel, its data pointer and 1.
        if (a_Img.Format != CProData.FormatEnum.FormatGray)
            return false;

        CyretixPack.SetImage(a_hHnd, a_sName, a_Img.Width, a_Img.Height, 8, a_Img.GetData(), 1);
        return true;
    }
    
    /// <summary>
    /// Same hand-off as SetCProImageEx, but the width passed is always a multiple of 4. A width
    /// like 1030 is narrowed to (1030 / 4) * 4 = 1028: the ROI is shrunk to the left 1028 columns,
    /// a copy is taken, and the 2 rightmost columns are left out of what is sent.
    /// </summary>
    public static bool SetCProImageEx2(IntPtr a_hHnd, string a_sName, CProImage a_Img)
    {
        if (a_Img.Format != CProData.FormatEnum.FormatGray)
            return false;

        if (a_Img.Width % 4 == 0)
        {
            CyretixPack.SetImage(a_hHnd, a_sName, a_Img.Width, a_Img.Height, 8, a_Img.GetData(), 1);
        }
        else
        {
            CProImage imgCopy = new CProImage();
            // The caller's ROI is saved and put back right after Copy, so a_Img leaves this method
            // with the ROI it came in with.
            CProRect roiOld = a_Img.Roi;
            a_Img.Roi = new CProRect(0, 0, (a_Img.Width / 4) * 4, a_Img.Height);
            imgCopy.Copy(a_Img);
            a_Img.Roi = roiOld;
            CyretixPack.SetImage(a_hHnd, a_sName, imgCopy.Width, imgCopy.Height, 8, imgCopy.GetData(), 1);
            // imgCopy is disposed as soon as SetImage returns, so the data pointer given to
            // SetImage is valid only for the duration of that call.
            imgCopy.Dispose();
        }

        return true;
    }

    public static CProImage Bitmap2CProImage(Bitmap bmp)
    {
        // Only 8bpp indexed bitmaps are converted; others return null. The palette is ignored and
        // the raw index bytes become gray values, which match the displayed image only when the
        // palette is the identity gray ramp.
        if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
            return null;

        int iWidth = bmp.Width,
            iHeight = bmp.Height;
        BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                          ImageLockMode.ReadOnly,
                                          PixelFormat.Format8bppIndexed);

        // The new CProImage is addressed as packed rows of iWidth bytes, while bitmap rows may
        // carry padding up to Stride, so each row is copied separately. The caller owns the result
        // and must dispose it.
        CProImage imgResult = new CProImage(iWidth, iHeight, CProData.FormatEnum.FormatGray);
        for (int j = 0; j < iHeight; j++)
            memcpy(imgResult.GetData() + j * iWidth, bmpData.Scan0 + j * bmpData.Stride, iWidth);
        bmp.UnlockBits(bmpData);
        return imgResult;
    }

    /// <summary>
    /// Folds one image into a running per-row average profile. Every row's pixel mean m updates
    /// aLine[row] = (aLine[row] * iCount + m) / (iCount + 1), and then iCount grows by one. Calling
    /// this for N frames with the same aLine and iCount yields the row means averaged over N
    /// frames. Example: aLine[r] = 100 after 3 frames and a new row mean of 120 give (300 + 120) /
    /// 4 = 105, and iCount becomes 4.
    /// </summary>
    public static bool MeanCProImageToLineData(   CProImage imgSrc,
                                                  ref double[] aLine,
                                                  ref int iCount,
                                                  bool bParallel = false)
    {
        if (imgSrc == null)
            return false;
        if (imgSrc.Format != CProData.FormatEnum.FormatGray)
            return false;
        int iWidth = imgSrc.Width, iHeight, iStride;
        iHeight = imgSrc.Height;
        iStride = iWidth;


        // A null aLine starts a new accumulation: a zeroed array of Height entries is created and
        // iCount is reset to 0, whatever value it held.
        if (aLine == null)
        {
            aLine = new double[iHeight];
            Array.Clear(aLine, 0, iHeight);
            iCount = 0;
        }


        // A reused profile must have one entry per image row. On a mismatch false is returned and
        // neither aLine nor iCount changes.
        if (aLine.Length != imgSrc.Height)
            return false;

        unsafe
        {
            byte* ptrSrc = (byte*)imgSrc.GetData().ToPointer();

            // Ref parameters cannot be captured by a lambda, so the parallel path works on the
            // copy aTemp and the snapshot iTemp and writes aTemp back afterwards. Each iteration
            // touches only its own row index, so no locking is needed.
            if (bParallel)
            {
                double[] aTemp = new double[iHeight];
                Array.Copy(aLine, aTemp, iHeight);
                int iTemp = iCount;
                Parallel.For(0, iHeight,
                             iRow =>
                             {
                                 double fMean = 0;
                                 // Rows are read at iStride = iWidth, the packed CProImage layout
                                 // this class uses throughout.
                                 byte* srcp = ptrSrc + iStride * iRow;
                                 for (int j = 0; j < iWidth; j++)
                                 {
                                     fMean += *srcp;
                                     srcp++;
                                 }

                                 fMean = fMean / iWidth;
                                 aTemp[iRow] = (aTemp[iRow] * iTemp + fMean) / (iTemp + 1);
                             });
                Array.Copy(aTemp, aLine, iHeight);
            }
            else
            {
                for (int i = 0; i < iHeight; i++)
                {
                    double fMean = 0;
                    byte* srcp = ptrSrc + iStride * i;
                    for (int j = 0; j < iWidth; j++)
                    {
                        fMean += *srcp;
                        srcp++;
                    }

                    fMean = fMean / iWidth;
                    aLine[i] = (aLine[i] * iCount + fMean) / (iCount + 1);
                }
            }


            // iCount advances once per image, after every row has been folded in, on both the
            // parallel and the serial path.
            iCount++;
        }

        return true;
    }

    /// <summary>
    /// Subtracts the dark profile from the flat profile in place, row by row, and clamps negative
    /// results to 0; aDark is not modified. Example: flat 50 and dark 60 give 0, while flat 200 and
    /// dark 15 give 185. Null arrays or unequal lengths return false before anything is written.
    /// </summary>
    public static bool FlatSubDark(double[] aFlat, double[] aDark)
    {
        if ((aFlat == null) || (aDark == null))
            return false;
        if (aFlat.Length != aDark.Length)
            return false;

        for (int i = 0; i < aFlat.Length; i++)
        {
            aFlat[i] = aFlat[i] - aDark[i];
            if (aFlat[i] < 0)
                aFlat[i] = 0;
        }

        return true;
    }

    /// <summary>
    /// Derives a per-row linear correction that maps measured profile levels onto target levels.
    /// With white only, k = iWhiteQw / white, so a row measuring 200 with target 230 gets k = 1.15.
    /// With white and black, k = (iWhiteQw - iBlackQw) / (white - black) and t = iBlackQw - k *
    /// black, which map black to iBlackQw and white to iWhiteQw. Example: white 200, black 20 and
    /// targets 230 and 10 give k = 220 / 180 ≈ 1.222 and t ≈ -14.44.
    /// </summary>
    public static bool LineDataToWBParam(double[] aWhite, int iWhiteQw,
                                         double[] aBlack, int iBlackQw,
                                         ref double[] aKParam, ref double[] aTParam)
    {
        if (aWhite == null)
            return false;
        if (aWhite.Length <= 0)
            return false;

        int iHeight = aWhite.Length;

        // The black profile is optional. When present it must match the white profile's length, or
        // false is returned before any output is allocated.
        if (aBlack != null)
            if (aWhite.Length != aBlack.Length)
                return false;

        // aKParam is always replaced with a fresh zeroed array. aTParam is only replaced in the
        // two-point branch, so in the white-only case it comes back exactly as the caller passed
        // it in.
        aKParam = new double[iHeight];
        Array.Clear(aKParam, 0, iHeight);

        if (aBlack == null)
        {
            for (int i = 0; i < iHeight; i++)
            {
                // Rows whose white level is at or below 1e-6 keep k = 0, which turns that whole
                // row black when the gain is applied.
                if (aWhite[i] > 0.000001f)
                    aKParam[i] = iWhiteQw / aWhite[i];
            }
        }
        else
        {
            aTParam = new double[iHeight];
            Array.Clear(aTParam, 0, iHeight);
            for (int i = 0; i < iHeight; i++)
            {
                // Rows where white and black are within 1e-6 of each other keep k = 0 and t = 0,
                // so MakeWBCProImage writes 0 for every pixel of such a row.
                if (Math.Abs(aWhite[i] - aBlack[i]) > 0.000001f)
                {
                    aKParam[i] = (iWhiteQw - iBlackQw) / (aWhite[i] - aBlack[i]);
                    aTParam[i] = iBlackQw - aKParam[i] * aBlack[i];
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Applies one gain, and optionally one offset, per image row into a new gray image: out =
    /// clamp((int)(src * k[row] + t[row]), 0, 255), truncating toward zero. The source is left as
    /// is and the caller owns the result. Null is returned for a null or non-gray source, a null
    /// aKParam, or an aKParam whose length differs from the height. Example: pixel 180 with k ≈
    /// 1.222 and t ≈ -14.44 gives 205.5, which is stored as 205.
    /// </summary>
    public static CProImage MakeWBCProImage(
        CProImage imgSrc,
        double[] aKParam,
        double[] aTParam,
        bool bParallel = false)
    {
        if (imgSrc == null)
            return null;
        if (imgSrc.Format != CProData.FormatEnum.FormatGray)
            return null;
        if (aKParam == null)
            return null;
        if (imgSrc.Height != aKParam.Length)
            return null;

        int iWidth, iHeight, iStride;
        iWidth = imgSrc.Width;
        iHeight = imgSrc.Height;
        // Rows are addressed iWidth bytes apart in both images, which is the packed CProImage
        // layout.
        iStride = iWidth;


        CProImage imgNew = new CProImage(iWidth, iHeight, CProData.FormatEnum.FormatGray);

        unsafe
        {
            byte* ptrSrc = (byte*)imgSrc.GetData().ToPointer();
            byte* ptrNew = (byte*)imgNew.GetData().ToPointer();

            // A null aTParam selects gain-only correction. When aTParam is given it is indexed by
            // row like aKParam and needs at least Height entries. The four branches repeat one
            // loop for each combination of offset and parallelism.
            if (aTParam == null)
            {
                if (bParallel)
                {
                    // Each parallel iteration reads and writes only its own row, so rows can run
                    // on any thread in any order.
                    Parallel.For(0, iHeight, iRow =>
                    {
                        byte* srcp = ptrSrc + iStride * iRow;
                        byte* newp = ptrNew + iStride * iRow;
                        for (int i = 0; i < iWidth; i++)
                        {
                            // The int cast truncates and the clamp folds the result into byte
                            // range, so 300 becomes 255 and -5 becomes 0.
                            int iTemp = (int)((*srcp) * aKParam[iRow]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *newp = (byte)iTemp;
                            srcp++;
                            newp++;
                        }
                    });
                }
                else
                {
                    for (int j = 0; j < iHeight; j++)
                    {
                        byte* srcp = ptrSrc + iStride * j;
                        byte* newp = ptrNew + iStride * j;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp) * aKParam[j]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *newp = (byte)iTemp;
                            srcp++;
                            newp++;
                        }
                    }
                }
            }
            else
            {
                if (bParallel)
                {
                    Parallel.For(0, iHeight, iRow =>
                    {
                        byte* srcp = ptrSrc + iStride * iRow;
                        byte* newp = ptrNew + iStride * iRow;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp) * aKParam[iRow] + aTParam[iRow]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *newp = (byte)iTemp;
                            srcp++;
                            newp++;
                        }
                    });
                }
                else
                {
                    for (int j = 0; j < iHeight; j++)
                    {
                        byte* srcp = ptrSrc + iStride * j;
                        byte* newp = ptrNew + iStride * j;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp) * aKParam[j] + aTParam[j]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *newp = (byte)iTemp;
                            srcp++;
                            newp++;
                        }
                    }
                }
            }
        }

        return imgNew;
    }
    
    /// <summary>
    /// In-place correction that subtracts a per-row dark level first: pixel = clamp((int)((src -
    /// dark[row]) * k[row] + t[row]), 0, 255). imgSrc is overwritten and the same instance is
    /// returned. aDarkParam is read on every path, so it must hold at least Height entries; aTParam
    /// may be null for gain-only correction. Example: src 100, dark 12 and k 1.5 with no offset
    /// give 132.
    /// </summary>
    public static CProImage MakeWBCProImageWithoutCopy(
        CProImage imgSrc,
        double[] aDarkParam,
        double[] aKParam,
        double[] aTParam,
        bool bParallel = false)
    {
        if (imgSrc == null)
            return null;
        if (imgSrc.Format != CProData.FormatEnum.FormatGray)
            return null;
        if (aKParam == null)
            return null;
        if (imgSrc.Height != aKParam.Length)
            return null;
        int iWidth, iHeight, iStride;
        iWidth = imgSrc.Width;
        iHeight = imgSrc.Height;
        iStride = iWidth;

        unsafe
        {
            byte* ptrSrc = (byte*)imgSrc.GetData().ToPointer();

            if (aTParam == null)
            {
                if (bParallel)
                {
                    Parallel.For(0, iHeight, iRow =>
                    {
                        byte* srcp = ptrSrc + iStride * iRow;
                        for (int i = 0; i < iWidth; i++)
                        {
                            // Each pixel is read and then overwritten at the same address. Because
                            // rows are disjoint, the parallel form needs no synchronization.
                            int iTemp = (int)((*srcp - aDarkParam[iRow]) * aKParam[iRow]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *srcp = (byte)iTemp;
                            srcp++;
                        }
                    });
                }
                else
                {
                    for (int j = 0; j < iHeight; j++)
                    {
                        byte* srcp = ptrSrc + iStride * j;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp - aDarkParam[j]) * aKParam[j]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *srcp = (byte)iTemp;
                            srcp++;
                        }
                    }
                }
            }
            else
            {
                if (bParallel)
                {
                    Parallel.For(0, iHeight, iRow =>
                    {
                        byte* srcp = ptrSrc + iStride * iRow;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp - aDarkParam[iRow]) * aKParam[iRow] + aTParam[iRow]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *srcp = (byte)iTemp;
                            srcp++;
                        }
                    });
                }
                else
                {
                    for (int j = 0; j < iHeight; j++)
                    {
                        byte* srcp = ptrSrc + iStride * j;
                        for (int i = 0; i < iWidth; i++)
                        {
                            int iTemp = (int)((*srcp - aDarkParam[j]) * aKParam[j] + aTParam[j]);
                            if (iTemp > 255)
                                iTemp = 255;
                            else if (iTemp < 0)
                                iTemp = 0;

                            *srcp = (byte)iTemp;
                            srcp++;
                        }
                    }
                }
            }
        }

        return imgSrc;
    }

    /// <summary>
    /// Writes a profile as int32 iMeanNum, int32 length, and then that many doubles, all
    /// little-endian as BinaryWriter always writes. The file is 8 + 8 * n bytes, for example 16392
    /// bytes for 2048 rows. FileMode.Create replaces any existing file.
    /// </summary>
    public static void SaveLineData(string sFileName, double[] aLineData, int iMeanNum)
    {
        FileStream fs = new FileStream(sFileName, FileMode.Create);
        BinaryWriter w = new BinaryWriter(fs);
        w.Write(iMeanNum);
        w.Write(aLineData.Length);
        for (int i = 0; i < aLineData.Length; i++)
            w.Write(aLineData[i]);
        fs.Close();
    }

    /// <summary>
    /// Reads the layout that SaveLineData writes. False is returned only when the file is absent.
    /// Otherwise iMeanNum is overwritten and aLineData is replaced by a new array sized from the
    /// stored length. A file shorter than its stored length makes ReadDouble throw
    /// EndOfStreamException.
    /// </summary>
    public static bool LoadLineData(string sFileName, ref double[] aLineData, ref int iMeanNum)
    {
        if (!File.Exists(sFileName))
            return false;

        FileStream fs = new FileStream(sFileName, FileMode.Open);
        BinaryReader w = new BinaryReader(fs);
        iMeanNum = w.ReadInt32();
        int iLength = w.ReadInt32();
        aLineData = new double[iLength];
        for (int i = 0; i < iLength; i++)
            aLineData[i] = w.ReadDouble();
        fs.Close();
        return true;
    }

    /// <summary>
    /// Pastes imgClip into imgMap so that clip row i lands on map row i - iOffset + iRow at column
    /// iCol, skipping clip rows before iOffset. With iMix above 0, clip rows iOffset - iMix up to
    /// iOffset + iMix - 1 are blended into what the map already holds, and later rows are copied
    /// outright. Both images are treated as packed gray rows and nothing is bounds-checked, so the
    /// clip must fit inside the map at that position.
    /// </summary>
    public static unsafe bool PuzzleImageMix(CProImage imgMap, CProImage imgClip,
                                             int iRow, int iCol,
                                             int iOffset = 0,
                                             int iMix = 0)
    {
        int iWidthMap = imgMap.Width;
        int iWidthClip = imgClip.Width;
        int iHeightClip = imgClip.Height;
        IntPtr ptrMap = imgMap.GetData();
        IntPtr ptrClip = imgClip.GetData();

        // iMix is capped at iOffset so the blend band never starts above clip row 0.
        if (iMix > iOffset)
        {
            iMix = iOffset;
        }

        byte* mapp = (byte*)ptrMap.ToPointer();
        byte* clipp = (byte*)ptrClip.ToPointer();
        // Without mixing, rows iOffset to the clip's end are copied straight with memcpy,
        // iWidthClip bytes each.
        if (iMix == 0)
        {
            for (int i = iOffset; i < iHeightClip; i++)
            {
                byte* dstp = mapp + iWidthMap * (i - iOffset + iRow) + iCol;
                byte* srcp = clipp + iWidthClip * i;
                memcpy((IntPtr)dstp, (IntPtr)srcp, iWidthClip);
            }
        }
        else
        {
            double fAlpha = 0;
            for (int i = iOffset - iMix; i < iOffset + iMix; i++)
            {
                // The map's weight falls linearly across the band. With iOffset 10 and iMix 4,
                // clip row 6 gets alpha 8 / 8 = 1 (map only) and row 13 gets 1 / 8, so the clip
                // takes over gradually. Row 6 lands on map row iRow - 4, above the paste point.
                fAlpha = ((double)(iOffset + iMix - i)) / (iMix * 2);
                byte* dstp = mapp + iWidthMap * (i - iOffset + iRow) + iCol;
                byte* srcp = clipp + iWidthClip * i;
                for (int j = 0; j < iWidthClip; j++)
                {
                    *dstp = (byte)((*dstp) * fAlpha + (*srcp) * (1.0f - fAlpha));
                    dstp++;
                    srcp++;
                }
            }

            // Rows past the blend band overwrite the map completely.
            for (int i = iOffset + iMix; i < iHeightClip; i++)
            {
                byte* dstp = mapp + iWidthMap * (i - iOffset + iRow) + iCol;
                byte* srcp = clipp + iWidthClip * i;
                memcpy((IntPtr)dstp, (IntPtr)srcp, iWidthClip);
            }
        }

        return true;
    }

    /// <summary>
    /// Expands an 8bpp indexed bitmap into a new 32bpp ARGB one by copying each index byte into B,
    /// G and R and writing the given alpha; the palette is not consulted. Null or non-8bpp input
    /// returns null. Both bitmaps stay locked while rows are filled in parallel, with each
    /// iteration writing one row.
    /// </summary>
    public static unsafe Bitmap Bitmap8ToBitmap32(Bitmap bmp8, byte alpha = 255)
    {
        Bitmap bmpTemp = null;
        if (bmp8 == null)
            return bmpTemp;

        if (bmp8.PixelFormat != PixelFormat.Format8bppIndexed)
            return bmpTemp;

        int width = bmp8.Width;
        int height = bmp8.Height;

        Rectangle rect = new Rectangle(0, 0, width, height);
        bmpTemp = new Bitmap(width, height, PixelFormat.Format32bppArgb);

        BitmapData bmpData8 = bmp8.LockBits(rect,
                                            ImageLockMode.ReadOnly, bmp8.PixelFormat);

        BitmapData bmpData32 = bmpTemp.LockBits(rect,
                                                ImageLockMode.WriteOnly, bmpTemp.PixelFormat);

        int stride8 = bmpData8.Stride;
        // The two bitmaps have separate strides. The 32-bit stride is 4 * width, while the 8-bit
        // stride is the width padded to a multiple of 4.
        int stride32 = bmpData32.Stride;

        byte* ptr8 = (byte*)bmpData8.Scan0.ToPointer();
        byte* ptr32 = (byte*)bmpData32.Scan0.ToPointer();

        Parallel.For(0, height, row =>
        {
            byte* pRow8 = ptr8 + stride8 * row;
            byte* pRow32 = ptr32 + stride32 * row;
            for (int col = 0; col < width; col++)
            {
                *pRow32 = *pRow8; // B
                *(pRow32 + 1) = *pRow8; // G
                *(pRow32 + 2) = *pRow8; // R
                *(pRow32 + 3) = alpha; // A

                pRow8++;
                pRow32 += 4;
            }
        });

        bmpTemp.UnlockBits(bmpData32);
        bmp8.UnlockBits(bmpData8);

        return bmpTemp;
    }

    /// <summary>
    /// Same expansion as Bitmap8ToBitmap32, but it reads a FormatGray CProImage whose rows are
    /// addressed iWidth bytes apart, so only the destination bitmap needs locking. Other formats
    /// and null return null.
    /// </summary>
    public static unsafe Bitmap CProImage8ToBitmap32(CProImage img8, byte alpha = 255)
    {
        Bitmap bmpTemp = null;
        if (img8 == null)
            return bmpTemp;

        if (img8.Format != CProData.FormatEnum.FormatGray)
            return bmpTemp;

        int iWidth = img8.Width;
        int iHeight = img8.Height;

        Rectangle rect = new Rectangle(0, 0, iWidth, iHeight);
        bmpTemp = new Bitmap(iWidth, iHeight, PixelFormat.Format32bppArgb);

        BitmapData bmpData32 = bmpTemp.LockBits(rect,
                                                ImageLockMode.WriteOnly, bmpTemp.PixelFormat);

        int stride8 = iWidth;
        int stride32 = bmpData32.Stride;

        byte* ptr8 = (byte*)img8.GetData().ToPointer();
        byte* ptr32 = (byte*)bmpData32.Scan0.ToPointer();

        Parallel.For(0, iHeight, iRow =>
        {
            byte* pRow8 = ptr8 + stride8 * iRow;
            byte* pRow32 = ptr32 + stride32 * iRow;
            for (int col = 0; col < iWidth; col++)
            {
                *pRow32 = *pRow8; // B
                *(pRow32 + 1) = *pRow8; // G
                *(pRow32 + 2) = *pRow8; // R
                *(pRow32 + 3) = alpha; // A

                pRow8++;
                pRow32 += 4;
            }
        });

        bmpTemp.UnlockBits(bmpData32);

        return bmpTemp;
    }


    /// <summary>
    /// Returns the perpendicular distance from (fx, fy) to the infinite line through the two end
    /// points, using Heron's formula. It takes the triangle's area from its three side lengths,
    /// then computes height = 2 * area / base. Example: point (0, 0) and the line from (0, 5) to
    /// (10, 5) give sides 10, √125 and 5, area 25 and distance 5. The end points must differ, since
    /// their distance is the divisor.
    /// </summary>
    public static double CalDistanc(double fx,
                                    double fy, //直线与px,py之间距离  
                                    double fx1,
                                    double fy1, //直线首点  
                                    double fx2,
                                    double fy2) //直线尾点  
    {
        double fDisLine = Math.Sqrt((fx1 - fx2) * (fx1 - fx2) + (fy1 - fy2) * (fy1 - fy2));
        double fDis0 = Math.Sqrt((fx - fx2) * (fx - fx2) + (fy - fy2) * (fy - fy2));
        double fDis1 = Math.Sqrt((fx1 - fx) * (fx1 - fx) + (fy1 - fy) * (fy1 - fy));
        double fHalfLen = (fDisLine + fDis0 + fDis1) / 2;
        double fArea = Math.Sqrt(fHalfLen * (fHalfLen - fDisLine) *
                                 (fHalfLen - fDis0) * (fHalfLen - fDis1));
        double fDis = 2 * fArea / fDisLine;
        return fDis;
    }

    /// <summary>
    /// Adds each row's pixel sum to aLine[row]. aLine is never cleared, so repeated calls
    /// accumulate over several bitmaps. A length that differs from the height returns false before
    /// the bitmap is locked. The bitmap is read as 8bpp indexed, with rows BitmapData.Stride bytes
    /// apart.
    /// </summary>
    public static unsafe bool SumImageToLine(
        double[] aLine,
        Bitmap bmp)
    {
        int iWidth = bmp.Width;
        int iHeight = bmp.Height;
        if (aLine.Length != iHeight)
            return false;
        BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                          ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        int iStride = bmpData.Stride; 
		byte* ptrData = (byte*)bmpData.Scan0.ToPointer();

        for (int j = 0; j < iHeight; j++)
        {
            byte* ptrRow = ptrData + iStride * j;
            for (int i = 0; i < iWidth; i++)
				aLine[j] += *ptrRow++;
        }

		bmp.UnlockBits(bmpData);
		return true;
    }

    /// <summary>
    /// Accumulates pixel values into aImage at index stride * row + column, which is the bitmap's
    /// own memory layout including padding. aImage therefore needs at least stride * height
    /// entries, and padding entries are left alone. Example: width 1001 has stride 1004, so pixel
    /// (row 1, column 0) goes to index 1004. AvgImage reads the same layout back.
    /// </summary>
    public static unsafe void AddImage(int[] aImage, Bitmap bmp)
    {
        int iWidth = bmp.Width;
        int iHeight = bmp.Height;
        BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                          ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        int iStride = bmpData.Stride;
		byte* ptrData = (byte*)bmpData.Scan0.ToPointer();

		int index;
		for (int j = 0; j < iHeight; j++)
        {
	        index = iStride * j;
			for (int i = 0; i < iWidth; i++, index++)
				aImage[index] += *(ptrData + index);
        }

		bmp.UnlockBits(bmpData);
    }

    /// <summary>
    /// Turns the sums from AddImage into a new gray bitmap by integer division by iCount, which
    /// truncates: 1003 over 4 frames gives 250. The indexes line up with AddImage because the
    /// stride of an 8bpp bitmap depends only on its width, so iWidth must equal the width summed
    /// there, and iCount must not be 0.
    /// </summary>
    public static unsafe Bitmap AvgImage(int[] aImage, int iCount, int iWidth, int iHeight)
    {
        Bitmap bmp = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
        ColorPalette cPalette = bmp.Palette;
        for (int i = 0; i < cPalette.Entries.Length; i++)
            cPalette.Entries[i] = Color.FromArgb(255, i, i, i);
        bmp.Palette = cPalette;

        BitmapData data = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        int iStride = data.Stride;
		byte* ptrData = (byte*)data.Scan0.ToPointer();
		int index;

		for (int j = 0; j < iHeight; j++)
        {
	        index = iStride * j;
			for (int i = 0; i < iWidth; i++, index++)
				*(ptrData + index) = (byte)(aImage[index] / iCount);
        }
        bmp.UnlockBits(data);
        return bmp;
    }

    /// <summary>
    /// Returns the mean of each row as a double, reading rows BitmapData.Stride bytes apart. iWidth
    /// and iHeight set the locked area and must not exceed the bitmap's size.
    /// </summary>
    public static unsafe double[] AvgImageToLine(Bitmap bmp, int iWidth, int iHeight)
    {
        double[] aResult = new double[iHeight];
        Array.Clear(aResult, 0, iHeight);
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                        ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        int iStride = data.Stride;
		byte* ptrData = (byte*)data.Scan0.ToPointer();
		int index;

		for (int j = 0; j < iHeight; j++)
        {
	        index = iStride * j;
			for (int i = 0; i < iWidth; i++)
				aResult[j] += *(ptrData + index++);
			aResult[j] = aResult[j] / iWidth;
        }

        bmp.UnlockBits(data);
        return aResult;
    }

    #region 屏蔽MASK

    //计算对称的椭圆Mask
    private MaskItem[] MakeMaskParamEx(int iWidth, int iHeight, int iCenterX, int iCenterY, int iRadius,
                                       int iFlatWidth)
    {
        // Builds one span per image row for a circle of radius iRadius centred at (iCenterX,
        // iCenterY), cut flat on its left side. Rows within iFlatWidth / 2 of the centre start at
        // xLeftFlat, where the circle crosses the limiting rows, instead of at the curve. Rows
        // outside the circle get X1 = iWidth and X2 = iWidth - 1, an empty span since X1 > X2.
        // Example: radius 100, centre (500, 500) and flat width 120 give xLeftFlat 420; row 470
        // then spans [420, 595] and row 420 spans [440, 560].
        int jUp = iFlatWidth / 2;
        int kFlat2 = iRadius * iRadius - jUp * jUp;
        int xLeftFlat = (int)(iCenterX - Math.Sqrt(kFlat2));
        if (xLeftFlat < 0)
            xLeftFlat = 0;

        // y1 to y4 mark where the circle starts, where the flat band starts and ends, and where
        // the circle ends, each clamped to the image rows.
        int y1 = iCenterY - iRadius;
        if (y1 < 0)
            y1 = 0;

        int y2 = iCenterY - jUp;
        if (y2 < 0)
            y2 = 0;

        int y3 = iCenterY + jUp;
        if (y3 > iHeight - 1)
            y3 = iHeight - 1;

        int y4 = iCenterY + iRadius;
        if (y4 > iHeight - 1)
            y4 = iHeight - 1;

        MaskItem[] aMask = new MaskItem[iHeight];
        // The squared radius is held as long. Each row's half-width is the integer part of √(r² -
        // dy²).
        long iRadius2 = ((long)iRadius) * iRadius;
        int i;
        for (i = 0; i < y1; i++)
        {
            aMask[i].X1 = iWidth;
            aMask[i].X2 = iWidth - 1;
        }

        for (i = y1; i < y2; i++)
        {
            int jTemp = iCenterY - i;
            int kTemp = (int)Math.Sqrt(iRadius2 - jTemp * jTemp);
            aMask[i].X1 = iCenterX - kTemp;
            if (aMask[i].X1 < 0)
                aMask[i].X1 = 0;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        // Inside the flat band only the right edge follows the circle; the left edge is the fixed
        // xLeftFlat.
        for (i = y2; i <= y3; i++)
        {
            int jTemp = iCenterY - i;
            int kTemp = (int)Math.Sqrt(iRadius2 - jTemp * jTemp);
            aMask[i].X1 = xLeftFlat;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        for (i = y3 + 1; i <= y4; i++)
        {
            int jTemp = iCenterY - i;
            int kTemp = (int)Math.Sqrt(iRadius2 - jTemp * jTemp);
            aMask[i].X1 = iCenterX - kTemp;
            if (aMask[i].X1 < 0)
                aMask[i].X1 = 0;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        // Rows below the circle get the same empty span as rows above it.
        for (i = y4 + 1; i < iHeight; i++)
        {
            aMask[i].X1 = iWidth;
            aMask[i].X2 = iWidth - 1;
        }

        return aMask;
    }


    #region Screen屏蔽

    /// <summary>
    /// Reads the whole file into memory in 100 KiB pieces, closes the file, and then decodes the
    /// bitmap from a MemoryStream, so the returned Bitmap does not hold the file open. The stream
    /// is left undisposed because GDI+ may read from it for as long as the bitmap lives. The file
    /// size is cast to int, which limits files to under 2 GB.
    /// </summary>
    public static Bitmap FastLoadBitmap(string sFileName)
    {
        FileStream fs = new FileStream(sFileName, FileMode.Open);
        int iFileSize = (int)fs.Length;

        byte[] aData = new byte[iFileSize];
        int iChunk = 1024 * 100;
        int iIndex = 0;
        int iSizeRead;
        while (iFileSize > 0)
        {
            // Read may return fewer bytes than asked for, so the remaining count and the write
            // position advance by what was actually read.
            iSizeRead = fs.Read(aData, iIndex, (iFileSize) > iChunk ? iChunk : iFileSize);
            iFileSize -= iSizeRead;
            iIndex += iSizeRead;
        }

        fs.Dispose();

        MemoryStream ms = new MemoryStream(aData);
        Bitmap bmpResult = (Bitmap)Image.FromStream(ms);
        return bmpResult;
    }

    /// <summary>
    /// Encodes the bitmap as BMP into memory, copies the bytes into an array and writes them in one
    /// call. The output is BMP whatever extension sFileName carries, and an existing file is
    /// replaced.
    /// </summary>
    public static void FastSaveBitmap(Bitmap bmpSrc, string sFileName)
    {
        MemoryStream ms = new MemoryStream();
        bmpSrc.Save(ms, ImageFormat.Bmp);
        int iFileSize = (int)ms.Length;
        byte[] aData = new byte[iFileSize];
        int iChunk = 1024 * 100;
        int iIndex = 0;
        int iSizeRead;
        ms.Position = 0;
        while (iFileSize > 0)
        {
            iSizeRead = ms.Read(aData, iIndex, (iFileSize) > iChunk ? iChunk : iFileSize);
            iFileSize -= iSizeRead;
            iIndex += iSizeRead;
        }

        ms.Dispose();
        FileStream fs = new FileStream(sFileName, FileMode.Create);
        fs.Write(aData, 0, aData.Length);
        fs.Flush();
        fs.Dispose();
    }

    #endregion

    public static Bitmap CProImage2Bitmap(CProImage img)
    {
        // Only FormatGray images convert; others return null. The result is an 8bpp indexed bitmap
        // with a gray palette, filled row by row because the bitmap stride may exceed the packed
        // CProImage row of iWidth bytes.
        if (img.Format != CProData.FormatEnum.FormatGray)
            return null;

        int iWidth = img.Width;
        int iHeight = img.Height;

        Bitmap bmp = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
        ColorPalette cPalette = bmp.Palette;
        for (int i = 0; i < cPalette.Entries.Length; i++)
            cPalette.Entries[i] = Color.FromArgb(255, i, i, i);
        bmp.Palette = cPalette;
        //将位图锁住    
        BitmapData dtmap = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                        ImageLockMode.WriteOnly,
                                        PixelFormat.Format8bppIndexed);
        nint ptrDst = dtmap.Scan0;
        nint ptrSrc = img.GetData();
        for (int j = 0; j < iHeight; j++)
            memcpy(ptrDst + j * dtmap.Stride, ptrSrc + j * iWidth, iWidth);
        bmp.UnlockBits(dtmap);

        return bmp;
    }

    public static CProImage FastLoadCProImage(string sFileName)
    {
        // Goes through FastLoadBitmap and Bitmap2CProImage and disposes the intermediate bitmap. A
        // file that does not decode to 8bpp indexed, such as a 24-bit BMP, yields null.
        Bitmap bmp = FastLoadBitmap(sFileName);
        CProImage imgResult = Bitmap2CProImage(bmp);
        bmp.Dispose();
        return imgResult;
    }

    public static void FastSaveCProImage(CProImage imgSrc, string sFileName)
    {
        // The image must be FormatGray, since for other formats CProImage2Bitmap returns null and
        // that null is passed straight to FastSaveBitmap.
        Bitmap bmp = CProImage2Bitmap(imgSrc);
        FastSaveBitmap(bmp, sFileName);
        bmp.Dispose();
    }

    /// <summary>
    /// 截取位置
    /// </summary>
    public static MaskItem[] MakeMaskInfo(MaskItem[] aMaskInfo, int iPosX, int iPosY, int iWidth, int iHeight)
    {
        // Crops a full-image mask to the window at (iPosX, iPosY) of size iWidth by iHeight and
        // rebases the spans to window columns. Each row's span is intersected with [iPosX, iPosX +
        // iWidth - 1], and an empty result becomes (iWidth, iWidth - 1). Null is returned when the
        // window reaches below the mask, and iPosY must not be negative. Example: span [300, 900]
        // with window x 500 and width 200 becomes [500, 699] and then [0, 199].
        int iHeightMask = aMaskInfo.Length;

        if (iPosY + iHeight > iHeightMask)
        {
            return null;
        }

        int iNewX1 = iPosX;
        int iNewX2 = iPosX + iWidth - 1;
        MaskItem[] aNewInfo = new MaskItem[iHeight];

        for (int j = 0; j < iHeight; j++)
        {
            int iMaskX1 = aMaskInfo[j + iPosY].X1;
            int iMaskX2 = aMaskInfo[j + iPosY].X2;
            if (iMaskX1 > iMaskX2)
            {
                aNewInfo[j].X1 = iWidth;
                aNewInfo[j].X2 = iWidth - 1;
            }
            else
            {
                int iNew1 = Math.Max(iMaskX1, iNewX1);
                int iNew2 = Math.Min(iMaskX2, iNewX2);
                if (iNew2 < iNew1)
                {
                    aNewInfo[j].X1 = iWidth;
                    aNewInfo[j].X2 = iWidth - 1;
                }
                else
                {
                    aNewInfo[j].X1 = iNew1 - iPosX;
                    aNewInfo[j].X2 = iNew2 - iPosX;
                }
            }
        }

        return aNewInfo;
    }

    /// <summary>
    /// Sets every pixel outside its row's span to iDefault in place and leaves [X1, X2] untouched.
    /// The mask needs exactly one entry per image row; otherwise false is returned and nothing
    /// changes. Example: width 10 and span [3, 6] overwrite columns 0 to 2 and 7 to 9.
    /// </summary>
    public static unsafe bool MakeMaskImage(CProImage imgTest, MaskItem[] aMask
                                            , byte iDefault = 0)
    {
        if (imgTest == null)
            return false;

        if (imgTest.Format != CProData.FormatEnum.FormatGray)
            return false;

        int iWidth = imgTest.Width;
        int iHeight = imgTest.Height;
        int iStride = iWidth;

        if (aMask == null)
            return false;

        if (aMask.Length != iHeight)
            return false;

        byte* ptrSrc = (byte*)imgTest.GetData().ToPointer();

        for (int j = 0; j < iHeight; j++)
        {
            int iX1 = aMask[j].X1;
            int iX2 = aMask[j].X2;
            int i = 0;
            byte* ptrNew;
            // For a usable span, columns before X1 are filled and the scan jumps past X2. For an
            // empty span, or one starting at or past the width, i stays 0 and the loop below fills
            // the whole row.
            if (iX1 <= iX2 && iX1 < iWidth)
            {
                ptrNew = ptrSrc + iStride * j + i;
                for (; i < iX1; i++)
                    *ptrNew++ = iDefault;
                i = iX2 + 1;
            }

            // When X2 is at or beyond the last column, i starts at or past iWidth and this loop
            // writes nothing.
            ptrNew = ptrSrc + iStride * j + i;
            for (; i < iWidth; i++)
                *ptrNew++ = iDefault;
        }

        return true;
    }

    /// <summary>
    /// Draws a window of a mask as a new 8bpp gray bitmap, with 255 inside each row's span and 0
    /// outside. Bitmap row 0 is mask row iPosY and column 0 is mask column iPosX, and only rows
    /// that exist in the mask are written. Example: iPosX 100, width 50 and span [120, 400] give
    /// iX1 20 and iX2 min(150, 400) - 100 = 50, clamped to 49. Bytes 0 to 19 are then 0 and bytes
    /// 20 to 49 are 255.
    /// </summary>
    public static unsafe Bitmap MaskParam2ImageEx(int iWidth, int iHeight, int iPosX, int iPosY, MaskItem[] aMask)
    {
        Rectangle rect = new Rectangle(0, 0, iWidth, iHeight);
        Bitmap bmpResult = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
        ColorPalette cPalette = bmpResult.Palette;
        for (int i = 0; i < cPalette.Entries.Length; i++)
            cPalette.Entries[i] = Color.FromArgb(255, i, i, i);
        bmpResult.Palette = cPalette;

        BitmapData bmpData = bmpResult.LockBits(rect,
                                                ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

        int iStride = bmpData.Stride;

        byte* ptrData = (byte*)bmpData.Scan0.ToPointer();

        int i2 = Math.Min(aMask.Length, iPosY + iHeight);
        for (int j = iPosY; j < i2; j++)
        {
            int iMaskX1 = aMask[j].X1;
            int iMaskX2 = aMask[j].X2;

            int iX1 = Math.Max(iPosX, iMaskX1) - iPosX;
            int iX2 = Math.Min(iPosX + iWidth, iMaskX2) - iPosX;
            // The clamps keep iX1 and iX2 inside the bitmap row, so the writes below stay within
            // the row's iWidth bytes.
            if (iX1 > iWidth)
                iX1 = iWidth;
            if (iX2 > iWidth - 1)
                iX2 = iWidth - 1;

            byte* ptrTemp = ptrData + iStride * (j - iPosY);
            int i;
            for (i = 0; i < iX1; i++)
                *ptrTemp++ = 0;

            // For an empty mask span only the leading zeros above are written.
            if (iMaskX2 >= iMaskX1)
            {
                for (i = iX1; i <= iX2; i++)
                    *ptrTemp++ = 255;
                for (i = Math.Max(iX1, iX2 + 1); i < iWidth; i++)
                    *ptrTemp++ = 0;
            }
        }

        bmpResult.UnlockBits(bmpData);
        return bmpResult;
    }

    //椭圆Mask2 斜边
    //斜边的x坐标/y坐标=a/b
    public static MaskItem[] MakeMaskParamEx2(int iWidth, int iHeight, int iCenterX, int iCenterY, int iRadiusX,
                                              int iRadiusY,
                                              int iFlatWidth, int iMarkPosY1, int iMarkPosY2, int iMarkWidth)
    {
        // Elliptical form of the flat-cut mask, with semi-axes iRadiusX across and iRadiusY down;
        // the half-width at row offset dy is √(Ry² - dy²) * Rx / Ry. Rows of the flat band between
        // iMarkPosY1 and iMarkPosY2 start iMarkWidth further right, cutting a notch into the flat
        // edge. Example: Rx 200, Ry 100, centre (500, 500) and flat width 120 give xLeftFlat 340.
        // Row 470 then spans [340, 690], or [370, 690] when it lies in the mark range with mark
        // width 30.
        int jUp = iFlatWidth / 2;
        double dTemp = Math.Sqrt(iRadiusY * iRadiusY - jUp * jUp) * iRadiusX / iRadiusY;
        int xLeftFlat = iCenterX - (int)dTemp;
        if (xLeftFlat < 0)
            xLeftFlat = 0;

        int y1 = iCenterY - iRadiusY;
        if (y1 < 0)
            y1 = 0;

        int y2 = iCenterY - jUp;
        if (y2 < 0)
            y2 = 0;

        int y3 = iCenterY + jUp;
        if (y3 > iHeight - 1)
            y3 = iHeight - 1;

        int y4 = iCenterY + iRadiusY;
        if (y4 > iHeight - 1)
            y4 = iHeight - 1;

        MaskItem[] aMask = new MaskItem[iHeight];
        long iRadiusY2 = ((long)iRadiusY) * iRadiusY;
        double dRatio = ((double)iRadiusX) / iRadiusY;
        int i;
        for (i = 0; i < y1; i++)
        {
            aMask[i].X1 = iWidth;
            aMask[i].X2 = iWidth - 1;
        }

        for (i = y1; i < y2; i++)
        {
            int jTemp = iCenterY - i;
            // Scaling the circle's half-width by Rx / Ry stretches it horizontally into the
            // ellipse.
            int kTemp = (int)(Math.Sqrt(iRadiusY2 - jTemp * jTemp) * dRatio);
            aMask[i].X1 = iCenterX - kTemp;
            if (aMask[i].X1 < 0)
                aMask[i].X1 = 0;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        for (i = y2; i <= y3; i++)
        {
            int jTemp = iCenterY - i;
            int kTemp = (int)(Math.Sqrt(iRadiusY2 - jTemp * jTemp) * dRatio);
            // Mark rows are tested only inside the flat band, so a mark range outside y2 to y3 has
            // no effect.
            if (i >= iMarkPosY1 && i <= iMarkPosY2)
                aMask[i].X1 = xLeftFlat + iMarkWidth;
            else
                aMask[i].X1 = xLeftFlat;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        for (i = y3 + 1; i <= y4; i++)
        {
            int jTemp = iCenterY - i;
            int kTemp = (int)(Math.Sqrt(iRadiusY2 - jTemp * jTemp) * dRatio);
            aMask[i].X1 = iCenterX - kTemp;
            if (aMask[i].X1 < 0)
                aMask[i].X1 = 0;
            aMask[i].X2 = iCenterX + kTemp;
            if (aMask[i].X2 > iWidth - 1)
                aMask[i].X2 = iWidth - 1;
        }

        for (i = y4 + 1; i < iHeight; i++)
        {
            aMask[i].X1 = iWidth;
            aMask[i].X2 = iWidth - 1;
        }

        return aMask;
    }


    //ratio>=1则图像变大
    public static MaskItem[] ZoomMaskParam(MaskItem[] aMaskParam, double fZoomRatio)
    {
        // Resizes a mask by fZoomRatio with nearest-row sampling: new row i takes old row (int)(i
        // / ratio), and both span ends are multiplied by the ratio and truncated. Empty spans stay
        // empty, with X2 = X1 - 1. Example: ratio 0.5 on 2000 rows gives 1000 rows, and new row 10
        // reads old row 20, so span [300, 900] becomes [150, 450]. Rows with no source row get the
        // empty span [0, -1].
        int iHeight = aMaskParam.Length;
        int iHeightNew = (int)(iHeight * fZoomRatio);
        MaskItem[] aResult = new MaskItem[iHeightNew];
        for (int i = 0; i < iHeightNew; i++)
        {
            int iRowOld = (int)(i / fZoomRatio);
            if (iRowOld < iHeight)
            {
                int iX1Old = aMaskParam[iRowOld].X1;
                int iX2Old = aMaskParam[iRowOld].X2;
                aResult[i].X1 = (int)(iX1Old * fZoomRatio);
                if (iX1Old > iX2Old)
                    aResult[i].X2 = aResult[i].X1 - 1;
                else
                    aResult[i].X2 = (int)(iX2Old * fZoomRatio);
            }
            else
            {
                aResult[i].X1 = 0;
                aResult[i].X2 = -1;
            }
        }

        return aResult;
    }

    /// <summary>
    /// True only when the point's row exists in the mask and X lies within that row's inclusive
    /// span. A null mask, a row outside the array or an empty span (X1 &gt; X2) give false.
    /// BlobAnalysis uses this to drop blobs whose box centre falls outside the global mask.
    /// </summary>
    public static bool PointInMaskParam(MaskItem[] aMask, Point ptTest)
    {
        if (aMask == null)
            return false;
        if (ptTest.Y < 0 || ptTest.Y >= aMask.Length)
            return false;
        MaskItem item = aMask[ptTest.Y];
        return ptTest.X >= item.X1 && ptTest.X <= item.X2;
    }

    /// <summary>
    /// Same span blanking as MakeMaskImage, but it tolerates a length mismatch. Rows up to the
    /// shorter of the image height and mask length use their spans, extra mask rows are ignored,
    /// and image rows beyond the mask are filled entirely. Example: height 1000 with a 900-row mask
    /// fills rows 900 to 999 with iDefault. A null mask or non-gray image returns false without
    /// writing.
    /// </summary>
    public static unsafe bool MakeMaskImageEx(CProImage imgTest, MaskItem[] aMask
                                              , byte iDefault = 0)
    {
        if (imgTest == null)
            return false;

        if (imgTest.Format != CProData.FormatEnum.FormatGray)
            return false;

        int iWidth = imgTest.Width;
        int iHeight = imgTest.Height;
        int iStride = iWidth;

        if (aMask == null)
            return false;

        byte* ptrSrc = (byte*)imgTest.GetData().ToPointer();

        int iHeightS = Math.Min(iHeight, aMask.Length);

        for (int j = 0; j < iHeightS; j++)
        {
            int iX1 = aMask[j].X1;
            int iX2 = aMask[j].X2;
            int i = 0;
            byte* ptrNew;
            if (iX1 <= iX2 && iX1 < iWidth)
            {
                ptrNew = ptrSrc + iStride * j + i;
                for (; i < iX1; i++)
                    *ptrNew++ = iDefault;
                i = iX2 + 1;
            }

            ptrNew = ptrSrc + iStride * j + i;
            for (; i < iWidth; i++)
                *ptrNew++ = iDefault;
        }

        if (iHeight > aMask.Length)
            for (int j = iHeightS; j < iHeight; j++)
            {
                int i = 0;
                byte* ptrNew = ptrSrc + iStride * j + i;
                for (; i < iWidth; i++)
                    *ptrNew++ = iDefault;
            }

        return true;
    }

    /// <summary>
    /// Applies a mask built for an image iScale times larger in both directions. Image row j uses
    /// mask row j * iScale with both span ends divided by iScale, and pixels outside the span are
    /// set to 0. The mask must hold exactly height * iScale rows. Example: iScale 2 and mask row 40
    /// spanning [301, 901] keep columns 150 to 450 of image row 20.
    /// </summary>
    public static unsafe bool MakeMaskImageEx_Scale(CProImage imgTest, MaskItem[] aMask, int iScale = 1)
    {
        if (imgTest == null)
            return false;

        if (imgTest.Format != CProData.FormatEnum.FormatGray)
            return false;

        int iWidth = imgTest.Width;
        int iHeight = imgTest.Height;
        int iStride = iWidth;

        if (aMask == null)
            return false;

        if (aMask.Length != iHeight * iScale)
            return false;

        byte* ptrSrc = (byte*)imgTest.GetData().ToPointer();

        for (int j = 0; j < iHeight; j++)
        {
            int iX1 = aMask[j * iScale].X1 / iScale;
            int iX2 = aMask[j * iScale].X2 / iScale;
            int i = 0;
            byte* ptrNew = ptrSrc + iStride * j + i;
            for (; i < iX1; i++)
                *ptrNew++ = 0;

            // An empty span skips the right-hand fill, so only columns before X1 / iScale are
            // cleared. When the mask is iScale times the image width, its empty marker X1 divides
            // to the image width and the whole row is cleared.
            if (iX2 < iX1)
                continue;
            i = iX2 + 1;
            ptrNew = ptrSrc + iStride * j + i;
            for (; i < iWidth; i++)
                *ptrNew++ = 0;
        }

        return true;
    }

    #endregion


    #region 检测

    /// <summary>
    /// Computes the population mean and standard deviation (dividing by N) of the square window of
    /// side iSize starting at (iLeft, iTop), in two passes over the pixels. The window is clipped
    /// at the right and bottom edges only, so iLeft and iTop must not be negative. An empty window
    /// leaves both results at 0, and true is returned in every case. Example: pixels 10, 20, 30 and
    /// 40 give mean 25 and standard deviation √125 ≈ 11.18.
    /// </summary>
    public static unsafe bool CalcMeanStd(
        byte* pData,
        int iWidth,
        int iHeight,
        int iStride,
        int iLeft,
        int iTop,
        int iSize,
        ref double fMean,
        ref double fStd)
    {
        int i, j;
        int iNum = 0;
        int iBottom = iTop + iSize;
        if (iBottom > iHeight)
            iBottom = iHeight;
        int iRight = iLeft + iSize;
        if (iRight > iWidth)
            iRight = iWidth;

        //mean
        fMean = 0;
        for (j = iTop; j < iBottom; j++)
        {
            byte* ptrTemp = pData + iStride * j + iLeft;
            for (i = iLeft; i < iRight; i++)
            {
                fMean += *ptrTemp;
                iNum++;
                ptrTemp++;
            }
        }

        if (iNum != 0)
            fMean = fMean / iNum;

        //std
        fStd = 0;
        iNum = 0;
        for (j = iTop; j < iBottom; j++)
        {
            byte* ptrTemp = pData + iStride * j + iLeft;
            for (i = iLeft; i < iRight; i++)
            {
                fStd += ((*ptrTemp) - fMean) * ((*ptrTemp) - fMean);
                iNum++;

                ptrTemp++;
            }
        }

        if (iNum != 0)
            fStd = Math.Sqrt(fStd / iNum);
        return true;
    }

    /// <summary>
    /// fOverlap取值0~1
    /// </summary>
    public static unsafe CProImage MakeSNRImage(CProImage imgTest, int iNSize = 100,
                                                double fOverlap = 0.5)
    {
        int iWidth = imgTest.Width;
        int iHeight = imgTest.Height;
        int iStride = iWidth;
        CProImage imgSNR = new CProImage(iWidth, iHeight, CProData.FormatEnum.FormatFloat);

        byte* ptrTest = (byte*)imgTest.GetData().ToPointer();
        float* ptrFloat = (float*)imgSNR.GetData().ToPointer();

        //记录每一列对应的均值和标准差
        double[] aMeanCol = new double[iWidth];
        double[] aStdCol = new double[iWidth];

        int iNumRow = 0, iTop = 0, iNextRow = 0;
        for (int j = 0; j < iHeight; j++)
        {
            byte* srcp = ptrTest + iStride * j;
            float* dstp = ptrFloat + iStride * j;

            // A new row band begins at iNextRow: the window row moves down and all column
            // statistics are refreshed for it.
            if (j >= iNextRow)
            {
                // The last window is pulled back so its bottom edge is the image bottom instead of
                // running past it.
                if (iTop + iNSize > iHeight)
                    iTop = iHeight - iNSize;

                int iNumCol = 0, iLeft = 0, iNextCol = 0;
                double fMean = 0, fStd = 0;
                for (int i = 0; i < iWidth; i++) //计算每一列对应的MEAN或STD
                {
                    if (i >= iNextCol)
                    {
                        if (iLeft + iNSize > iWidth)
                            iLeft = iWidth - iNSize;

                        CalcMeanStd(ptrTest, iWidth, iHeight, iStride, iLeft, iTop, iNSize, ref fMean, ref fStd);
                        iNumCol++;

                        iLeft = iLeft + (int)(iNSize * (1 - fOverlap));
                        // With iNSize 100 and overlap 0.5, windows start at columns 0, 50, 100 and
                        // so on, and columns switch windows at 75, 125 and 175. Columns 75 to 124
                        // therefore use the window covering 50 to 149, which is centred on 100.
                        iNextCol = (int)(iNumCol * iNSize * (1 - fOverlap) + iNSize * fOverlap / 2);
                    }

                    aMeanCol[i] = fMean;
                    aStdCol[i] = fStd;
                }

                iNumRow++;
                iTop = iTop + (int)(iNSize * (1 - fOverlap));
                iNextRow = (int)(iNumRow * iNSize * (1 - fOverlap) + iNSize * fOverlap / 2);
            }

            for (int i = 0; i < iWidth; i++)
            {
                // A window with practically no variation gives 0 instead of dividing by a
                // near-zero deviation.
                if (Math.Abs(aStdCol[i]) > 0.000001)
                {
                    double fValue = (*srcp - aMeanCol[i]) / aStdCol[i];
                    *dstp = (float)fValue;
                }
                else
                {
                    *dstp = 0;
                }

                srcp++;
                dstp++;
            }
        }

        return imgSNR;
    }

    /// <summary>
    /// Maps a float image to gray as (int)(value * iMuti + iOffset), clamped to 0..255 and
    /// truncated toward zero. With the defaults, a z-score of 0 becomes 128 and 3 becomes 143. A
    /// value of -0.1 gives 127.5, stored as 127, and -30 clamps to 0. Rows are packed at iWidth
    /// elements in both images.
    /// </summary>
    public static unsafe CProImage FloatImageToByteImage(
        CProImage imgFloat,
        int iOffset = 128,
        int iMuti = 5)
    {
        int iWidth = imgFloat.Width;
        int iHeight = imgFloat.Height;
        int iStride = iWidth;
        CProImage imgByte = new CProImage(iWidth, iHeight, CProData.FormatEnum.FormatGray);

        float* ptrFloat = (float*)imgFloat.GetData().ToPointer();
        byte* ptrByte = (byte*)imgByte.GetData().ToPointer();

        for (int i = 0; i < iHeight; i++)
        {
            float* ptrFloatTemp = ptrFloat + iStride * i;
            byte* ptrByteTemp = ptrByte + iStride * i;

            for (int j = 0; j < iWidth; j++)
            {
                int iTemp = (int)((*ptrFloatTemp) * iMuti + iOffset);
                if (iTemp < 0)
                    iTemp = 0;
                if (iTemp > 255)
                    iTemp = 255;
                *ptrByteTemp = (byte)iTemp;

                ptrFloatTemp++;
                ptrByteTemp++;
            }
        }

        return imgByte;
    }

    /// <summary>
    /// Copies a float CProImage into a [row, column] array, which is independent of the image's
    /// memory afterwards.
    /// </summary>
    public static unsafe float[,] FloatImageToArray(CProImage imgFloat)
    {
        int width = imgFloat.Width;
        int height = imgFloat.Height;
        int stride = width;

        float[,] aResult = new float[height, width];

        float* pBuff = (float*)imgFloat.GetData().ToPointer();

        for (int row = 0; row < height; row++)
        {
            var ptrRow = (pBuff + stride * row);

            for (int col = 0; col < width; col++)
            {
                aResult[row, col] = *ptrRow;
                ptrRow++;
            }
        }

        return aResult;
    }

    /// <summary>
    /// Clips the ROI to the array, then finds the min, max, mean and population standard deviation
    /// over the clipped area in two passes. Example: ROI (-10, -10, 50, 50) on a 100 by 100 array
    /// becomes (0, 0, 40, 40). An ROI that misses the array returns false with all four outputs at
    /// 0.
    /// </summary>
    public static bool StatsFloatImage(float[,] aImage, Rectangle rectROI,
                                       out float fMean, out float fSd, out float fMin, out float fMax)
    {
        int width = aImage.GetLength(1);
        int height = aImage.GetLength(0);

        Rectangle rectImage = new Rectangle(0, 0, width, height);

        rectROI.Intersect(rectImage);

        fMax = -1000000f;
        fMin = 1000000f;
        fMean = 0;
        fSd = 0;

        int count = 0;
        double sum = 0;

        for (int row = rectROI.Top; row < rectROI.Bottom; row++)
        {
            for (int col = rectROI.Left; col < rectROI.Right; col++)
            {
                float temp = aImage[row, col];

                if (temp > fMax) fMax = temp;
                if (temp < fMin) fMin = temp;

                sum += temp;
                count++;
            }
        }

        if (count <= 0)
        {
            fMax = 0;
            fMin = 0;
            fMean = 0;
            fSd = 0;
            return false;
        }

        fMean = (float)(sum / count);

        sum = 0; // need to reset for second calculation loop
        count = 0; // need to reset for second calculation loop

        for (int row = rectROI.Top; row < rectROI.Bottom; row++)
        {
            for (int col = rectROI.Left; col < rectROI.Right; col++)
            {
                float temp = aImage[row, col];
                sum += (temp - fMean) * (temp - fMean);
                count++;
            }
        }

        fSd = (float)Math.Sqrt(sum / count);

        return true;
    }

    /// <summary>
    /// Runs 8-connected blob analysis on a binary image whose background is 0 and returns the
    /// CProBlob, which the caller must dispose. imgTest is consumed: with bOpenOperation it is
    /// disposed right after the opening, and otherwise it is the working image and is disposed at
    /// the end, after masking. The opening is followed by a dilation of the opened image. Blob
    /// storage starts at and grows by 1024 entries, and area limits are applied only when positive.
    /// </summary>
    public static CProBlob DetectDefect(CProImage imgTest, MaskItem[] aMask,
                                        bool bOpenOperation = false,
                                        int iAreaMin = 0, int iAreaMax = 0)
    {
        CProImage imgTemp2 = new CProImage();
        if (bOpenOperation)
        {
            CProBasic prochOpen = new CProBasic();
            prochOpen.Open(imgTest, imgTemp2, CProBasic.OutputType.OutputToNew);
            imgTest.Dispose();
            CProImage imgTemp3 = new CProImage();
            prochOpen.Dilate(imgTemp2, imgTemp3, CProBasic.OutputType.OutputToNew);
            imgTemp2.Dispose();
            imgTemp2 = imgTemp3;
            prochOpen.Dispose();
        }
        else
        {
            // Without morphology the placeholder is released and imgTemp2 simply refers to
            // imgTest, so the masking below writes into the caller's image before it is disposed.
            imgTemp2.Dispose();
            imgTemp2 = imgTest;
        }

        // Masked-out pixels are set to 0, the background value, so they cannot take part in any
        // blob.
        if (aMask != null)
        {
            MakeMaskImage(imgTemp2, aMask, 0);
        }

        CProBlob procAlg = new CProBlob();

        procAlg.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlg.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlg.BackgroundValue = 0;
        procAlg.NumInitBlobs = 1024; // 1000个blob 设置成1024
        procAlg.NumGrowBlobs = 1024;
        if (iAreaMin > 0)
            procAlg.MinArea = iAreaMin;
        if (iAreaMax > 0)
            procAlg.MaxArea = iAreaMax;

        procAlg.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupSize; //blob信息类型 fist moment 矩
        procAlg.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlg.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        // Execute on a single image computes the size features chosen above, and the working image
        // is disposed straight after.
        procAlg.Execute(imgTemp2);
        imgTemp2.Dispose();
        return procAlg;
    }

    //true则defect区域为白色
    public static CProBlob DetectDefectWithLAT(CProImage imgTest,
                                               MaskItem[] aMask,
                                               int iWidth = 51,
                                               int iHeight = 51,
                                               int iThreshold = 3,
                                               bool bInvert = false,
                                               bool bOpenOperation = false,
                                               int iAreaMin = 0, int iAreaMax = 0)
    {
        // Binarizes with a local adaptive threshold over an iWidth by iHeight window, using a
        // linear-regression offset and offset iThreshold, inverted when bInvert is set. The result
        // goes to DetectDefect, which disposes it; imgTest itself is left alive.
        CProBasic lat = new CProBasic();
        CProImage imgTemp1 = new CProImage();
        lat.LocalAdaptThresh(imgTest, imgTemp1, iWidth, iHeight,
                             CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                             iThreshold, 0, 0, bInvert,
                             CProBasic.ThreshLevelType.ThreshLevelLessThanOrEqual,
                             CProBasic.ThreshResultType.ThreshFalseIsBackground);
        lat.Dispose();
        return DetectDefect(imgTemp1, aMask, bOpenOperation, iAreaMin, iAreaMax);
    }


    public static CProBlob DetectDefectWithFT(CProImage imgTest,
                                              MaskItem[] aMask,
                                              int iThreshold = 3,
                                              bool bOpenOperation = false,
                                              int iAreaMin = 0, int iAreaMax = 0)
    {
        // Thresholds at the image mean plus iThreshold, so a mean of 120.4 with threshold 3 gives
        // the level 123.4. The binary result then goes through DetectDefect, which disposes it.
        CProBasic proch = new CProBasic();
        CProImage imgTemp1 = new CProImage();

        float fMean = 0;
        float fStd = 0;
        float fMin = 0;
        float fMax = 0;
        proch.Stats(imgTest, ref fMean, ref fStd, ref fMin, ref fMax);
        proch.Thresh(imgTest, imgTemp1, fMean + iThreshold,
                   0,
                   false,
                   CProBasic.ThreshLevelType
                       .ThreshLevelLessThanOrEqual,
                   CProBasic.ThreshResultType.ThreshFalseIsBackground);
        proch.Dispose();
        return DetectDefect(imgTemp1, aMask, bOpenOperation, iAreaMin, iAreaMax);
    }

    //true则defect区域为白色
    public static CProBlob DetectDefectWithSNR(CProImage imgSNR,
                                               MaskItem[] aMask,
                                               int iSNR = 3,
                                               bool bInvert = false,
                                               bool bOpenOperation = false,
                                               int iAreaMin = 0, int iAreaMax = 0)
    {
        // Thresholds a z-score image, such as MakeSNRImage produces, at level iSNR, so iSNR 3 puts
        // the level at three local standard deviations. DetectDefect then consumes the binary
        // result.
        CProBasic proch = new CProBasic();
        CProImage imgTemp1 = new CProImage();
        proch.Thresh(imgSNR, imgTemp1, iSNR, 0, bInvert,
                   CProBasic.ThreshLevelType.ThreshLevelLessThanOrEqual,
                   CProBasic.ThreshResultType.ThreshFalseIsBackground);
        proch.Dispose();
        return DetectDefect(imgTemp1, aMask, bOpenOperation, iAreaMin, iAreaMax);
    }

    #endregion

    #region Shotline

    /// <summary>
    /// Finds straight lines through a point set with a Hough transform. Each point votes, for every
    /// angle step from min_theta up to max_theta, for the distance bin ρ = x cos θ + y sin θ,
    /// measured in units of rho. Cells with more than iMinPtsPerLine votes that beat their four
    /// neighbours become candidates; these are sorted by votes and the top iMaxLines are returned
    /// as (ρ, θ in degrees, votes). Null is returned only when max_theta is below min_theta.
    /// </summary>
    public static List<Tuple<double, double, int>> HoughLines(List<PointF> lsPoints,
                                                              int iMinPtsPerLine,
                                                              int iMaxLines = 1,
                                                              double min_theta = 0d,
                                                              double max_theta = 180d,
                                                              double rho = 1d,
                                                              double theta = 1d)
    {
        if (max_theta < min_theta)
            return null;

        double irho = 1 / rho;

        // Angles are converted to radians and rounded to float precision.
        min_theta = (float)(min_theta * Math.PI / 180.0);
        max_theta = (float)(max_theta * Math.PI / 180.0);
        theta = (float)(theta * Math.PI / 180.0);

        int iWidth = 0;
        int iHeight = 0;
        // The largest coordinates set the extent. The ρ axis gets 2 * (width + height) + 1 bins
        // scaled by 1 / rho, which covers any |ρ| up to width + height.
        for (int i = 0; i < lsPoints.Count; i++)
        {
            if (lsPoints[i].X > iWidth)
                iWidth = (int)Math.Round(lsPoints[i].X);
            if (lsPoints[i].Y > iHeight)
                iHeight = (int)Math.Round(lsPoints[i].Y);
        }

        // Example: 80 to 100 degrees in 1-degree steps gives 20 angles, and points reaching x 1000
        // and y 500 with rho 1 give 3001 distance bins, with ρ = 0 at bin 1500.
        int iTotalAngle = (int)Math.Round((max_theta - min_theta) / theta);
        int iTotalPixel = (int)Math.Round(((iWidth + iHeight) * 2 + 1) / rho);
        double[] tabSin = new double[iTotalAngle];
        double[] tabCos = new double[iTotalAngle];

        // The accumulator has one padding cell on each side in both directions, so the neighbour
        // tests below never leave the array.
        int[] aAccum = new int[(iTotalAngle + 2) * (iTotalPixel + 2)];
        Array.Clear(aAccum, 0, (iTotalAngle + 2) * (iTotalPixel + 2));

        double angle = min_theta;
        int iAngleIndex;
        int iPointIndex;

        for (iAngleIndex = 0; iAngleIndex < iTotalAngle; angle += theta, iAngleIndex++)
        {
            tabSin[iAngleIndex] = Math.Sin(angle) * irho;
            tabCos[iAngleIndex] = Math.Cos(angle) * irho;
        }

        for (iPointIndex = 0; iPointIndex < lsPoints.Count; iPointIndex++)
        {
            float x = lsPoints[iPointIndex].X;
            float y = lsPoints[iPointIndex].Y;
            for (iAngleIndex = 0; iAngleIndex < iTotalAngle; iAngleIndex++)
            {
                int r = (int)Math.Round(x * tabCos[iAngleIndex] + y * tabSin[iAngleIndex]);
                // Shifting by half the bin count lets a negative ρ land on a valid bin.
                r += (iTotalPixel - 1) / 2;
                aAccum[(iAngleIndex + 1) * (iTotalPixel + 2) + r + 1]++;
            }
        }

        //启发式确定某点是否可以作为直线参数
        List<int> lsIndex = new List<int>();
        List<int> lsPts = new List<int>();
        for (iPointIndex = 0; iPointIndex < iTotalPixel; iPointIndex++)
        {
            for (iAngleIndex = 0; iAngleIndex < iTotalAngle; iAngleIndex++)
            {
                int index = (iAngleIndex + 1) * (iTotalPixel + 2) + iPointIndex + 1;
                // A peak must exceed the vote threshold and its neighbours. It may tie with the
                // following neighbours but not the preceding ones, so a flat run of equal counts
                // yields one peak rather than several.
                if ((aAccum[index] > iMinPtsPerLine)
                && (aAccum[index] > aAccum[index - 1])
                && (aAccum[index] >= aAccum[index + 1])
                && (aAccum[index] > aAccum[index - iTotalPixel - 2])
                && (aAccum[index] >= aAccum[index + iTotalPixel + 2]))
                {
                    lsIndex.Add(index);
                    lsPts.Add(aAccum[index]);
                }
            }
        }

        //sort
        int[] aIndex = lsIndex.ToArray();
        int[] aAccNum = lsPts.ToArray();
        // Sorting the counts ascending with the indexes as companions, then reversing both, puts
        // the most-voted lines first. The order among equal counts is not defined by Array.Sort.
        Array.Sort(aAccNum, aIndex);
        Array.Reverse(aIndex);
        Array.Reverse(aAccNum);

        List<Tuple<double, double, int>> lsResult = new List<Tuple<double, double, int>>();
        iMaxLines = Math.Min(iMaxLines, aAccNum.Length);
        for (int i = 0; i < iMaxLines; i++)
        {
            int iNumPts = aAccNum[i];
            int index = aIndex[i];
            // Decoding inverts the cell index: j is the angle step and iTemp is the distance bin.
            // Example with 3001 bins: bin 1700 gives ρ = (1700 - 1500) * rho = 200.
            double fDenominator = 1.0f / (iTotalPixel + 2);
            int j = (int)Math.Floor(index * fDenominator) - 1;
            int iTemp = index - (j + 1) * (iTotalPixel + 2) - 1;
            double fRho = (iTemp - (iTotalPixel - 1) * 0.5f) * rho;
            double fTheta = min_theta + j * theta;
            fTheta = fTheta / Math.PI * 180;
            lsResult.Add(new Tuple<double, double, int>(fRho, fTheta, iNumPts));
        }

        return lsResult;
    }

    /// <summary>
    /// Turns a tilt range around horizontal into Hough angles 90 - θ, so -10 to 10 becomes 80 to
    /// 100 degrees. At most one line with more than 10 votes is sought at 0.5 pixel and 0.5 degree
    /// resolution, and every point within iSideSize of it is removed from lsPoint in place.
    /// </summary>
    public static void RemoveShotLine(List<PointF> lsPoint, double fMinTheta, double fMaxTheta,
                                      int iSideSize = 5)
    {
        double fMin = Math.Min(90 - fMinTheta, 90 - fMaxTheta);
        double fMax = Math.Max(90 - fMinTheta, 90 - fMaxTheta);
        List<Tuple<double, double, int>> lsShotLine = HoughLines(lsPoint,
                                                                 10,
                                                                 1,
                                                                 fMin, fMax, 0.5, 0.5);
        for (int i = 0; i < lsShotLine.Count; i++)
        {
            double fShotDist = lsShotLine[i].Item1;
            double fShotTheta = lsShotLine[i].Item2 * Math.PI / 180;
            int j = 0;
            while (j < lsPoint.Count)
            {
                // (cos θ, sin θ) is the line's unit normal, so this is the point's perpendicular
                // distance from the line x cos θ + y sin θ = ρ.
                double fDist = Math.Abs(Math.Cos(fShotTheta) * lsPoint[j].X +
                                        Math.Sin(fShotTheta) * lsPoint[j].Y - fShotDist);
                if (fDist < iSideSize)
                {
                    // j is not advanced after a removal, because the following point has moved
                    // into slot j.
                    lsPoint.RemoveAt(j);
                }
                else
                    j++;
            }
        }
    }

    /// <summary>
    /// Returns the indexes, within blobDefect, of the first min(total, iMaxDefectNum) blobs that
    /// are not part of a line-shaped arrangement. Each round fills every remaining blob's bounding
    /// box with points, runs HoughLines with a vote threshold of √(point count), and drops blobs
    /// whose box centre lies within fDistRange of any line found. Rounds repeat while a round
    /// returns the full iMaxLines and blobs remain. With bShotLineEnable false, the index list is
    /// returned unfiltered.
    /// </summary>
    public static List<int> RemoveShotline(CProBlob blobDefect, int iMaxDefectNum,
                                           int iMinPtsPerLine = 30,
                                           bool bShotLineEnable = true,
                                           double fMinTheta = -10.0, double fMaxTheta = 10.0,
                                           double fDistRange = 100,
                                           int iMaxLines = 10,
                                           double fRhoUnit = 1,
                                           double fThetaUnit = 1)
    {
        double fMin = Math.Min(90 - fMinTheta, 90 - fMaxTheta);
        double fMax = Math.Max(90 - fMinTheta, 90 - fMaxTheta);

        List<int> lsBlobIndex = new List<int>();
        List<Rectangle> lsBlobRect = new List<Rectangle>();
        int iTotalBlobNum = blobDefect.GetNumBlobs();
        // Rectangle.FromLTRB makes Right and Bottom the library's bottom-right coordinates, so the
        // grid below covers x1 to x2 - 1 and y1 to y2.
        for (int i = 0; i < Math.Min(iTotalBlobNum, iMaxDefectNum); i++)
        {
            int x1 = blobDefect.GetBBoxTopLeftX(i);
            int y1 = blobDefect.GetBBoxTopLeftY(i);
            int x2 = blobDefect.GetBBoxBottomRightX(i);
            int y2 = blobDefect.GetBBoxBottomRightY(i);
            lsBlobIndex.Add(i);
            lsBlobRect.Add(Rectangle.FromLTRB(x1, y1, x2, y2));
        }

        if (!bShotLineEnable)
            return lsBlobIndex;

        while (lsBlobIndex.Count > 0)
        {
            List<PointF> lsPoint = new List<PointF>();
            for (int i = 0; i < lsBlobRect.Count; i++)
            {
                int x1 = lsBlobRect[i].Left;
                int y1 = lsBlobRect[i].Top;
                int x2 = lsBlobRect[i].Right;
                int y2 = lsBlobRect[i].Bottom;
                for (int y = y1; y <= y2; y++)
                {
                    for (int x = x1; x < x2; x++)
                    {
                        lsPoint.Add(new PointF(x, y));
                    }
                }
            }

            // The vote threshold scales with the square root of the point count, so 900 points
            // need more than 30 votes. Once it falls below iMinPtsPerLine, the remaining blobs are
            // too small in total to search.
            int iMaxPointsNum = (int)(Math.Sqrt(lsPoint.Count));
            if (iMaxPointsNum < iMinPtsPerLine)
                break;
            List<Tuple<double, double, int>> lsShotLine = HoughLines(lsPoint,
                                                                     iMaxPointsNum,
                                                                     iMaxLines,
                                                                     fMin, fMax,
                                                                     fRhoUnit, fThetaUnit);
            if (lsShotLine == null)
                break;
            if (lsShotLine.Count <= 0)
                break;
            for (int i = 0; i < lsShotLine.Count; i++)
            {
                double fShotDist = lsShotLine[i].Item1;
                double fShotTheta = lsShotLine[i].Item2 * Math.PI / 180;
                int j = 0;

                // lsBlobIndex and lsBlobRect are removed from together, so position j always pairs
                // an index with its rectangle.
                while (j < lsBlobIndex.Count)
                {
                    int ix = (lsBlobRect[j].Left + lsBlobRect[j].Right) / 2;
                    int iy = (lsBlobRect[j].Top + lsBlobRect[j].Bottom) / 2;

                    double fDist = Math.Abs(Math.Cos(fShotTheta) * ix + Math.Sin(fShotTheta) * iy - fShotDist);
                    if (fDist < fDistRange)
                    {
                        lsBlobIndex.RemoveAt(j);
                        lsBlobRect.RemoveAt(j);
                    }
                    else
                        j++;
                }
            }

            // Fewer lines than iMaxLines means the search found all it could, so another round is
            // not run.
            if (lsShotLine.Count < iMaxLines)
                break;
        }

        return lsBlobIndex;
    }

    /// <summary>
    /// Same iterative line rejection as RemoveShotline, working on BlobInfoNew.Rect; the returned
    /// indexes are positions in lsBlob. Rectangles from BlobAnalysis have Right = x2 + 1, so here
    /// the point grid covers the full box in x plus one row below it in y.
    /// </summary>
    public static List<int> RemoveShotlineEx(List<BlobInfoNew> lsBlob,
                                             int iMaxDefectNum,
                                             int iMinPtsPerLine = 30,
                                             bool bShotLineEnable = true,
                                             double fMinTheta = -10.0, double fMaxTheta = 10.0,
                                             double fDistRange = 100,
                                             int iMaxLines = 10,
                                             double fRhoUnit = 1,
                                             double fThetaUnit = 1)
    {
        double fMin = Math.Min(90 - fMinTheta, 90 - fMaxTheta);
        double fMax = Math.Max(90 - fMinTheta, 90 - fMaxTheta);

        List<int> lsBlobIndex = new List<int>();
        List<Rectangle> lsBlobRect = new List<Rectangle>();
        int iTotalBlobNum = lsBlob.Count;
        for (int i = 0; i < Math.Min(iTotalBlobNum, iMaxDefectNum); i++)
        {
            lsBlobIndex.Add(i);
            lsBlobRect.Add(lsBlob[i].Rect);
        }

        if (!bShotLineEnable)
            return lsBlobIndex;

        while (lsBlobIndex.Count > 0)
        {
            List<PointF> lsPoint = new List<PointF>();
            for (int i = 0; i < lsBlobRect.Count; i++)
            {
                int x1 = lsBlobRect[i].Left;
                int y1 = lsBlobRect[i].Top;
                int x2 = lsBlobRect[i].Right;
                int y2 = lsBlobRect[i].Bottom;
                for (int y = y1; y <= y2; y++)
                {
                    for (int x = x1; x < x2; x++)
                    {
                        lsPoint.Add(new PointF(x, y));
                    }
                }
            }

            int iMaxPointsNum = (int)(Math.Sqrt(lsPoint.Count));
            if (iMaxPointsNum < iMinPtsPerLine)
                break;
            List<Tuple<double, double, int>> lsShotLine = HoughLines(lsPoint,
                                                                     iMaxPointsNum,
                                                                     iMaxLines,
                                                                     fMin, fMax,
                                                                     fRhoUnit, fThetaUnit);

            if (lsShotLine == null)
                break;
            if (lsShotLine.Count <= 0)
                break;
            for (int i = 0; i < lsShotLine.Count; i++)
            {
                double fShotDist = lsShotLine[i].Item1;
                double fShotTheta = lsShotLine[i].Item2 * Math.PI / 180;
                int j = 0;

                while (j < lsBlobIndex.Count)
                {
                    int ix = (lsBlobRect[j].Left + lsBlobRect[j].Right) / 2;
                    int iy = (lsBlobRect[j].Top + lsBlobRect[j].Bottom) / 2;

                    double fDist = Math.Abs(Math.Cos(fShotTheta) * ix + Math.Sin(fShotTheta) * iy - fShotDist);
                    if (fDist < fDistRange)
                    {
                        lsBlobIndex.RemoveAt(j);
                        lsBlobRect.RemoveAt(j);
                    }
                    else
                        j++;
                }
            }

            if (lsShotLine.Count < iMaxLines)
                break;
        }

        return lsBlobIndex;
    }

    #endregion

    #region New

    /// <summary>
    /// Swaps two references of any type through ref parameters.
    /// </summary>
    public static void ExchangeObject<T>(ref T obj1, ref T obj2)
    {
        T temp = obj1;
        obj1 = obj2;
        obj2 = temp;
    }

    /// <summary>
    /// Thresholds imgTest locally over an iWidth by iHeight window, optionally opens the result,
    /// always dilates it, blanks pixels outside aMask, and runs 8-connected blob analysis whose
    /// grayscale statistics are taken from imgGray. iType, iRow and iCol are used only in the debug
    /// file name. imgTemp1 and imgTemp2 are scratch images supplied by the caller, and the returned
    /// CProBlob is the caller's to dispose.
    /// </summary>
    public static CProBlob DetectDefectEx(int iType, //1:Bright 2:Dark
                                          int iRow, int iCol,
                                          CProImage imgTest,
                                          CProImage imgGray,
                                          CProImage imgTemp1,
                                          CProImage imgTemp2,
                                          MaskItem[] aMask,
                                          int iWidth = 51,
                                          int iHeight = 51,
                                          int iThreshold = 3,
                                          bool bOpenOperation = false,
                                          int iAreaMin = 0, int iAreaMax = 0)
    {
        CProBasic lat = new CProBasic();
        lat.LocalAdaptThresh(imgTest, imgTemp1, iWidth, iHeight, CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                             iThreshold, 0, 0);

        if (DebugImageMode)
        {
            // Example: type 1, row 3 and column 12 save Thresh_1_0312.bmp in DebugImagePath.
            imgTemp1.Save($"{DebugImagePath}Thresh_{iType}_{iRow:00}{iCol:00}.bmp");
        }

        if (bOpenOperation)
        {
            lat.Open(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew);
            // The swap makes imgTemp1 name the latest result for the next step. It changes only
            // this method's parameters, not the caller's variables.
            ExchangeObject(ref imgTemp1, ref imgTemp2);
        }

        lat.Dilate(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew);
        ExchangeObject(ref imgTemp1, ref imgTemp2);

        if (aMask != null)
            MakeMaskImageEx(imgTemp1, aMask, 0);

        CProBlob procAlg = new CProBlob();

        procAlg.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlg.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlg.BackgroundValue = 0;
        procAlg.NumInitBlobs = 1024; // 1000个blob 设置成1024
        procAlg.NumGrowBlobs = 1024;
        if (iAreaMin > 0)
            procAlg.MinArea = iAreaMin;
        if (iAreaMax > 0)
            procAlg.MaxArea = iAreaMax;

        //平均值、标准差、最小值和最大值
        procAlg.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupGrayScale;
        procAlg.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlg.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        // With two images, the first defines the blobs and the second supplies the gray values
        // they are measured on.
        procAlg.Execute(imgTemp1, imgGray);
        lat.Dispose();
        return procAlg;
    }

    /// <summary>
    /// Measures every blob of the binary imgThresh twice with identical settings, once against
    /// imgGray and once against imgDelta. Blob i therefore refers to the same region in both runs,
    /// and both sets of statistics can be read with one index. Blobs with practically zero area are
    /// skipped, as are those whose box centre, shifted by iOffsetX and iOffsetY into global
    /// coordinates, lies outside aGlobalMask. A null aGlobalMask therefore keeps no blob.
    /// </summary>
    public static List<BlobInfoNew> BlobAnalysis(int iType, int iRow, int iCol,
                                                 CProImage imgThresh,
                                                 CProImage imgGray,
                                                 CProImage imgDelta,
                                                 MaskItem[] aMask,
                                                 MaskItem[] aGlobalMask, //Same size as WBImage
                                                 int iOffsetX,
                                                 int iOffsetY,
                                                 int iMinArea = 0, int iMaxArea = 0)
    {
        List<BlobInfoNew> lsBlob = new List<BlobInfoNew>();

        CProBlob procAlg = new CProBlob();

        procAlg.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlg.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlg.BackgroundValue = 0;
        procAlg.NumInitBlobs = 1024; // 1000个blob 设置成1024
        procAlg.NumGrowBlobs = 1024;
        if (iMinArea > 0)
            procAlg.MinArea = iMinArea;
        if (iMaxArea > 0)
            procAlg.MaxArea = iMaxArea;

        //平均值、标准差、最小值和最大值
        procAlg.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupGrayScale;
        procAlg.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlg.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        procAlg.Execute(imgThresh, imgGray);

        CProBlob procAlgDelta = new CProBlob();
        procAlgDelta.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlgDelta.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlgDelta.BackgroundValue = 0;
        procAlgDelta.NumInitBlobs = 1024;
        procAlgDelta.NumGrowBlobs = 1024;
        if (iMinArea > 0)
            procAlgDelta.MinArea = iMinArea;
        if (iMaxArea > 0)
            procAlgDelta.MaxArea = iMaxArea;

        //平均值、标准差、最小值和最大值
        procAlgDelta.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupGrayScale;
        procAlgDelta.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlgDelta.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        procAlgDelta.Execute(imgThresh, imgDelta);

        int iTotalBlobNum = procAlg.GetNumBlobs();
        for (int i = 0; i < iTotalBlobNum; i++)
        {
            int x1 = procAlg.GetBBoxTopLeftX(i);
            int y1 = procAlg.GetBBoxTopLeftY(i);
            int x2 = procAlg.GetBBoxBottomRightX(i);
            int y2 = procAlg.GetBBoxBottomRightY(i);
            // Bounding-box corners are treated as inclusive, so the width is x2 - x1 + 1.
            Rectangle rect = new Rectangle(x1, y1, x2 - x1 + 1, y2 - y1 + 1);
            float fCX = procAlg.GetCentroidX(i);
            float fCY = procAlg.GetCentroidY(i);
            float fArea = procAlg.GetArea(i);
            float fFormfactor = procAlg.GetFormFactor(i);
            float fGrayMean = procAlg.GetGrayScaleMean(i);
            float fGrayStdDev = procAlg.GetGrayScaleStdDev(i);
            float fGrayMin = procAlg.GetGrayScaleMin(i);
            float fGrayMax = procAlg.GetGrayScaleMax(i);
            // Delta values are stated relative to 128, so a delta mean of 131.5 is stored as 3.5.
            float fDeltaMean = procAlgDelta.GetGrayScaleMean(i) - 128;
            float fDeltaStdDev = procAlgDelta.GetGrayScaleStdDev(i);
            float fDeltaMin = procAlgDelta.GetGrayScaleMin(i) - 128;
            float fDeltaMax = procAlgDelta.GetGrayScaleMax(i) - 128;
            float fMaxAxis = Math.Max(x2 - x1 + 1, y2 - y1 + 1);
            float fRectDia = (float)Math.Sqrt((x2 - x1 + 1) * (x2 - x1 + 1) +
                                              (y2 - y1 + 1) * (y2 - y1 + 1));

            // The diameter is the largest of the longer box side, the box diagonal and 2√area / π.
            // Example: a 10 by 4 box of area 30 gives 10, √116 ≈ 10.77 and about 3.49, so the
            // diameter is 10.77.
            float fDia = (float)Math.Max(Math.Max(fMaxAxis, fRectDia), Math.Sqrt(fArea) / Math.PI * 2);

            if (Math.Abs(fArea) < 0.000001f)
                continue;

            int ix = (x1 + x2) / 2 + iOffsetX;
            int iy = (y1 + y2) / 2 + iOffsetY;

            if (!PointInMaskParam(aGlobalMask, new Point(ix, iy)))
                continue;

            BlobInfoNew blob = new BlobInfoNew();
            // Index is the position in the returned list, so it stays consecutive even when blobs
            // are skipped. Rect and RectOri stay in tile coordinates, without the offsets.
            blob.Index = lsBlob.Count;
            blob.DefectType = iType;
            blob.Row = iRow;
            blob.Col = iCol;
            blob.RectOri = rect;
            blob.Rect = rect;            
            blob.Centroid = new PointF(fCX, fCY);
            blob.Area = fArea;
            blob.FormFactor = fFormfactor;

            blob.Value = 0;
            blob.GrayMean = fGrayMean;
            blob.GrayStdDev = fGrayStdDev;
            blob.GrayMin = fGrayMin;
            blob.GrayMax = fGrayMax;
            // Energies are mean times area, so a blob of area 30 with delta mean 3.5 has delta
            // energy 105.
            blob.GrayEnergy = fGrayMean * fArea;
            blob.DeltaMean = fDeltaMean;
            blob.DeltaStdDev = fDeltaStdDev;
            blob.DeltaMin = fDeltaMin;
            blob.DeltaMax = fDeltaMax;
            blob.DeltaEnergy = fDeltaMean * fArea;
            blob.Diameter = fDia;
            lsBlob.Add(blob);
        }

        procAlg.Dispose();

        procAlgDelta.Dispose();
        
        return lsBlob;
    }

    /// <summary>
    /// Same preprocessing as DetectDefectEx: threshold, optional opening, dilation and span
    /// masking. It returns BlobAnalysis's filtered list instead of the raw CProBlob, with iOffsetX
    /// and iOffsetY placing this tile in aGlobalMask's coordinates.
    /// </summary>
    public static List<BlobInfoNew> DetectDefectNew(int iType,
                                                    int iRow, int iCol,
                                                    CProImage imgTest,
                                                    CProImage imgGray,
                                                    CProImage imgDelta,
                                                    CProImage imgTemp1,
                                                    CProImage imgTemp2,
                                                    MaskItem[] aMask,
                                                    MaskItem[] aGlobalMask, //Same size as WBImage
                                                    int iOffsetX,
                                                    int iOffsetY,
                                                    int iWidth = 51,
                                                    int iHeight = 51,
                                                    int iThreshold = 3,
                                                    bool bOpenOperation = false,
                                                    int iMinArea = 0, int iMaxArea = 0)
    {
        CProBasic lat = new CProBasic();
        lat.LocalAdaptThresh(imgTest, imgTemp1, iWidth, iHeight, CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                             iThreshold, 0, 0);

        if (DebugImageMode)
        {
            imgTemp1.Save($"{DebugImagePath}Thresh_{iType}_{iRow:00}{iCol:00}.bmp");
        }

        if (bOpenOperation)
        {
            lat.Open(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew);
            ExchangeObject(ref imgTemp1, ref imgTemp2);
        }

        lat.Dilate(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew);
        ExchangeObject(ref imgTemp1, ref imgTemp2);

        if (aMask != null)
            MakeMaskImageEx(imgTemp1, aMask, 0);

        lat.Dispose();
        return BlobAnalysis(iType, iRow, iCol, imgTemp1, imgGray, imgDelta, aMask, aGlobalMask,
                            iOffsetX, iOffsetY,
                            iMinArea, iMaxArea);
    }


    /// <summary>
    /// Detects straight segments in several steps. It applies a local threshold with a square
    /// iNSize window and offset iThresh, combines the result with imgMask through AluOp in
    /// BlackLowMode, and dilates it 3 by 3. It then runs two CProHoughSegment searches, one from 80
    /// to 100 degrees (ShotlineType 1) and one from 170 to 10 degrees (ShotlineType 2). imgTmp1 and
    /// imgTmp2 are created when null and handed back through ref for reuse. The segment limits here
    /// are fixed values, not the static ShotLine fields.
    /// </summary>
    public static List<ShotLine> GetShotLine(CProImage imgTest, CProImage imgMask, ref CProImage imgTmp1, ref CProImage imgTmp2,
                                             int iNSize = 200, int iThresh = 8)
    {
        List<ShotLine> lsShotLine = new List<ShotLine>();
        CProBasic proch = new CProBasic();
        CProHoughSegment phls = new CProHoughSegment();

        float fAngleResolution = 0.5f;
        float fAngleRange = 10f;

        if (imgTmp1 == null)
            imgTmp1 = new CProImage();
        if (imgTmp2 == null)
            imgTmp2 = new CProImage();
        proch.LocalAdaptThresh(imgTest, imgTmp1, iNSize, iNSize, CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                               iThresh, 0, 0);
        proch.AluOp(imgTmp1, imgMask, imgTmp2, CProBasic.AluOpType.BlackLowMode);
        proch.Dilate(imgTmp2, imgTmp1, CProBasic.OutputType.OutputToNew, 3, 3);

        phls.ResetParameters();
        phls.SegmentationType = (CProHough.SegmentationTypeEnum)(-1);
        phls.AngleResolution = fAngleResolution;
        phls.StartAngle = 90 - fAngleRange;
        phls.EndAngle = 90 + fAngleRange;
        phls.MaxSegments = 100;
        phls.MinPtsPerLine = 200;
        phls.MaxSegmentGap = 400;
        phls.Execute(imgTmp1);

        int iSegNum;
        for (iSegNum = 0; iSegNum < phls.GetResultNumSegments(); iSegNum++)
        {
            int numMatchPoints = phls.GetResultNumMatchPoints(iSegNum);
            CProFPoint StartPoint = phls.GetResultStartPoint(iSegNum);
            CProFPoint EndPoint = phls.GetResultEndPoint(iSegNum);
            // Atan2 gives the direction in (-180, 180], and adding 180 to negatives folds it into
            // [0, 180]. A segment from (0, 0) to (10, -10) gets -45 and then 135.
            double dTemp = Math.Atan2((EndPoint.y - StartPoint.y), (EndPoint.x - StartPoint.x));
            dTemp = dTemp / Math.PI * 180;
            if (dTemp < 0)
                dTemp += 180;
            ShotLine sl = new ShotLine();
            sl.ShotlineType = 1;
            // With (0, 0) as the point, CalDistanc returns the distance from the image origin to
            // the segment's supporting line.
            sl.RadialDistance = CalDistanc(0, 0,
                                           StartPoint.x, StartPoint.y,
                                           EndPoint.x, EndPoint.y);
            sl.RadialAngle = dTemp;
            sl.LineLength = Math.Sqrt((EndPoint.y - StartPoint.y) * (EndPoint.y - StartPoint.y) +
                                      (EndPoint.x - StartPoint.x) * (EndPoint.x - StartPoint.x));
            sl.MatchPointNum = numMatchPoints;
            sl.IntersectPoint1 = new PointF(StartPoint.x, StartPoint.y);
            sl.IntersectPoint2 = new PointF(EndPoint.x, EndPoint.y);
            lsShotLine.Add(sl);
        }

        // Parameters are reset before the second search so nothing from the first carries over.
        phls.ResetParameters();
        phls.SegmentationType = (CProHough.SegmentationTypeEnum)(-1);
        phls.AngleResolution = fAngleResolution;
        phls.StartAngle = 180 - fAngleRange;
        phls.EndAngle = fAngleRange;
        phls.MaxSegments = 100;
        phls.MinPtsPerLine = 200;
        phls.MaxSegmentGap = 400;
        phls.Execute(imgTmp1);

        for (iSegNum = 0; iSegNum < phls.GetResultNumSegments(); iSegNum++)
        {
            int numMatchPoints = phls.GetResultNumMatchPoints(iSegNum);
            CProFPoint StartPoint = phls.GetResultStartPoint(iSegNum);
            CProFPoint EndPoint = phls.GetResultEndPoint(iSegNum);
            double dTemp = Math.Atan2((EndPoint.y - StartPoint.y), (EndPoint.x - StartPoint.x));
            dTemp = dTemp / Math.PI * 180;
            if (dTemp < 0)
                dTemp += 180;
            ShotLine sl = new ShotLine();
            sl.ShotlineType = 2;
            sl.RadialDistance = CalDistanc(0, 0,
                                           StartPoint.x, StartPoint.y,
                                           EndPoint.x, EndPoint.y);
            sl.RadialAngle = dTemp;
            sl.LineLength = Math.Sqrt((EndPoint.y - StartPoint.y) * (EndPoint.y - StartPoint.y) +
                                      (EndPoint.x - StartPoint.x) * (EndPoint.x - StartPoint.x));
            sl.MatchPointNum = numMatchPoints;
            sl.IntersectPoint1 = new PointF(StartPoint.x, StartPoint.y);
            sl.IntersectPoint2 = new PointF(EndPoint.x, EndPoint.y);
            lsShotLine.Add(sl);
        }

        proch.Dispose();
        phls.Dispose();

        return lsShotLine;
    }

    /// <summary>
    /// Same two-pass segment search as GetShotLine, but run directly on the given binary image,
    /// with ranges of 5 degrees either side and segment limits from the static ShotLine fields.
    /// </summary>
    public static List<ShotLine> GetShotLineEx(CProImage imgTest)
    {
        List<ShotLine> lsShotLine = new List<ShotLine>();
        CProHoughSegment phls = new CProHoughSegment();

        float fAngleResolution = 0.5f;
        float fAngleRange = 5f;

        phls.ResetParameters();
        phls.SegmentationType = (CProHough.SegmentationTypeEnum)(-1);
        phls.AngleResolution = fAngleResolution;
        phls.StartAngle = 90 - fAngleRange;
        phls.EndAngle = 90 + fAngleRange;
        phls.MaxSegments = ShotLineMaxSegments;
        phls.MinPtsPerLine = ShotLineMinPtsPerLine;
        phls.MaxSegmentGap = ShotLineMaxSegmentGap;
        phls.Execute(imgTest);

        int iSegNum;
        for (iSegNum = 0; iSegNum < phls.GetResultNumSegments(); iSegNum++)
        {
            int numMatchPoints = phls.GetResultNumMatchPoints(iSegNum);
            CProFPoint StartPoint = phls.GetResultStartPoint(iSegNum);
            CProFPoint EndPoint = phls.GetResultEndPoint(iSegNum);
            double dTemp = Math.Atan2((EndPoint.y - StartPoint.y), (EndPoint.x - StartPoint.x));
            dTemp = dTemp / Math.PI * 180;
            if (dTemp < 0)
                dTemp += 180;
            ShotLine sl = new ShotLine();
            sl.ShotlineType = 1;
            sl.RadialDistance = CalDistanc(0, 0,
                                           StartPoint.x, StartPoint.y,
                                           EndPoint.x, EndPoint.y);
            sl.RadialAngle = dTemp;
            sl.LineLength = Math.Sqrt((EndPoint.y - StartPoint.y) * (EndPoint.y - StartPoint.y) +
                                      (EndPoint.x - StartPoint.x) * (EndPoint.x - StartPoint.x));
            sl.MatchPointNum = numMatchPoints;
            sl.IntersectPoint1 = new PointF(StartPoint.x, StartPoint.y);
            sl.IntersectPoint2 = new PointF(EndPoint.x, EndPoint.y);
            lsShotLine.Add(sl);
        }

        phls.ResetParameters();
        phls.SegmentationType = (CProHough.SegmentationTypeEnum)(-1);
        phls.AngleResolution = fAngleResolution;
        phls.StartAngle = 180 - fAngleRange;
        phls.EndAngle = fAngleRange;
        phls.MaxSegments = ShotLineMaxSegments;
        phls.MinPtsPerLine = ShotLineMinPtsPerLine;
        phls.MaxSegmentGap = ShotLineMaxSegmentGap;
        phls.Execute(imgTest);

        for (iSegNum = 0; iSegNum < phls.GetResultNumSegments(); iSegNum++)
        {
            int numMatchPoints = phls.GetResultNumMatchPoints(iSegNum);
            CProFPoint StartPoint = phls.GetResultStartPoint(iSegNum);
            CProFPoint EndPoint = phls.GetResultEndPoint(iSegNum);
            double dTemp = Math.Atan2((EndPoint.y - StartPoint.y), (EndPoint.x - StartPoint.x));
            dTemp = dTemp / Math.PI * 180;
            if (dTemp < 0)
                dTemp += 180;
            ShotLine sl = new ShotLine();
            sl.ShotlineType = 2;
            sl.RadialDistance = CalDistanc(0, 0,
                                           StartPoint.x, StartPoint.y,
                                           EndPoint.x, EndPoint.y);
            sl.RadialAngle = dTemp;
            sl.LineLength = Math.Sqrt((EndPoint.y - StartPoint.y) * (EndPoint.y - StartPoint.y) +
                                      (EndPoint.x - StartPoint.x) * (EndPoint.x - StartPoint.x));
            sl.MatchPointNum = numMatchPoints;
            sl.IntersectPoint1 = new PointF(StartPoint.x, StartPoint.y);
            sl.IntersectPoint2 = new PointF(EndPoint.x, EndPoint.y);
            lsShotLine.Add(sl);
        }


        phls.Dispose();

        return lsShotLine;
    }

    /// <summary>
    /// Large-scale detection for iType 1 (light) or 2 (dark). A local threshold with the matching
    /// Marco settings is combined with imgMask into imgResult_1. A large dilation, an erosion and a
    /// 21 by 21 dilation turn it into imgResult_2, whose regions are analysed as blobs with gray
    /// statistics from imgGray. imgResult_1 combined with the inverted imgResult_2 forms
    /// imgResult_3, which is searched for line segments into lsShotLine. Only the three internal
    /// images are disposed; the scratch images come back through ref.
    /// </summary>
    public static CProBlob DetectDefectEx_Macro(int iType,
                                                CProImage imgTest,
                                                CProImage imgGray,
                                                CProImage imgMask,
                                                ref List<ShotLine> lsShotLine,
                                                ref CProImage imgTemp1,
                                                ref CProImage imgTemp2)
    {
        CProImage imgResult_1 = new();
        CProImage imgResult_2 = new();
        CProImage imgResult_3 = new();

        CProBasic proch = new CProBasic();
        if (imgTemp1 == null)
            imgTemp1 = new CProImage();
        if (imgTemp2 == null)
            imgTemp2 = new CProImage();

        // For any other iType no threshold is run and imgTemp1 keeps whatever it held. The sizes
        // below then fall back to 61, with the light factor for the height.
        if (iType == 1)
            proch.LocalAdaptThresh(imgTest, imgTemp1, MarcoLightNSize, MarcoLightNSize,
                                   CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                                   MarcoLightThreshold, 0, 0);
        else if (iType == 2)
            proch.LocalAdaptThresh(imgTest, imgTemp1, MarcoDarkNSize, MarcoDarkNSize,
                                   CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                                   MarcoDarkThreshold, 0, 0);

        proch.AluOp(imgTemp1, imgMask, imgResult_1, CProBasic.AluOpType.BlackLowMode);

        int iDilateSize = 61, iMinArea = 0, iMaxArea = 0;
        if (iType == 1)
        {
            iDilateSize = MarcoLightDilateFactor;
            iMinArea = MarcoLightMinArea;
            iMaxArea = MarcoLightMaxArea;
        }
        else if (iType == 2)
        {
            iDilateSize = MarcoDarkDilateFactor;
            iMinArea = MarcoDarkMinArea;
            iMaxArea = MarcoDarkMaxArea;
        }

        // Light and dark each use their own factor here as well; any other iType uses the light
        // factor.
        int iStrongErodeOrDilateSize = (iType == 2 ? MarcoDarkDilateFactor : MarcoLightDilateFactor) + 10;
        proch.Dilate(imgResult_1, imgTemp1, CProBasic.OutputType.OutputToNew,
                     iDilateSize, iStrongErodeOrDilateSize);
        proch.Erode(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew,
                    iStrongErodeOrDilateSize, iStrongErodeOrDilateSize);
        proch.Dilate(imgTemp2, imgResult_2, CProBasic.OutputType.OutputToNew, 21, 21);
        proch.Invert(imgResult_2, imgTemp1);

        proch.AluOp(imgResult_1, imgTemp1, imgResult_3, CProBasic.AluOpType.BlackLowMode);

        lsShotLine = GetShotLineEx(imgResult_3);

        CProBlob procAlg = new CProBlob();

        procAlg.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlg.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlg.BackgroundValue = 0;
        procAlg.NumInitBlobs = 1024; // 1000个blob 设置成1024
        procAlg.NumGrowBlobs = 1024;
        if (iMinArea > 0)
            procAlg.MinArea = iMinArea;
        if (iMaxArea > 0)
            procAlg.MaxArea = iMaxArea;

        //平均值、标准差、最小值和最大值
        procAlg.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupGrayScale;
        procAlg.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlg.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        // Blobs are the grown regions of imgResult_2, not the raw threshold pixels, and imgGray
        // supplies their gray statistics.
        procAlg.Execute(imgResult_2, imgGray);

        proch.Dispose();

        imgResult_3.Dispose();
        imgResult_2.Dispose();

        imgResult_1.Dispose();
        return procAlg;
    }

    /// <summary>
    /// Same light and dark pipeline as DetectDefectEx_Macro, except that the threshold goes
    /// straight into imgResult_1 and the mask is applied as spans by MakeMaskImageEx, which zeroes
    /// pixels outside them. A null aMask leaves the threshold image unmasked, because
    /// MakeMaskImageEx returns false on null without writing. imgTemp1 and imgTemp2 serve only as
    /// morphology scratch and are returned through ref.
    /// </summary>
    public static CProBlob DetectDefectEx_MacroNew(int iType,
                                                   CProImage imgTest,
                                                   CProImage imgGray,
                                                   MaskItem[] aMask,
                                                   ref List<ShotLine> lsShotLine,
                                                   ref CProImage imgTemp1,
                                                   ref CProImage imgTemp2)
    {
        CProImage imgResult_1 = new();
        CProImage imgResult_2 = new();
        CProImage imgResult_3 = new();

        CProBasic proch = new CProBasic();
        if (imgTemp1 == null)
            imgTemp1 = new CProImage();
        if (imgTemp2 == null)
            imgTemp2 = new CProImage();

        if (iType == 1)
            proch.LocalAdaptThresh(imgTest, imgResult_1, MarcoLightNSize, MarcoLightNSize,
                                   CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                                   MarcoLightThreshold, 0, 0);
        else if (iType == 2)
            proch.LocalAdaptThresh(imgTest, imgResult_1, MarcoDarkNSize, MarcoDarkNSize,
                                   CProBasic.ThreshOffsetMethod.ThreshOffsetLinearRegression,
                                   MarcoDarkThreshold, 0, 0);

        MakeMaskImageEx(imgResult_1, aMask, 0);

        int iDilateSize = 61, iMinArea = 0, iMaxArea = 0;
        if (iType == 1)
        {
            iDilateSize = MarcoLightDilateFactor;
            iMinArea = MarcoLightMinArea;
            iMaxArea = MarcoLightMaxArea;
        }
        else if (iType == 2)
        {
            iDilateSize = MarcoDarkDilateFactor;
            iMinArea = MarcoDarkMinArea;
            iMaxArea = MarcoDarkMaxArea;
        }

        int iStrongErodeOrDilateSize = (iType == 2 ? MarcoDarkDilateFactor : MarcoLightDilateFactor) + 10;
        proch.Dilate(imgResult_1, imgTemp1, CProBasic.OutputType.OutputToNew,
                     iDilateSize, iStrongErodeOrDilateSize);
        proch.Erode(imgTemp1, imgTemp2, CProBasic.OutputType.OutputToNew,
                    iStrongErodeOrDilateSize, iStrongErodeOrDilateSize);
        proch.Dilate(imgTemp2, imgResult_2, CProBasic.OutputType.OutputToNew, 21, 21);
        proch.Invert(imgResult_2, imgTemp1);

        proch.AluOp(imgResult_1, imgTemp1, imgResult_3, CProBasic.AluOpType.BlackLowMode);

        lsShotLine = GetShotLineEx(imgResult_3);

        CProBlob procAlg = new CProBlob();

        procAlg.Connectivity = CProBlob.ConnectivityEnum.Connectivity8;
        procAlg.ImageType = CProBlob.ImageTypeEnum.SingleRange;
        procAlg.BackgroundValue = 0;
        procAlg.NumInitBlobs = 1024; // 1000个blob 设置成1024
        procAlg.NumGrowBlobs = 1024;
        if (iMinArea > 0)
            procAlg.MinArea = iMinArea;
        if (iMaxArea > 0)
            procAlg.MaxArea = iMaxArea;

        //平均值、标准差、最小值和最大值
        procAlg.FeaturesToCompute = CProBlob.FeatureGroupEnum.FeatureGroupGrayScale;
        procAlg.IntermediateResultsMode =
            CProBlob.IntermediateResultModeEnum
                .IntermediateResultsModeReserved; // 0是默认值
        procAlg.Timeout = 1000; // 在1000ms+内没有执行完，后续的代码跳过执行
        procAlg.Execute(imgResult_2, imgGray);

        proch.Dispose();

        imgResult_3.Dispose();
        imgResult_2.Dispose();

        imgResult_1.Dispose();
        return procAlg;
    }

    #endregion
}
