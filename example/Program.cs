// Finds the bright defects of an 8-bit gray BMP inside an elliptical mask and prints one line for each.
using System;
using System.Collections.Generic;
using DALSA.SaperaProcessing.CPro;
using TaldeRio;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: mono Example.exe IMAGE.bmp  (8-bit gray, at least 100 x 100)");
            return 1;
        }

        CProImage imgTest = CameraTools.FastLoadCProImage(args[0]);
        int iWidth = imgTest.Width, iHeight = imgTest.Height;
        // Ellipse filling the image. Flat width 0 limits the flat left edge to the centre row, and
        // mark rows -1..-1 match no row.
        MaskItem[] aMask = CameraTools.MakeMaskParamEx2(iWidth, iHeight, iWidth / 2, iHeight / 2, iWidth / 2, iHeight / 2,
                                                        0, -1, -1, 0);
        CProImage imgDelta = CameraTools.FloatImageToByteImage(CameraTools.MakeSNRImage(imgTest));
        // The whole image is one tile, so the same mask is both tile and global mask, with zero
        // offset.
        List<BlobInfoNew> lsBlob = CameraTools.DetectDefectNew(1, 0, 0, imgTest, imgTest, imgDelta,
                                                               new CProImage(), new CProImage(), aMask, aMask, 0, 0);
        foreach (BlobInfoNew blob in lsBlob)
            Console.WriteLine($"{blob.Index}: rect {blob.Rect.X},{blob.Rect.Y} {blob.Rect.Width}x{blob.Rect.Height}, area {blob.Area}, gray mean {blob.GrayMean:0.0}");
        return 0;
    }
}
