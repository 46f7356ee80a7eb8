/*
 * Checks the defect detectors of CameraTools against small synthetic images built with the
 * TestImages helpers: bright rectangles are drawn on a flat background, a detector is run, and the
 * resulting blobs are checked by count, bounding box, area and gray statistics. The later tests
 * cover the dilated-region variants, the debug switch that writes threshold images to disk, and
 * the shot-line helpers that drop blobs lying in a row. DebugImageMode and DebugImagePath are
 * static, so the test that sets them puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DALSA.SaperaProcessing.CPro;
using DALSA.SaperaProcessing.CProBlob;
using Xunit;
using static TaldeRio.Tests.TestImages;

namespace TaldeRio.Tests
{
    public class DefectTests
    {
        // a 5 x 5 and a 2 x 2 spot on black
        static CProImage Binary()
        {
            // The two spots have areas 25 and 4, so each detector option below can be seen to keep
            // or drop one of them.
            return Gray(64, 64, Spots(0, 255, new Rectangle(10, 10, 5, 5), new Rectangle(40, 40, 2, 2)));
        }

        // two bright 5 x 5 spots on gray 50
        static CProImage TwoSpots()
        {
            // The spots stand 150 above the background, which sets the fixed thresholds used
            // below: 20 catches them and 160 does not.
            return Gray(64, 64, Spots(50, 200, new Rectangle(10, 10, 5, 5), new Rectangle(40, 40, 5, 5)));
        }

        static int[] Box(CProBlob blob, int i)
        {
            // The right and bottom coordinates are inclusive, so a 5 x 5 spot at 10 gives 10, 10,
            // 14, 14.
            return new[] { blob.GetBBoxTopLeftX(i), blob.GetBBoxTopLeftY(i), blob.GetBBoxBottomRightX(i), blob.GetBBoxBottomRightY(i) };
        }

        [Fact]
        public void DetectDefectFindsOpensMasksAndFiltersRegions()
        {
            // With a null mask both spots are expected, the large one first.
            CProBlob blob = CameraTools.DetectDefect(Binary(), null);
            Assert.Equal(2, blob.GetNumBlobs());
            Assert.Equal(new[] { 10, 10, 14, 14 }, Box(blob, 0));
            // Area 25 is 5 x 5, the centroid 12 is the middle of 10..14, and an all-255 spot has
            // mean 255 and deviation 0.
            Assert.Equal(new[] { 25f, 12, 12, 255, 0 }, new[] { blob.GetArea(0), blob.GetCentroidX(0), blob.GetCentroidY(0), blob.GetGrayScaleMean(0), blob.GetGrayScaleStdDev(0) });
            // π/4 equals 4π·25/20², which is the value 4π·area/perimeter² gives for a 5 x 5 square
            // with a perimeter of 20.
            Assert.Equal(Math.PI / 4, blob.GetFormFactor(0), 5);
            Assert.Equal(new[] { 40, 40, 41, 41 }, Box(blob, 1));

            // the opening removes the small spot, the dilation after it grows the large one
            blob = CameraTools.DetectDefect(Binary(), null, true);
            // The box 9..15 is the 10..14 spot grown by one pixel on each side.
            Assert.Equal(1, blob.GetNumBlobs());
            Assert.Equal(new[] { 9, 9, 15, 15 }, Box(blob, 0));

            // With this mask only the 2 x 2 spot at 40 remains, which gives the area of 4.
            blob = CameraTools.DetectDefect(Binary(), Mask(64, 32, 63));
            Assert.Equal(1, blob.GetNumBlobs());
            Assert.Equal(4f, blob.GetArea(0));

            // With 5 as the fourth argument only the area-25 spot is left, and with 0 and 24 only
            // the area-4 spot, so here these arguments act as lower and upper area bounds.
            Assert.Equal(new[] { 25f }, Areas(CameraTools.DetectDefect(Binary(), null, false, 5)));
            Assert.Equal(new[] { 4f }, Areas(CameraTools.DetectDefect(Binary(), null, false, 0, 24)));
        }

        static float[] Areas(CProBlob blob)
        {
            // The areas come back in blob order, so the expected arrays also check the order of
            // the blobs.
            return Enumerable.Range(0, blob.GetNumBlobs()).Select(blob.GetArea).ToArray();
        }

        [Fact]
        public void DetectDefectWithThresholds()
        {
            Assert.Equal(new[] { 25f, 25 }, Areas(CameraTools.DetectDefectWithLAT(TwoSpots(), null)));
            // With these settings one region is returned: every pixel of the 64 x 64 image except
            // the 50 pixels of the two spots.
            CProBlob blob = CameraTools.DetectDefectWithLAT(TwoSpots(), null, 51, 51, 3, true);
            Assert.Equal(new[] { 64 * 64 - 50f }, Areas(blob));
            Assert.Equal(new[] { 25f, 25 }, Areas(CameraTools.DetectDefectWithFT(TwoSpots(), null, 20)));
            Assert.Empty(Areas(CameraTools.DetectDefectWithFT(TwoSpots(), null, 160)));

            // The SNR image uses 32 as its window, and 3 is the detection threshold; exact boxes
            // are not fixed, only that each blob starts inside the columns of one of the two
            // spots.
            blob = CameraTools.DetectDefectWithSNR(CameraTools.MakeSNRImage(TwoSpots(), 32), null, 3);
            Assert.True(blob.GetNumBlobs() > 0);
            for (int i = 0; i < blob.GetNumBlobs(); i++)
                Assert.Contains(Box(blob, i)[0], new[] { 10, 11, 12, 13, 14, 40, 41, 42, 43, 44 });
        }

        [Fact]
        public void DetectDefectExAndNewMeasureDilatedRegions()
        {
            // The SNR floats are turned into a byte image, which serves as the delta input of
            // DetectDefectNew.
            CProImage imgDelta = CameraTools.FloatImageToByteImage(CameraTools.MakeSNRImage(TwoSpots(), 32));
            CProBlob blob = CameraTools.DetectDefectEx(1, 2, 3, TwoSpots(), TwoSpots(), new CProImage(), new CProImage(), null);
            Assert.Equal(new[] { 49f, 49 }, Areas(blob));
            Assert.Equal(new[] { 9, 9, 15, 15 }, Box(blob, 0));
            // The 7 x 7 region holds the 25 spot pixels at 200 and a ring of 24 at 50: 6200 / 49,
            // about 126.53.
            Assert.Equal((25 * 200 + 24 * 50) / 49f, blob.GetGrayScaleMean(0), 3);

            // The mask leaves only the spot at 10, and the first three arguments come back as
            // DefectType 1, Row 2 and Col 3.
            List<BlobInfoNew> lsBlob = CameraTools.DetectDefectNew(1, 2, 3, TwoSpots(), TwoSpots(), imgDelta,
                                                                   new CProImage(), new CProImage(), null, Mask(64, 0, 31), 0, 0);
            BlobInfoNew info = Assert.Single(lsBlob);
            Assert.Equal(new[] { 2, 3, 1, 0 }, new[] { info.Row, info.Col, info.DefectType, info.Index });
            Assert.Equal(new Rectangle(9, 9, 7, 7), info.Rect);
            Assert.Equal(new[] { 49f, 50, 200 }, new[] { info.Area, info.GrayMin, info.GrayMax });
            Assert.Equal((25 * 200 + 24 * 50) / 49f, info.GrayMean, 3);
            byte[] aDelta = Pixels(imgDelta);
            // The expected delta mean is taken over the same 7 x 7 rectangle, with each byte read
            // relative to 128.
            double fDelta = Enumerable.Range(9, 7).SelectMany(y => Enumerable.Range(9, 7).Select(x => aDelta[y * 64 + x] - 128.0)).Average();
            Assert.Equal(fDelta, info.DeltaMean, 3);
            Assert.True(info.DeltaMax > 0);
        }

        [Fact]
        public void DebugImageModeSavesTheThresholdImages()
        {
            // Ending the path with a separator lets the file names below be appended to it
            // directly.
            string sPath = TempPath(Path.DirectorySeparatorChar.ToString());
            Directory.CreateDirectory(sPath);
            // The old path is saved because both debug settings are static and would leak into
            // other tests.
            string sOldPath = CameraTools.DebugImagePath;
            CameraTools.DebugImageMode = true;
            CameraTools.DebugImagePath = sPath;
            try
            {
                CameraTools.DetectDefectEx(1, 2, 3, TwoSpots(), TwoSpots(), new CProImage(), new CProImage(), null);
                CameraTools.DetectDefectNew(2, 4, 15, TwoSpots(), TwoSpots(), TwoSpots(), new CProImage(), new CProImage(), null, null, 0, 0);
            }
            finally
            {
                CameraTools.DebugImageMode = false;
                CameraTools.DebugImagePath = sOldPath;
            }

            // The names follow the first three arguments: 1, 2, 3 gives Thresh_1_0203 and 2, 4, 15
            // gives Thresh_2_0415; pixel (12, 12) lies inside the first spot.
            Assert.Equal(255, Pixels(CameraTools.FastLoadCProImage(sPath + "Thresh_1_0203.bmp"))[12 * 64 + 12]);
            Assert.True(File.Exists(sPath + "Thresh_2_0415.bmp"));
            Directory.Delete(sPath, true);
        }

        // ten 3 x 3 spots in a row at y 29 to 31, one more at (100, 200)
        static Rectangle[] Row()
        {
            // The ten spots sit at x 10, 30, …, 190, which puts them on one horizontal line; the
            // lone spot at (100, 200) is off that line.
            return Enumerable.Range(0, 10).Select(k => new Rectangle(10 + 20 * k, 29, 3, 3)).Append(new Rectangle(100, 200, 3, 3)).ToArray();
        }

        [Fact]
        public void ShotLinesAreFoundAndRemoved()
        {
            List<PointF> lsPoint = Enumerable.Range(0, 100).Select(x => new PointF(x, 20)).ToList();
            // A horizontal row of 100 points at y = 20 is expected to give distance 20, angle 90
            // and all 100 points as votes.
            Tuple<double, double, int> line = CameraTools.HoughLines(lsPoint, 50)[0];
            Assert.Equal(20, line.Item1, 1);
            Assert.Equal(90, line.Item2, 1);
            Assert.Equal(100, line.Item3);

            lsPoint.Add(new PointF(50, 60));
            CameraTools.RemoveShotLine(lsPoint, -10, 10);
            // RemoveShotLine changes the list in place: the points on the line go, and the one
            // point off it stays.
            Assert.Equal(new[] { new PointF(50, 60) }, lsPoint);

            CProBlob blob = CameraTools.DetectDefect(Gray(256, 256, Spots(0, 255, Row())), null);
            // With the flag set only index 10, the lone spot, is returned, because the ten aligned
            // spots are taken as a shot line; with it cleared, all 11 indices come back.
            Assert.Equal(new[] { 10 }, CameraTools.RemoveShotline(blob, 100, 5, true, -10, 10, 10));
            Assert.Equal(Enumerable.Range(0, 11), CameraTools.RemoveShotline(blob, 100, 5, false));

            List<BlobInfoNew> lsBlob = Row().Select(r => new BlobInfoNew { Rect = r }).ToList();
            // BlobInfoNew entries carry only their rectangles here, and they give the same indices
            // as the blob version.
            Assert.Equal(new[] { 10 }, CameraTools.RemoveShotlineEx(lsBlob, 100, 5, true, -10, 10, 10));
            Assert.Equal(Enumerable.Range(0, 11), CameraTools.RemoveShotlineEx(lsBlob, 100, 5, false));
        }
    }
}
