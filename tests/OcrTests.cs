/*
 * Trains the CyretixOcr reader on three 6 x 8 glyphs drawn into a synthetic bitmap and checks
 * reading, the per-character result lists, parameters, Reset, saving and loading of training and
 * font, font info, and the border helpers. Text draws each character into its own 12-pixel cell,
 * and Cell gives the rectangle around that character, so the training rectangles and the expected
 * result boxes come from one layout. CyretixOcr.Instance is shared across tests, so the test that
 * trains it resets it in a finally block; the other tests use fresh instances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DALSA.SaperaProcessing.CPro;
using Xunit;
using static TaldeRio.Tests.TestImages;

namespace TaldeRio.Tests
{
    public class OcrTests
    {
        static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            ['I'] = new[] { "..##..", "..##..", "..##..", "..##..", "..##..", "..##..", "..##..", "..##.." },
            ['X'] = new[] { "#....#", ".#..#.", "..##..", "..##..", "..##..", "..##..", ".#..#.", "#....#" },
            ['O'] = new[] { "######", "#....#", "#....#", "#....#", "#....#", "#....#", "#....#", "######" }
        };

        // 10 x 12 cell k: the 6 x 8 glyph with a margin of 2
        static Rectangle Cell(int k)
        {
            // The glyph takes x 4..9 of its cell and y 2..9, so the 10 x 12 rectangle leaves two
            // pixels on each side.
            return new Rectangle(2 + 12 * k, 0, 10, 12);
        }

        // bright glyphs on a dark background, one a cell
        static Bitmap Text(string sText)
        {
            // The width is rounded down to a multiple of 4: "IXO" gives 41 → 40, and the last cell
            // still ends at x 36.
            return Bitmap((sText.Length * 12 + 5) / 4 * 4, 12, (x, y) =>
            {
                // k is the cell, i the glyph column after the cell start at 2 and the margin of 2,
                // and j the glyph row.
                int k = (x - 2) / 12, i = (x - 2) % 12 - 2, j = y - 2;
                // The x >= 2 check is needed because (x − 2) / 12 truncates to 0 for x = 0 and 1.
                bool bInside = x >= 2 && k < sText.Length && i >= 0 && i < 6 && j >= 0 && j < 8;
                return bInside && Glyphs[sText[k]][j][i] == '#' ? 200 : 20;
            });
        }

        static CyretixOcr Trained(CyretixOcr ocr)
        {
            Assert.True(ocr.Train(Text("IXO"), new List<string> { "I", "X", "O" }, Enumerable.Range(0, 3).Select(Cell).ToList()));
            return ocr;
        }

        [Fact]
        public void InstanceIsOneObject()
        {
            Assert.Same(CyretixOcr.Instance, CyretixOcr.Instance);
        }

        [Fact]
        public void TrainedCharactersAreReadLeftToRight()
        {
            CyretixOcr ocr = CyretixOcr.Instance;
            ocr.Reset();
            try
            {
                Trained(ocr);
                Assert.Equal("OIXI", ocr.Read(Text("OIXI"), Rectangle.Empty));
                Assert.Equal(4, ocr.GetResult(out List<int> lsIndex, out List<string> lsLabel, out List<Rectangle> lsBox, out List<float> lsScore));
                // Indices follow the training order I = 0, X = 1, O = 2.
                Assert.Equal(new[] { 2, 0, 1, 0 }, lsIndex);
                Assert.Equal(new[] { "O", "I", "X", "I" }, lsLabel);
                Assert.Equal(Enumerable.Range(0, 4).Select(Cell), lsBox);
                Assert.All(lsScore, fScore => Assert.Equal(1, fScore, 3));

                // x 12..37 covers cells 1 and 2 (14..23 and 26..35) fully, so only "IX" is read.
                Assert.Equal("IX", ocr.Read(Text("OIXI"), new Rectangle(12, 0, 26, 12)));
                // Two labels for one rectangle are refused.
                Assert.False(ocr.Train(Text("IXO"), new List<string> { "I", "X" }, new List<Rectangle> { Cell(0) }));

                ocr.SetParameter("MaxChars", 2);
                Assert.Equal(2, ocr.Read(Text("OIXI"), Rectangle.Empty).Length);
            }
            finally
            {
                ocr.Reset();
            }

            // After Reset the shared instance reads nothing, like a new, untrained one.
            Assert.Equal("", ocr.Read(Text("OIXI"), Rectangle.Empty));
            Assert.Equal("", new CyretixOcr().Read(Text("OIXI"), Rectangle.Empty));
        }

        [Fact]
        public void ResetForgetsTheFontOnlyWhenAsked()
        {
            CyretixOcr ocr = Trained(new CyretixOcr());
            ocr.SetParameter("MaxChars", 1);
            ocr.Reset(false);
            // Reset(false) keeps the font but undoes MaxChars 1, so both characters are read.
            Assert.Equal("XO", ocr.Read(Text("XO"), Rectangle.Empty));
            ocr.Reset(true);
            Assert.Equal("", ocr.Read(Text("XO"), Rectangle.Empty));
        }

        [Fact]
        public void TrainingAndFontSaveAndLoad()
        {
            string sFile = TempPath(".ocr"), sFontFile = TempPath(".font");
            // An untrained reader has nothing to save.
            Assert.False(new CyretixOcr().Save(sFile));
            CyretixOcr ocr = Trained(new CyretixOcr());
            ocr.SetParameter("MaxChars", 3);
            Assert.True(ocr.Save(sFile));
            Assert.True(ocr.Save(sFontFile, true));

            CyretixOcr ocrLoaded = new CyretixOcr();
            Assert.True(ocrLoaded.Load(sFile));
            // MaxChars 3 came back with the training: the best three, I first as it was trained first
            Assert.Equal("XIX", ocrLoaded.Read(Text("XIOX"), Rectangle.Empty));
            ocrLoaded = new CyretixOcr();
            Assert.True(ocrLoaded.Load(sFontFile, true));
            // The font file brings back the characters without MaxChars, so all four are read.
            Assert.Equal("XIOX", ocrLoaded.Read(Text("XIOX"), Rectangle.Empty));

            File.Delete(sFile);
            File.Delete(sFontFile);
            Assert.False(new CyretixOcr().Load(sFile));
            Assert.False(new CyretixOcr().Load(sFontFile, true));
        }

        [Fact]
        public void FontInfoListsTheTrainedCharacters()
        {
            Assert.Null(new CyretixOcr().GetFontInfo());
            CyretixOcr ocr = Trained(new CyretixOcr());
            ocr.SetParameter("EffortLevel", 3);
            Dictionary<string, object> dicInfo = ocr.GetFontInfo();
            Assert.Equal(3, dicInfo["FontNum"]);
            Assert.Equal(new[] { "I", "X", "O" }, (List<string>)dicInfo["LabelList"]);
            Assert.Equal(3, dicInfo["EffortLevel"]);
            Assert.IsType<int>(dicInfo["MaxChars"]);
            List<Bitmap> lsBmp = (List<Bitmap>)dicInfo["ImageList"];
            // Image 1 is X's cell: 10 x 12, with its glyph starting at cell pixel (2, 2), a '#' at
            // 200, followed by a '.' at 20.
            Assert.Equal(new[] { 10, 12, 200, 20 }, new[] { lsBmp[1].Width, lsBmp[1].Height, lsBmp[1].GetPixel(2, 2).R, lsBmp[1].GetPixel(3, 2).R });
        }

        [Fact]
        public void AdjustCharBorderTightensTheRectangle()
        {
            Rectangle rect = new Rectangle(4, 4, 32, 32);
            CyretixOcr.AdjustCharBorder(Bitmap(40, 40, Spots(20, 200, new Rectangle(12, 10, 10, 14))), ref rect);
            Assert.Equal(new Rectangle(12, 10, 10, 14), rect);
            // no character inside: the rectangle stays
            rect = new Rectangle(4, 4, 32, 32);
            CyretixOcr.AdjustCharBorder(Bitmap(40, 40, (x, y) => 20), ref rect);
            Assert.Equal(new Rectangle(4, 4, 32, 32), rect);

            CProVector vecRows = new CProVector(), vecCols = new CProVector();
            new CProBasic().Projection(Gray(8, 4, (x, y) => x == 2 || x == 5 ? 20 : 0), vecRows, vecCols, CProBasic.ProjectionOutput.Sum);
            // Columns 2 and 5 sum to 4·20 = 80, above 10, which gives borders 2 and 5.
            CyretixOcr.GetCProVectorBorder(vecCols, 10, out int iLeft, out int iRight);
            Assert.Equal(new[] { 2, 5 }, new[] { iLeft, iRight });
            CyretixOcr.GetCProVectorBorder(vecCols, 100, out iLeft, out iRight);
            // When no column passes 100, left comes back as the width 8 and right as −1.
            Assert.Equal(new[] { 8, -1 }, new[] { iLeft, iRight });
        }
    }
}
