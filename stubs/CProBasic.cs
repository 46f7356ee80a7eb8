// Stand-in for Sapera Processing's CProBasic: thresholds, statistics, morphology, pixel operations and projections.
// The operations read whole images; each output image is (re)allocated to the source's size as 8-bit gray.
using System;

namespace DALSA.SaperaProcessing.CPro
{
    public class CProBasic : IDisposable
    {
        public enum ThreshOffsetMethod
        {
            LightObject,
            ThreshOffsetLinearRegression
        }

        public enum ThreshLevelType
        {
            ThreshLevelLessThanOrEqual
        }

        public enum ThreshResultType
        {
            ThreshFalseIsBackground
        }

        public enum OutputType
        {
            OutputToNew
        }

        public enum AluOpType
        {
            BlackLowMode
        }

        public enum ProjectionOutput
        {
            Sum
        }

        // values at or below the level are false, false is background (0); bInvert swaps 0 and 255
        static byte Binary(double fValue, double fLevel, bool bInvert)
        {
            return (fValue > fLevel) != bInvert ? (byte)255 : (byte)0;
        }

        // against the mean of the iWindowWidth x iWindowHeight window centred on each pixel, clipped at the borders, plus iOffset
        public void LocalAdaptThresh(CProImage imgSrc, CProImage imgDst, int iWindowWidth, int iWindowHeight,
                                     ThreshOffsetMethod eMethod, int iOffset, int iParam1, int iParam2,
                                     bool bInvert = false,
                                     ThreshLevelType eLevel = ThreshLevelType.ThreshLevelLessThanOrEqual,
                                     ThreshResultType eResult = ThreshResultType.ThreshFalseIsBackground)
        {
            int iWidth = imgSrc.Width, iHeight = imgSrc.Height, iStride = iWidth + 1;
            double[] aIntegral = new double[iStride * (iHeight + 1)];
            for (int j = 0; j < iHeight; j++)
            {
                double fRow = 0;
                for (int i = 0; i < iWidth; i++)
                {
                    fRow += imgSrc.GetValue(j * iWidth + i);
                    aIntegral[(j + 1) * iStride + i + 1] = aIntegral[j * iStride + i + 1] + fRow;
                }
            }

            byte[] aDst = new byte[iWidth * iHeight];
            for (int j = 0; j < iHeight; j++)
            {
                int y1 = Math.Max(j - iWindowHeight / 2, 0);
                int y2 = Math.Min(j - iWindowHeight / 2 + iWindowHeight, iHeight);
                for (int i = 0; i < iWidth; i++)
                {
                    int x1 = Math.Max(i - iWindowWidth / 2, 0);
                    int x2 = Math.Min(i - iWindowWidth / 2 + iWindowWidth, iWidth);
                    double fSum = aIntegral[y2 * iStride + x2] - aIntegral[y1 * iStride + x2]
                                  - aIntegral[y2 * iStride + x1] + aIntegral[y1 * iStride + x1];
                    double fMean = fSum / ((x2 - x1) * (y2 - y1));
                    aDst[j * iWidth + i] = Binary(imgSrc.GetValue(j * iWidth + i), fMean + iOffset, bInvert);
                }
            }

            imgDst.Take(iWidth, iHeight, CProData.FormatEnum.FormatGray, aDst);
        }

        // against a fixed level, on gray or float images
        public void Thresh(CProImage imgSrc, CProImage imgDst, float fLevel, float fLevel2, bool bInvert,
                           ThreshLevelType eLevel, ThreshResultType eResult)
        {
            byte[] aDst = new byte[imgSrc.Width * imgSrc.Height];
            for (int i = 0; i < aDst.Length; i++)
                aDst[i] = Binary(imgSrc.GetValue(i), fLevel, bInvert);
            imgDst.Take(imgSrc.Width, imgSrc.Height, CProData.FormatEnum.FormatGray, aDst);
        }

        public void Stats(CProImage img, ref float fMean, ref float fStdDev, ref float fMin, ref float fMax)
        {
            int iCount = img.Width * img.Height;
            double fSum = 0, fSum2 = 0;
            fMin = float.MaxValue;
            fMax = float.MinValue;
            for (int i = 0; i < iCount; i++)
            {
                float fValue = img.GetValue(i);
                fSum += fValue;
                fSum2 += (double)fValue * fValue;
                fMin = Math.Min(fMin, fValue);
                fMax = Math.Max(fMax, fValue);
            }

            fMean = (float)(fSum / iCount);
            fStdDev = (float)Math.Sqrt(Math.Max(fSum2 / iCount - (double)fMean * fMean, 0));
        }

