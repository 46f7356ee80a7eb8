// Stand-in for Sapera Processing's CProOcrGray: a font of trained gray patterns, each with a label, read back by
// normalized cross-correlation.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DALSA.SaperaProcessing.CPro;

namespace DALSA.SaperaProcessing.CProOcr
{
    public class CProOcrGray
    {
        const float AcceptScore = 0.8f;  // lowest score a character is read with
        const int DefaultMaxChars = 64;
        const int DefaultEffortLevel = 5;

        class FontEntry
        {
            public string Label;
            public int Width, Height;
            public byte[] Pixels;
        }

        class Match
        {
            public int FontIndex;
            public Rectangle Box;
            public float Score;
        }

        List<FontEntry> mFont = new List<FontEntry>();
        List<Match> mResult = new List<Match>();

        public int MaxChars { get; set; } = DefaultMaxChars;
        public int EffortLevel { get; set; } = DefaultEffortLevel;

        public int FontNumEntries
        {
            get { return mFont.Count; }
        }

        public string get_FontLabel(int i)
        {
            return mFont[i].Label;
        }

        public CProImage GetFontImage(int i)
        {
            CProImage img = new CProImage();
            img.Take(mFont[i].Width, mFont[i].Height, CProData.FormatEnum.Format8Gray, (byte[])mFont[i].Pixels.Clone());
            return img;
        }

        public void ResetParameters(bool bResetFont)
        {
            MaxChars = DefaultMaxChars;
            EffortLevel = DefaultEffortLevel;
            if (bResetFont)
                mFont.Clear();
        }

        // img's Roi becomes one font entry
        public void Train(string sLabel, CProImage img)
        {
            CProImage imgRoi = new CProImage();
            imgRoi.Copy(img);
            mFont.Add(new FontEntry { Label = sLabel, Width = imgRoi.Width, Height = imgRoi.Height, Pixels = imgRoi.Pixels });
            imgRoi.Dispose();  // the entry keeps the pixels, unpinned
        }

        public void Read(CProImage img)
        {
            List<Match> lsFound = new List<Match>();
            CProRect roi = img.Roi;
            for (int f = 0; f < mFont.Count; f++)
            {
                FontEntry entry = mFont[f];
                for (int y = roi.y; y + entry.Height <= roi.y + roi.height; y++)
                {
                    for (int x = roi.x; x + entry.Width <= roi.x + roi.width; x++)
                    {
                        float fScore = Correlate(entry, img, x, y);
                        if (fScore >= AcceptScore)
                            lsFound.Add(new Match { FontIndex = f, Box = new Rectangle(x, y, entry.Width, entry.Height), Score = fScore });
                    }
                }
            }

            // best first, none overlapping one already taken, then left to right
            mResult = new List<Match>();
            foreach (Match match in lsFound.OrderByDescending(m => m.Score))
            {
                if (mResult.Count >= MaxChars)
                    break;
                if (!mResult.Any(m => m.Box.IntersectsWith(match.Box)))
                    mResult.Add(match);
            }

            mResult = mResult.OrderBy(m => m.Box.X).ToList();
        }

        // normalized cross-correlation of the entry with img at (x, y), below 0 counted as 0
        static float Correlate(FontEntry entry, CProImage img, int x, int y)
        {
            int iCount = entry.Width * entry.Height;
            double fSumA = 0, fSumB = 0, fSumAA = 0, fSumBB = 0, fSumAB = 0;
            for (int j = 0; j < entry.Height; j++)
            {
                for (int i = 0; i < entry.Width; i++)
                {
                    double a = entry.Pixels[j * entry.Width + i];
                    double b = img.Pixels[(y + j) * img.Width + x + i];
                    fSumA += a;
                    fSumB += b;
                    fSumAA += a * a;
                    fSumBB += b * b;
                    fSumAB += a * b;
                }
            }

            double fVar = (fSumAA - fSumA * fSumA / iCount) * (fSumBB - fSumB * fSumB / iCount);
            if (fVar <= 0)
                return 0;
            return (float)Math.Max((fSumAB - fSumA * fSumB / iCount) / Math.Sqrt(fVar), 0);
        }

        public int GetResultNumStrings()
        {
            return mResult.Count > 0 ? 1 : 0;
        }

        public string GetResultString(int iString)
        {
            return string.Concat(mResult.Select(m => mFont[m.FontIndex].Label));
        }

        public int GetResultNumChars(int iString)
        {
            return mResult.Count;
        }

        public int GetResultFontIndex(int iChar, int iString)
        {
            return mResult[iChar].FontIndex;
        }

        public CProRect GetResultBoundingBox(int iChar, int iString)
        {
            Rectangle box = mResult[iChar].Box;
            return new CProRect(box.X, box.Y, box.Width, box.Height);
        }

        public float GetResultScore(int iChar, int iString)
        {
            return mResult[iChar].Score;
        }

        // the settings, then the font
        public bool Save(string sFile)
        {
            return WriteFile(sFile, true);
        }

        public bool SaveFont(string sFile)
        {
            return WriteFile(sFile, false);
        }

        public bool Load(string sFile)
        {
            return ReadFile(sFile, true);
        }

        public bool LoadFont(string sFile)
        {
            return ReadFile(sFile, false);
        }

        bool WriteFile(string sFile, bool bSettings)
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(sFile)))
                {
                    if (bSettings)
                    {
                        writer.Write(MaxChars);
                        writer.Write(EffortLevel);
                    }

                    writer.Write(mFont.Count);
                    foreach (FontEntry entry in mFont)
                    {
                        writer.Write(entry.Label);
                        writer.Write(entry.Width);
                        writer.Write(entry.Height);
                        writer.Write(entry.Pixels);
                    }
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        bool ReadFile(string sFile, bool bSettings)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(sFile)))
                {
                    int iMaxChars = bSettings ? reader.ReadInt32() : MaxChars;
                    int iEffortLevel = bSettings ? reader.ReadInt32() : EffortLevel;
                    List<FontEntry> lsFont = new List<FontEntry>();
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        FontEntry entry = new FontEntry { Label = reader.ReadString(), Width = reader.ReadInt32(), Height = reader.ReadInt32() };
                        entry.Pixels = reader.ReadBytes(entry.Width * entry.Height);
                        lsFont.Add(entry);
                    }

                    MaxChars = iMaxChars;
                    EffortLevel = iEffortLevel;
                    mFont = lsFont;
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
