/*
 * Checks the shot-line finders and the macro detectors on synthetic images with thin bright lines,
 * dashed rows and a bright square. GetShotLine and the macro detectors fill the two temporary
 * images passed by reference; GetShotLineEx and the macro detectors read the static
 * ShotLineMinPtsPerLine, ShotLineMaxSegmentGap and MarcoDarkDilateFactor settings, which each test
 * changes and restores in a finally block. Expected line ends, lengths and point counts follow
 * from pixel arithmetic on the drawn lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DALSA.SaperaProcessing.CPro;
using DALSA.SaperaProcessing.CProBlob;
using Xunit;
using static TaldeRio.Tests.TestImages;

namespace TaldeRio.Tests
{
    public class ShotLineTests
    {
        static void Near(PointF ptExpected, PointF ptActual)
        {
            // Line ends are allowed one pixel of slack on each axis.
            Assert.InRange(ptActual.X, ptExpected.X - 1, ptExpected.X + 1);
            Assert.InRange(ptActual.Y, ptExpected.Y - 1, ptExpected.Y + 1);
        }

        [Fact]
        public void GetShotLineFindsHorizontalAndVerticalLines()
        {
            // bright lines at y 100 and x 300 from 20 to 459; the mask closes the rows from 440 on
            CProImage img = Gray(480, 480, (x, y) => (y == 100 || x == 300) && x >= 20 && x < 460 && y >= 20 && y < 460 ? 200 : 50);
            CProImage imgMask = Gray(480, 480, (x, y) => y < 440 ? 255 : 0);
            CProImage imgTmp1 = null, imgTmp2 = null;
            List<ShotLine> lsLine = CameraTools.GetShotLine(img, imgMask, ref imgTmp1, ref imgTmp2);
            Assert.NotNull(imgTmp1);
            Assert.NotNull(imgTmp2);
            // Type 1 is the horizontal line and type 2 the vertical one, in that order.
            Assert.Equal(new[] { 1, 2 }, lsLine.Select(l => l.ShotlineType));

            // the dilated lines are three pixels thick, and each is one segment with all of its pixels
            ShotLine line = lsLine[0];
            Near(new PointF(19, 100), line.IntersectPoint1);
            Near(new PointF(460, 100), line.IntersectPoint2);
            Assert.Equal(0, line.RadialAngle, 0);
            // The drawn line runs 20..459; grown by one pixel it runs 19..460, a length of 441
            // with 442 pixels in each of its three rows.
            Assert.Equal(441, line.LineLength, 0);
            Assert.InRange(line.RadialDistance, 98.5, 101.5);
            Assert.InRange(line.MatchPointNum, 3 * 442, 3 * 442 + 12);

            line = lsLine[1];
            Near(new PointF(300, 19), line.IntersectPoint1);
            // The mask closes rows from 440 on, so the vertical line ends at 440: length 440 − 19
            // = 421.
            Near(new PointF(300, 440), line.IntersectPoint2);
            Assert.Equal(90, line.RadialAngle, 0);
            Assert.Equal(421, line.LineLength, 0);
            Assert.InRange(line.MatchPointNum, 3 * 422 - 12, 3 * 422 + 9);
        }

        [Fact]
        public void GetShotLineExSplitsLinesAtGapsWiderThanTheSetting()
        {
            int iMinPts = CameraTools.ShotLineMinPtsPerLine, iMaxGap = CameraTools.ShotLineMaxSegmentGap;
            // row 30 from 0 to 99 and from 150 to 249
            CProImage img = Gray(300, 60, (x, y) => y == 30 && (x < 100 || x >= 150 && x < 250) ? 255 : 0);
            List<ShotLine> lsSplit, lsWhole;
            try
            {
                CameraTools.ShotLineMinPtsPerLine = 50;
                CameraTools.ShotLineMaxSegmentGap = 20;
                // Columns 100..149 form a 50-pixel gap, wider than 20, so the row splits in two.
                lsSplit = CameraTools.GetShotLineEx(img);
                CameraTools.ShotLineMaxSegmentGap = 60;
                // With 60 the same gap is bridged and one 200-point line results.
                lsWhole = CameraTools.GetShotLineEx(img);
            }
            finally
            {
                CameraTools.ShotLineMinPtsPerLine = iMinPts;
                CameraTools.ShotLineMaxSegmentGap = iMaxGap;
            }

            Assert.Equal(new[] { new PointF(0, 30), new PointF(99, 30), new PointF(150, 30), new PointF(249, 30) },
                         lsSplit.SelectMany(l => new[] { l.IntersectPoint1, l.IntersectPoint2 }));
            Assert.Equal(new[] { 100, 100 }, lsSplit.Select(l => l.MatchPointNum));
            ShotLine line = Assert.Single(lsWhole);
            Assert.Equal(new[] { new PointF(0, 30), new PointF(249, 30) }, new[] { line.IntersectPoint1, line.IntersectPoint2 });
            Assert.Equal(200, line.MatchPointNum);
        }

        [Fact]
        public void MacroDefectsKeepTheAreaAndFindTheDashedRow()
        {
            // a bright 100 x 100 area and a row of 8 pixel dashes at y 220, from x 60 on every 60
            CProImage img = Gray(600, 300, (x, y) => x >= 50 && x < 150 && y >= 50 && y < 150 || y == 220 && x >= 60 && x < 600 && x % 60 < 8 ? 200 : 50);
            int iMinPts = CameraTools.ShotLineMinPtsPerLine, iDarkDilate = CameraTools.MarcoDarkDilateFactor;
            CProImage imgTemp1 = null, imgTemp2 = null;
            List<ShotLine> lsMacro = null, lsMacroNew = null, lsDark = null;
            CProBlob blobMacro, blobMacroNew, blobDark;
            try
            {
                CameraTools.ShotLineMinPtsPerLine = 40;
                // The first macro detector takes a mask image of all 255; the newer one takes the
                // Mask helper's output.
                blobMacro = CameraTools.DetectDefectEx_Macro(1, img, img, Gray(600, 300, (x, y) => 255), ref lsMacro, ref imgTemp1, ref imgTemp2);
                blobMacroNew = CameraTools.DetectDefectEx_MacroNew(1, img, img, Mask(300, 0, 599), ref lsMacroNew, ref imgTemp1, ref imgTemp2);
                // dilated 71 x 81 and eroded 81 x 81, the dashes join and reach the area as one blob
                CameraTools.MarcoDarkDilateFactor = 71;
                blobDark = CameraTools.DetectDefectEx_MacroNew(2, img, img, Mask(300, 0, 599), ref lsDark, ref imgTemp1, ref imgTemp2);
            }
            finally
            {
                CameraTools.ShotLineMinPtsPerLine = iMinPts;
                CameraTools.MarcoDarkDilateFactor = iDarkDilate;
            }

            foreach (CProBlob blob in new[] { blobMacro, blobMacroNew })
            {
                Assert.Equal(1, blob.GetNumBlobs());
                // The 50..149 square comes back 5 pixels wider on each side horizontally and 10
                // pixels on each side vertically.
                Assert.Equal(new[] { 45, 40, 154, 159 }, new[] { blob.GetBBoxTopLeftX(0), blob.GetBBoxTopLeftY(0), blob.GetBBoxBottomRightX(0), blob.GetBBoxBottomRightY(0) });
            }

            foreach (List<ShotLine> lsLine in new[] { lsMacro, lsMacroNew })
            {
                ShotLine line = Assert.Single(lsLine);
                Assert.Equal(new[] { new PointF(60, 220), new PointF(547, 220) }, new[] { line.IntersectPoint1, line.IntersectPoint2 });
                // Dashes at x 60, 120, …, 540, each 8 pixels: 9·8 = 72 points, ending at 547.
                Assert.Equal(72, line.MatchPointNum);
            }

            Assert.Equal(1, blobDark.GetNumBlobs());
            Assert.Equal(new[] { 45, 40, 552, 230 }, new[] { blobDark.GetBBoxTopLeftX(0), blobDark.GetBBoxTopLeftY(0), blobDark.GetBBoxBottomRightX(0), blobDark.GetBBoxBottomRightY(0) });
            // In dark mode the joined dashes count as part of the blob, out to x 552 and y 230,
            // and no shot line is reported.
            Assert.Empty(lsDark);
        }
    }
}