        // maximum (bMax) or minimum of each pixel's iSize neighbours centred on it, along rows (bAlongX) or columns
        static byte[] Extreme(byte[] aSrc, int iWidth, int iHeight, bool bAlongX, int iSize, bool bMax)
        {
            byte[] aDst = new byte[aSrc.Length];
            int iLength = bAlongX ? iWidth : iHeight, iStep = bAlongX ? 1 : iWidth;
            for (int j = 0; j < iHeight; j++)
            {
                for (int i = 0; i < iWidth; i++)
                {
                    int iPos = bAlongX ? i : j;
                    int iStart = j * iWidth + i - iPos * iStep;
                    int k1 = Math.Max(iPos - iSize / 2, 0);
                    int k2 = Math.Min(iPos - iSize / 2 + iSize, iLength);
                    byte iValue = aSrc[iStart + k1 * iStep];
                    for (int k = k1 + 1; k < k2; k++)
                    {
                        byte iOther = aSrc[iStart + k * iStep];
                        if (bMax ? iOther > iValue : iOther < iValue)
                            iValue = iOther;
                    }

                    aDst[j * iWidth + i] = iValue;
                }
            }

            return aDst;
        }

        static void Morphology(CProImage imgSrc, CProImage imgDst, int iWindowWidth, int iWindowHeight, bool bDilate)
        {
            int iWidth = imgSrc.Width, iHeight = imgSrc.Height;
            byte[] aRows = Extreme(imgSrc.Pixels, iWidth, iHeight, true, iWindowWidth, bDilate);
            imgDst.Take(iWidth, iHeight, CProData.FormatEnum.FormatGray, Extreme(aRows, iWidth, iHeight, false, iWindowHeight, bDilate));
        }

        public void Dilate(CProImage imgSrc, CProImage imgDst, OutputType eOutput, int iWidth = 3, int iHeight = 3)
        {
            Morphology(imgSrc, imgDst, iWidth, iHeight, true);
        }

        public void Erode(CProImage imgSrc, CProImage imgDst, OutputType eOutput, int iWidth = 3, int iHeight = 3)
        {
            Morphology(imgSrc, imgDst, iWidth, iHeight, false);
        }

        public void Open(CProImage imgSrc, CProImage imgDst, OutputType eOutput)
        {
            Morphology(imgSrc, imgDst, 3, 3, false);
            Morphology(imgDst, imgDst, 3, 3, true);
        }

        public void Invert(CProImage imgSrc, CProImage imgDst)
        {
            byte[] aDst = new byte[imgSrc.Width * imgSrc.Height];
            for (int i = 0; i < aDst.Length; i++)
                aDst[i] = (byte)(255 - imgSrc.Pixels[i]);
            imgDst.Take(imgSrc.Width, imgSrc.Height, CProData.FormatEnum.FormatGray, aDst);
        }

        // BlackLowMode: the lower of the two pixels
        public void AluOp(CProImage imgSrc1, CProImage imgSrc2, CProImage imgDst, AluOpType eOperation)
        {
            byte[] aDst = new byte[imgSrc1.Width * imgSrc1.Height];
            for (int i = 0; i < aDst.Length; i++)
                aDst[i] = Math.Min(imgSrc1.Pixels[i], imgSrc2.Pixels[i]);
            imgDst.Take(imgSrc1.Width, imgSrc1.Height, CProData.FormatEnum.FormatGray, aDst);
        }

        // vecHorizontal: the sum along each row; vecVertical: the sum along each column
        public void Projection(CProImage img, CProVector vecHorizontal, CProVector vecVertical, ProjectionOutput eOutput)
        {
            int iWidth = img.Width, iHeight = img.Height;
            vecHorizontal.Data = new double[iHeight];
            vecVertical.Data = new double[iWidth];
            for (int j = 0; j < iHeight; j++)
            {
                for (int i = 0; i < iWidth; i++)
                {
                    float fValue = img.GetValue(j * iWidth + i);
                    vecHorizontal.Data[j] += fValue;
                    vecVertical.Data[i] += fValue;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
