/*
 * Runs seam detection on one scan. It takes an intensity image and a depth image from the command
 * line, or uses built-in defaults, and writes the detection text file beside the intensity image.
 */
using System;
using System.IO;
using Tlsd.AI.SeamDetect;

namespace Tlsd.AI
{
    class Program
    {
        static void Main(string[] args)
        {
            string IntensityImagePath = args.Length > 0 ? args[0] : "D:\\TLSD\\data\\示例线路高速扫描\\scan\\scan_preview_0009\\scan_preview_0009.tiff";
            string DepthImagePath = args.Length > 1 ? args[1] : "D:\\TLSD\\data\\示例线路高速扫描\\scan\\scan_preview_0009\\scan_preview_0009_bolt.jpg";
            string outputImagePath = Path.Combine(Path.GetDirectoryName(IntensityImagePath) ?? throw new InvalidOperationException(), Path.GetFileNameWithoutExtension(IntensityImagePath) + "_output"  +".png");
            // The text file is named after the intensity image with an "_output" suffix. A null
            // directory name throws InvalidOperationException.
            string outputTxtFile = Path.Combine(Path.GetDirectoryName(IntensityImagePath) ?? throw new InvalidOperationException(), Path.GetFileNameWithoutExtension(IntensityImagePath) + "_output" + ".txt");

            var results = SeamDetection.Predict(IntensityImagePath, DepthImagePath, outputTxtFile);
           
        }
    }
}
