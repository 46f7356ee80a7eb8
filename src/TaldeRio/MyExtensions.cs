using System;
using System.Drawing;
using DALSA.SaperaProcessing.CPro;

namespace TaldeRio
{
    public static class MyExtensions
    {
        // wrapper functions to access Bitmap.Tag
        public static void SetBitmapTagInfo(this Bitmap bmp, int iRow, int iCol)
        {
            // Packs row and column into one int, so iCol must stay within 0..99. Example: row 3,
            // column 7 gives 307.
            bmp.Tag = iRow * 100 + iCol;
        }

        public static void GetBitmapTagInfo(this Bitmap bmp, ref int iRow, ref int iCol)
        {
            // Throws if Tag is null or not an int, so SetBitmapTagInfo must have been called
            // first.
            int iTmpTag = (int)bmp.Tag;
            iRow = iTmpTag / 100;
            iCol = iTmpTag % 100;
        }
    }

    /// <summary>
    /// Groups an image with the indices used to place it for display.
    /// </summary>
    public class ImageInfo
    {
        public CProImage Img;       // corrected image
        public int Direction;       // edge direction
        public int RunID;           // for Fast Run Finder
        public int Index;           // for 2D array reshape

        // for displaying bitmap
        public int Row;
        public int Col;
    }
}
