/*
 * Wraps one Sapera grayscale OCR engine behind string, Bitmap and Rectangle arguments. It also
 * supplies static helpers that move 8-bit pixels between GDI+ Bitmaps and CProImage buffers row by
 * row with memcpy. Reset, Train, Load and SetParameter create the engine on first use. Until it
 * exists, Save, Read, GetResult and GetFontInfo return false, an empty string, zero or null. Read
 * leaves its results inside the engine, so GetResult must follow Read to get per-character labels,
 * boxes and scores. AdjustCharBorder tightens a character rectangle by thresholding it and
 * trimming weak projection margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DALSA.SaperaProcessing.CPro;
using DALSA.SaperaProcessing.CProOcr;

namespace TaldeRio
{
    /// <summary>
    /// 自定义的OCR类，简化Sapera全局量的OCR类的一些接口。
    /// 这个类是设计为单例的(singleton)
    /// </summary>
    public class CyretixOcr
    {
        // mem copy for CProImage2Bitmap
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        #region Singleton
        // 保证一个程序内这个类只有一个实例对象，具体参考《Design Pattern》
        static CyretixOcr mInstance = null;
        /// <summary>
        /// The first access creates the shared instance, and every later access returns that same
        /// object.
        /// </summary>
        public static CyretixOcr Instance
        {
            get
            {
                if (mInstance == null) mInstance = new CyretixOcr();
                return mInstance;
            }
        }
        #endregion


        #region Core Algorithm: OCR Interface (based on Sapera++ LT)
        // 核心算法的内部实现, 将封装继承这个类
        CProOcrGray mOcr = null;

        public CyretixOcr()
        {
        }

		/// <summary>
		/// Reads the whole file into one byte array in chunks of at most 100 KB, then decodes it
		/// from a MemoryStream; a 250 KB file is read as 102400, 102400 and 51200 bytes. The
		/// MemoryStream is not disposed because GDI+ needs the source stream to stay open for the
		/// Bitmap's lifetime.
		/// </summary>
		public static Bitmap FastLoadBitmap(string sFileName)
		{
			// 方便打开本地bmp图
			FileStream fs = new FileStream(sFileName, FileMode.Open);
			int iLength = (int)fs.Length;
			byte[] buffer = new byte[iLength];
			int iSize = 1024 * 100;//100k
			int iOffset = 0;
			int iRead = 0;
			while (iLength > 0)
			{
				iRead = fs.Read(buffer, iOffset, iLength > iSize ? iSize : iLength);
				iLength -= iRead;
				iOffset += iRead;
			}
			// The file handle is closed before decoding, so the file on disk is not held open
			// while the returned Bitmap is in use.
			fs.Dispose();
			MemoryStream ms = new MemoryStream(buffer);
			Bitmap bmp = (Bitmap)Bitmap.FromStream(ms);
			return bmp;
		}

		/// <summary>
		/// Gives the same result as FastLoadBitmap, but passes chunks through one reusable 100 KB
		/// buffer into a growing MemoryStream instead of allocating the full file size up front.
		/// </summary>
		public static Bitmap FastLoadBitmapEx(string sFileName)
		{
			// 方便打开本地bmp图
			FileStream fs = new FileStream(sFileName, FileMode.Open);
			int iLength = (int)fs.Length;
			int iSize = 1024 * 100;//100k
			byte[] bytes = new byte[iSize];
			MemoryStream ms = new MemoryStream();
			int iRead;
			while (iLength > 0)
			{
				iRead = fs.Read(bytes, 0, iLength > iSize ? iSize : iLength);
				// A read of zero bytes before the expected length is reached ends the load with
				// null rather than looping again.
				if (iRead <= 0)
				{
					fs.Dispose();
					return null;//fail to open
				}
				ms.Write(bytes, 0, iRead);
				iLength -= iRead;
			}
			fs.Dispose();
			// Writing left the position at the end, so the stream must be rewound for FromStream
			// to decode from the first byte.
			ms.Position = 0;
			Bitmap bmp = (Bitmap)Bitmap.FromStream(ms);
			return bmp;
		}

		/// <summary>
		/// Returns null unless the Bitmap is 8-bit indexed. Otherwise it returns a new Format8Gray
		/// image whose bytes are the raw palette indexes; the palette colors are not looked up.
		/// </summary>
		public static CProImage Bitmap2CProImage(Bitmap bmp)
        {
            // 将C#下的Bitmap转化为底层算法使用的CProImage类型
            if (bmp.PixelFormat != PixelFormat.Format8bppIndexed) return null;

            int iWidth = bmp.Width;
            int iHeight = bmp.Height;
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                              ImageLockMode.ReadOnly,
                                              PixelFormat.Format8bppIndexed);

            CProImage imgResult = new CProImage(iWidth, iHeight, CProData.FormatEnum.Format8Gray);
            // GDI+ pads each Bitmap row to a multiple of 4 bytes, while CProImage rows are
            // addressed as tightly packed width bytes, so rows are copied one at a time. For width
            // 23 the source advances by a stride of 24 and the destination by 23.
            for (int i = 0; i < iHeight; ++i)
                CyretixOcr.memcpy(imgResult.GetData() + i * iWidth, bmpData.Scan0 + i * bmpData.Stride, iWidth);
            // The lock must be released before the Bitmap is used or disposed elsewhere.
            bmp.UnlockBits(bmpData);
            return imgResult;
        }

        /// <summary>
        /// Returns null unless the image is Format8Gray; the new Bitmap holds its own copy of the
        /// pixels, so the caller must dispose it.
        /// </summary>
        public static Bitmap CProImage2Bitmap(CProImage img)
        {
            // 将底层算法使用的CProImage类型转化为C#下的Bitmap
            if (img.Format != CProData.FormatEnum.Format8Gray) return null;

            int iWidth = img.Width;
            int iHeight = img.Height;

            Bitmap bmp = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
            // Palette returns a copy, so the entries are filled with a gray ramp (index i maps to
            // R=G=B=i) and then assigned back. Without this the indexed Bitmap would show its
            // default palette colors.
            ColorPalette pltGray = bmp.Palette;
            for (int i = 0; i < pltGray.Entries.Length; ++i)
                pltGray.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
            bmp.Palette = pltGray;

            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                              ImageLockMode.WriteOnly,
                                              PixelFormat.Format8bppIndexed);

            // 使用内存拷贝来加速
            IntPtr dest = bmpData.Scan0;
            IntPtr src = img.GetData();
            // Uses the same row-by-row copy as Bitmap2CProImage in the opposite direction, writing
            // packed source rows into padded destination rows.
            for (int i = 0; i < iHeight; ++i)
                CyretixOcr.memcpy(dest + i * bmpData.Stride, src + i * iWidth, iWidth);

            bmp.UnlockBits(bmpData);
            return bmp;
        }

        /// <summary>
        /// Returns null for files that do not decode as 8-bit indexed. The temporary Bitmap is
        /// disposed because its pixels have already been copied.
        /// </summary>
        public static CProImage FastLoadCProImage(string sFileName)
        {
            Bitmap bmp=FastLoadBitmap(sFileName);
            CProImage proimg =Bitmap2CProImage(bmp);
            bmp.Dispose();
            return proimg;
        }
        /// <summary>
        /// Converts the image to a gray-paletted Bitmap, writes it as a BMP file, then disposes the
        /// intermediate Bitmap.
        /// </summary>
        public static void FastSaveCProImage(CProImage imgSrc, string sFileName)
        {
            Bitmap bmp = CProImage2Bitmap(imgSrc);
            FastSaveBitmap(bmp, sFileName);
            bmp.Dispose();// free memory
        }
		/// <summary>
		/// Encodes the Bitmap as BMP into memory, copies the encoded bytes into an array in 100 KB
		/// pieces and writes them in one call. FileMode.Create replaces any existing file of that
		/// name.
		/// </summary>
		public static void FastSaveBitmap(Bitmap bmpSrc, string sFileName)
		{
			MemoryStream ms = new MemoryStream();
			bmpSrc.Save(ms, ImageFormat.Bmp);
			int iLength = (int)ms.Length;
			byte[] buffer = new byte[iLength];
			int iSize = 1024 * 100;//100k
			int iOffset = 0;
			int iRead = 0;
			ms.Position = 0;
			while (iLength > 0)
			{
				iRead = ms.Read(buffer, iOffset, iLength > iSize ? iSize : iLength);
				iLength -= iRead;
				iOffset += iRead;
			}
			ms.Dispose();
			FileStream fs = new FileStream(sFileName, FileMode.Create);
			fs.Write(buffer, 0, buffer.Length);
			fs.Flush();
			fs.Dispose();
		}

        /// <summary>
        /// 同CProImage2Bitmap的功能，但是时间开销会变长。
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        public static Bitmap GetBitmapFromCProImage(CProImage img)
        {
            // Does not check the image format, so every pixel is treated as one byte and each
            // source row is taken to be exactly width bytes long.
            int iWidth = img.Width;
            int iHeight = img.Height;

            Bitmap bmp = new Bitmap(iWidth, iHeight, PixelFormat.Format8bppIndexed);
            IntPtr imgdata = img.GetData();

            img.ReleaseData();

            BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                              ImageLockMode.WriteOnly,
                                              PixelFormat.Format8bppIndexed);
            for (int j = 0; j < iHeight; ++j)
            {
                IntPtr dst = bmpdata.Scan0 + j * bmpdata.Stride;
                IntPtr src = imgdata + j * iWidth;
                memcpy(dst, src, iWidth);
            }
            bmp.UnlockBits(bmpdata);

            // The gray palette is set after the pixels are copied; this loop writes exactly 256
            // entries, the size of an 8-bit indexed palette.
            ColorPalette pltGray = bmp.Palette;
            for (int i = 0; i < 256; ++i)
                pltGray.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
            bmp.Palette = pltGray;
            return bmp;
        }

        /// <summary>
        /// 同Bitmap2CProImage的功能，但是时间开销会变长。
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static CProImage GetCProImageFromBitmap(Bitmap bmp)
        {
            // Unlike Bitmap2CProImage, this has no pixel format check. LockBits is asked for 8-bit
            // indexed data, and the bytes are copied into a new Format8Gray image row by row,
            // skipping the stride padding.
            int iWidth = bmp.Width;
            int iHeight = bmp.Height;

            BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight),
                                              ImageLockMode.ReadOnly,
                                              PixelFormat.Format8bppIndexed);

            CProImage img = new CProImage();
            img.Set(iWidth, iHeight, CProData.FormatEnum.Format8Gray);
            IntPtr imgdata = img.GetData();
            img.ReleaseData();
            for (int j = 0; j < iHeight; ++j)
            {
                IntPtr src = bmpdata.Scan0 + j * bmpdata.Stride;
                IntPtr dst = imgdata + j * iWidth;
                memcpy(dst, src, iWidth);
            }
            bmp.UnlockBits(bmpdata);
            return img;
        }

        /// <summary>
        /// 重置参数， 会将之前OCR的所有训练结果清除
        /// </summary>
        public void Reset(bool bResetFont = true)
        {
            // Creates the engine on first use, so Reset can be the first call made on the
            // instance.
            if (mOcr == null) mOcr = new CProOcrGray();
            mOcr.ResetParameters(bResetFont);
        }

        /// <summary>
        /// 进行字符训练
        /// </summary>
        /// <param name="bmpTrain">训练Bitmap</param>
        /// <param name="lsLabel">与字符对应的Label, 如["1", "2", "3"]</param>
        /// <param name="lsRect">字符在图像中的位置, 例如[(44,366,23,38), (96,366,23,38), (218,366,23,38)]</param>
        public bool Train(Bitmap bmpTrain, List<string> lsLabel, List<Rectangle> lsRect)
        {
            // Mismatched list lengths return false before anything is converted or trained. Empty
            // lists pass this check and return true without training.
            if (lsLabel.Count != lsRect.Count) return false;
            CProImage imgTrain = GetCProImageFromBitmap(bmpTrain);
            if (mOcr == null) mOcr = new CProOcrGray();
            for (int i = 0; i < lsLabel.Count; ++i)
            {
                string sLabel = lsLabel[i];
                Rectangle rectRoi = lsRect[i];
                // The same converted image is reused for every sample, and only its region of
                // interest changes between calls. For the rectangle (10,20,15,30), the engine
                // trains on the 15 by 30 pixel block whose top-left corner is (10,20), under that
                // sample's label.
                imgTrain.Roi = new CProRect(rectRoi.X, rectRoi.Y, rectRoi.Width, rectRoi.Height);
                mOcr.Train(sLabel, imgTrain);
            }
            // Disposed only after the loop, since every Train call reads from this image.
            imgTrain.Dispose();
            return true;
        }

		/// <summary>
		/// 保存训练结果或字体文件
		/// </summary>
		/// <param name="sFile"></param>
		/// <param name="bIsFontFile">如果为True则保存为字符文件</param>
		/// <returns></returns>
		public bool Save(string sFile, bool bIsFontFile = false)
		{
			// Returns false while no engine exists, that is, before any Reset, Train, Load or
			// SetParameter call. Otherwise it returns the result of SaveFont or Save, chosen by
			// bIsFontFile.
			if (mOcr == null) return false;
			if (bIsFontFile)
				return mOcr.SaveFont(sFile);
			return mOcr.Save(sFile);
		}

        public bool Load(string sFile, bool bIsFontFile = false)
        {
            // Creates the engine on demand so a saved file can be loaded into a fresh instance;
            // the return value comes from LoadFont or Load, as chosen by the flag.
            if (mOcr == null) mOcr = new CProOcrGray();
            if (bIsFontFile)
                return mOcr.LoadFont(sFile);
            return mOcr.Load(sFile);
        }

        /// <summary>
        /// 设置OCR的参数
        /// </summary>
        /// <param name="sParam"></param>
        /// <param name="oValue"></param>
        public void SetParameter(string sParam, object oValue)
        {
            if (mOcr == null) mOcr = new CProOcrGray();
            // Only MaxChars and EffortLevel are recognized, and any other name is ignored
            // silently. The value is unboxed with a direct int cast, so it must be a boxed int;
            // passing 5L or 5.0 throws InvalidCastException.
            if (sParam == "MaxChars")
                mOcr.MaxChars = (int)oValue;
			else if (sParam == "EffortLevel")
				mOcr.EffortLevel = (int)oValue;
		}

        /// <summary>
        /// 进行简单的OCR, 返回OCR的结果, 为空串或null表示无结果
        /// 如果要得到OCR的详细结果使用本类的函数GetResult
        /// </summary>
        /// <param name="bmpTest"></param>
        /// <param name="rectRoi">指定OCR查找的范围，如果不指定则将整张图作为查找范围</param>
        /// <returns></returns>
        public string Read(Bitmap bmpTest, Rectangle rectRoi)
        {
            // An empty string means either that no engine exists or that nothing was found. The
            // results of this call stay in the engine for GetResult.
            if (mOcr == null) return "";
            CProImage imgTest = GetCProImageFromBitmap(bmpTest);
            // The comparison with Rectangle.Empty is how "not specified" is detected, so the
            // caller must pass that exact all-zero value to search the whole image.
            if (rectRoi != Rectangle.Empty)
                imgTest.Roi = new CProRect(rectRoi.X, rectRoi.Y, rectRoi.Width, rectRoi.Height);
            mOcr.Read(imgTest);
            string sResult = "";
            // Only the first result string is returned, even if the engine reports several.
            if (mOcr.GetResultNumStrings() > 0)
                sResult = mOcr.GetResultString(0);
            imgTest.Dispose();
            return sResult;
        }

        /// <summary>
        /// 得到OCR的结果, 返回查找到的字符个数, 4个list是OCR中用到的
        /// </summary>
        /// <param name="lsIndex"></param>
        /// <param name="lsLabel"></param>
        /// <param name="lsBox"></param>
        /// <param name="lsScore"></param>
        /// <returns></returns>
        public int GetResult(out List<int> lsIndex, out List<string> lsLabel, out List<Rectangle> lsBox, out List<float> lsScore)
        {
            // The lists are allocated before the null check, so callers always receive non-null
            // lists, which are empty when no engine exists.
            lsIndex = new List<int>();
            lsLabel = new List<string>();
            lsBox = new List<Rectangle>();
            lsScore = new List<float>();
            if (mOcr == null) return 0;
            // All per-character queries use string index 0, matching the single string Read
            // returns. The four lists are parallel, so element i of each describes the same
            // character.
            int iNum = mOcr.GetResultNumChars(0);
            for (int i = 0; i < iNum; ++i)
            {
                int iIndex = mOcr.GetResultFontIndex(i, 0);
                // The label is looked up through the matched font index, so it is the label given
                // to that font entry during training.
                string sLabel = mOcr.get_FontLabel(iIndex);
                CProRect box = mOcr.GetResultBoundingBox(i, 0);
                float fScore = mOcr.GetResultScore(i, 0);
                lsIndex.Add(iIndex);
                lsLabel.Add(sLabel);
                lsBox.Add(new Rectangle(box.x, box.y, box.width, box.height));
                lsScore.Add(fScore);
            }
            return iNum;
        }
		#endregion

		#region Core Algorithm: OCR Image Processing
		/// <summary>
		/// Tightens rect to the thresholded content inside it. The region is binarized with a local
		/// adaptive threshold over an iNSize by iNSize neighbourhood with offset iThr, then summed
		/// into projections. Leading and trailing sums of at most 10 are then cut off. The Bitmap
		/// must be 8-bit indexed, because Bitmap2CProImage returns null for other formats.
		/// </summary>
		public static void AdjustCharBorder(Bitmap bmpOri, ref Rectangle rect, 
            int iNSize = 20, int iThr = 5)
        {
            // 优化字符的边界定位, 默认使用局部自适应二值化
            CProBasic basic = new CProBasic();
            CProImage imgOri = Bitmap2CProImage(bmpOri);
            imgOri.Roi = new CProRect(rect.X, rect.Y, rect.Width, rect.Height);
            CProImage imgOriCopy = new CProImage();
            imgOriCopy.Copy(imgOri);
            CProImage imgThrd = new CProImage();
            basic.LocalAdaptThresh(imgOriCopy, imgThrd, iNSize, iNSize,
                 CProBasic.ThreshOffsetMethod.LightObject, iThr, 0, 0);

            CProVector vecHoriProj = new CProVector();
            CProVector vecVertProj = new CProVector();
            basic.Projection(imgThrd, vecHoriProj, vecVertProj, CProBasic.ProjectionOutput.Sum);      

            int iLeft, iRight;
            // vecVertProj supplies the left and right borders and vecHoriProj the top and bottom,
            // each with a fixed cutoff of 10 that does not depend on iThr.
            GetCProVectorBorder(vecVertProj, 10, out iLeft, out iRight);
            int iTop, iBottom;
            GetCProVectorBorder(vecHoriProj, 10, out iTop, out iBottom);
            
            // If either projection has no value above 10, its left index ends up past its right
            // index and rect is left unchanged. Otherwise the borders are added as offsets inside
            // rect: with rect.X = 40 and sums above 10 from index 3 to 18, the result is X = 43
            // and Width = 16.
            if (iLeft <= iRight && iTop <= iBottom)
            {
                rect.X += iLeft;
                rect.Y += iTop;
                rect.Width = iRight - iLeft + 1;
                rect.Height = iBottom - iTop + 1;
            }

            imgOri.Dispose();
            imgOriCopy.Dispose();
            imgThrd.Dispose();
            basic.Dispose();
            vecHoriProj.Dispose();
            vecVertProj.Dispose();
        }

        /// <summary>
        /// Finds the first and last indexes whose value is strictly greater than iThr. When no
        /// value qualifies, iLeft ends at Size and iRight at -1, so iLeft &gt; iRight signals that
        /// nothing was found. For the values 0, 12, 30, 5 with iThr 10, the result is 1 and 2.
        /// </summary>
        public static void GetCProVectorBorder(CProVector vecData, int iThr, out int iLeft, out int iRight)
        {
            // 寻找向量非零开始点与结束点, 辅助方法
            int iLen = vecData.Size;
            for (iLeft = 0; iLeft < iLen; ++iLeft)
            {
                if (vecData.get_Data(iLeft) > iThr) break;
            }
            for (iRight = iLen - 1; iRight >= 0; --iRight)
            {
                if (vecData.get_Data(iRight) > iThr) break;
            }
        }

        /// <summary>
        /// Returns null when no engine exists. Otherwise it returns a dictionary keyed FontNum,
        /// LabelList, ImageList, MaxChars and EffortLevel, where LabelList and ImageList are
        /// parallel and entry i belongs to font entry i. Each image is a new Bitmap that the caller
        /// must dispose.
        /// </summary>
        public Dictionary<string, object> GetFontInfo()
        {
            // 如果要保存训练结果最好能同时保存一个字符图表集，方便以后加载字体和查看训练结果
            Dictionary<string, object> dicRes = new Dictionary<string, object>();
            if (mOcr == null) return null;

            // 获取字体图像
            List<string> lsLabel = new List<string>();
            List<Bitmap> lsBmp = new List<Bitmap>();
            int iMaxChars = mOcr.MaxChars;
            int iEffortLvl = mOcr.EffortLevel;
            int iFontNum = mOcr.FontNumEntries;

            for (int i = 0; i < iFontNum; ++i)
            {
                string sLabel = mOcr.get_FontLabel(i);
                lsLabel.Add(sLabel);

                CProImage imgFont = mOcr.GetFontImage(i);
                // Font images go through GetBitmapFromCProImage, which has no format check, so
                // each one is copied as one byte per pixel with a gray palette.
                Bitmap bmpFont = GetBitmapFromCProImage(imgFont);
                lsBmp.Add(bmpFont);
            }
            dicRes.Add("FontNum", iFontNum);
            dicRes.Add("LabelList", lsLabel);
            dicRes.Add("ImageList", lsBmp);
            dicRes.Add("MaxChars", iMaxChars);
            dicRes.Add("EffortLevel", iEffortLvl);
            return dicRes;
        }
        #endregion
    }
}
