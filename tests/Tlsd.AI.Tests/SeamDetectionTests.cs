/*
 * Runs SeamDetection.Predict end to end on synthetic scans that OpenCV writes into a new temp
 * folder, then reads back the text file Predict writes. The first test expects one line per dark
 * stripe, with or without a depth image, and each line's first field must be an x near that
 * stripe. The second test expects a null result and an empty file for a scan with no stripe.
 */
using System;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Tlsd.AI.SeamDetect;
using Xunit;

namespace Tlsd.AI.Tests
{
    public class SeamDetectionTests
    {
        // A light grey 2000x1000 scan, with dark vertical stripes 6 px wide at the given x.
        private static string WriteScan(string folder, params int[] stripes)
        {
            using (var scan = new Mat(1000, 2000, MatType.CV_8UC1, new Scalar(200)))
            {
                foreach (var x in stripes)
                {
                    // In OpenCV a negative thickness fills the rectangle, so each stripe is a
                    // solid band from x to x + 5 across the full height.
                    Cv2.Rectangle(scan, new Rect(x, 0, 6, 1000), new Scalar(30), -1);
                }
                var path = Path.Combine(folder, "scan.tiff");
                Cv2.ImWrite(path, scan);
                return path;
            }
        }

        private static string NewFolder()
        {
            // A GUID in the name gives each test run its own folder, so the fixed file names
            // scan.tiff and scan_output.txt never meet files from another run.
            var folder = Path.Combine(Path.GetTempPath(), "tlsd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WritesOneLinePerStripe(bool withDepth)
        {
            var folder = NewFolder();
            var scanPath = WriteScan(folder, 500, 1400);
            // In the false case Predict gets an empty path instead of a depth file.
            var depthPath = string.Empty;
            if (withDepth)
            {
                depthPath = Path.Combine(folder, "depth.jpg");
                using (var depth = new Mat(1000, 2000, MatType.CV_8UC1, new Scalar(180)))
                {
                    Cv2.ImWrite(depthPath, depth);
                }
            }
            var outputTxtFile = Path.Combine(folder, "scan_output.txt");

            var results = SeamDetection.Predict(scanPath, depthPath, outputTxtFile);

            Assert.NotEmpty(results);
            var xs = File.ReadAllLines(outputTxtFile).Select(l => float.Parse(l.Split(' ')[0])).ToArray();
            Assert.Equal(2, xs.Length);
            // The stripe at 500 covers x 500 to 505, with its centre near 503, and 495 to 511
            // allows 8 px either side of that. The stripe at 1400 gets the same margin around
            // 1403.
            Assert.InRange(xs[0], 495, 511);
            Assert.InRange(xs[1], 1395, 1411);
        }

        [Fact]
        public void ScanWithoutStripeGivesEmptyFileAndNull()
        {
            var folder = NewFolder();
            var outputTxtFile = Path.Combine(folder, "scan_output.txt");

            var results = SeamDetection.Predict(WriteScan(folder), string.Empty, outputTxtFile);

            Assert.Null(results);
            // FileInfo.Length throws when the file is missing, so this also checks that Predict
            // created the file.
            Assert.Equal(0, new FileInfo(outputTxtFile).Length);
        }
    }
}
