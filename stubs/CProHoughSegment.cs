// Stand-in for Sapera Processing's CProHough and CProHoughSegment: finds straight line segments in a binary image.
// Angles are the line's normal in degrees, as in CameraTools.HoughLines: near 90 a line runs horizontally.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALSA.SaperaProcessing.CPro
{
    public class CProHough
    {
        public enum SegmentationTypeEnum
        {
        }
    }

    public class CProHoughSegment : IDisposable
    {
        public CProHough.SegmentationTypeEnum SegmentationType { get; set; }
        public float AngleResolution { get; set; }
        public float StartAngle { get; set; }
        public float EndAngle { get; set; }
        public int MaxSegments { get; set; }
        public int MinPtsPerLine { get; set; }
        public int MaxSegmentGap { get; set; }

        List<CProFPoint[]> mSegments = new List<CProFPoint[]>();
        List<int> mMatchPoints = new List<int>();

        public CProHoughSegment()
        {
            ResetParameters();
        }

        public void ResetParameters()
        {
            SegmentationType = 0;
            AngleResolution = 1;
            StartAngle = 0;
            EndAngle = 180;
            MaxSegments = 10;
            MinPtsPerLine = 10;
            MaxSegmentGap = 5;
        }

        public void Execute(CProImage imgBinary)
        {
            mSegments.Clear();
            mMatchPoints.Clear();
            int iWidth = imgBinary.Width, iHeight = imgBinary.Height;
            List<int> lsPoint = new List<int>();
            for (int i = 0; i < iWidth * iHeight; i++)
                if (imgBinary.GetValue(i) != 0)
                    lsPoint.Add(i);

            // from StartAngle to EndAngle, through 180 where StartAngle is above EndAngle
            float fSpan = EndAngle - StartAngle + (StartAngle > EndAngle ? 180 : 0);
            int iAngles = (int)Math.Round(fSpan / AngleResolution) + 1;
            int iMaxRho = (int)Math.Ceiling(Math.Sqrt((double)iWidth * iWidth + (double)iHeight * iHeight)) + 1;
            int iRhos = 2 * iMaxRho + 1;
            double[] aCos = new double[iAngles], aSin = new double[iAngles];
            for (int a = 0; a < iAngles; a++)
            {
                double fTheta = (StartAngle + a * AngleResolution) * Math.PI / 180;
                aCos[a] = Math.Cos(fTheta);
                aSin[a] = Math.Sin(fTheta);
            }

            int[] aAccum = new int[iAngles * iRhos];
            // the rounded one-pixel rho bin of a pixel at an angle
            Func<int, int, int> rho = (p, a) => (int)Math.Round(p % iWidth * aCos[a] + p / iWidth * aSin[a]);
            Action<int, int> vote = (p, iVote) =>
            {
                for (int a = 0; a < iAngles; a++)
                    aAccum[a * iRhos + rho(p, a) + iMaxRho] += iVote;
            };
            foreach (int p in lsPoint)
                vote(p, 1);

            while (mSegments.Count < MaxSegments)
            {
                int iBest = 0;
                for (int k = 1; k < aAccum.Length; k++)
                    if (aAccum[k] > aAccum[iBest])
                        iBest = k;
                if (aAccum[iBest] < MinPtsPerLine || aAccum[iBest] == 0)
                    break;

                // the pixels within two rho bins of the line, ordered along it
                int iAngle = iBest / iRhos, iRho = iBest % iRhos - iMaxRho;
                double fCos = aCos[iAngle], fSin = aSin[iAngle];
                Func<int, double> along = p => p % iWidth * fSin - p / iWidth * fCos;
                List<int> lsNear = lsPoint.Where(p => Math.Abs(rho(p, iAngle) - iRho) <= 2)
                                          .OrderBy(along).ToList();
                foreach (int p in lsNear)
                    vote(p, -1);
                lsPoint = lsPoint.Except(lsNear).ToList();

                // split where two neighbours are more than MaxSegmentGap apart
                int iFirst = 0;
                for (int k = 1; k <= lsNear.Count && mSegments.Count < MaxSegments; k++)
                {
                    if (k < lsNear.Count && along(lsNear[k]) - along(lsNear[k - 1]) <= MaxSegmentGap)
                        continue;
                    if (k - iFirst >= MinPtsPerLine)
                    {
                        mSegments.Add(new[] { Point(lsNear[iFirst], iWidth), Point(lsNear[k - 1], iWidth) });
                        mMatchPoints.Add(k - iFirst);
                    }

                    iFirst = k;
                }
            }
        }

        static CProFPoint Point(int p, int iWidth)
        {
            return new CProFPoint { x = p % iWidth, y = p / iWidth };
        }

        public int GetResultNumSegments()
        {
            return mSegments.Count;
        }

        public int GetResultNumMatchPoints(int i)
        {
            return mMatchPoints[i];
        }

        public CProFPoint GetResultStartPoint(int i)
        {
            return mSegments[i][0];
        }

        public CProFPoint GetResultEndPoint(int i)
        {
            return mSegments[i][1];
        }

        public void Dispose()
        {
        }
    }
}
