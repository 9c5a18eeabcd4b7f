/*
 * Detects seams in a scan and writes their x positions to a text file. Predict builds a
 * letterboxed 1920 by 1920 three-channel image with GetProcessedMat, runs it through a pipeline
 * that LoadModel fits on each call, and lets PredictionData.GetResults pick the boxes. PostProcess
 * maps the boxes back to original image pixels and snaps their left and right edges to shared x
 * values found by ClusterOneDimension. Predict then writes each distinct x with the bottom edge of
 * a box starting there, or -1. The padding and scale from GetProcessedMat must reach PostProcess
 * unchanged for coordinates to line up.
 */
using Accord.Math;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using Microsoft.ML;
using OpenCvSharp;
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using MathNet.Numerics;
using Microsoft.ML.Data;

namespace Tlsd.AI.SeamDetect
{
    public static class SeamDetection
    {
        private static readonly MLContext _mlContext = new MLContext();
        /// <summary>
        /// The model is looked up under Resources/AI beside the running program, not under the
        /// working directory.
        /// </summary>
        private static readonly string ModelLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AI", "SeamDetect.AI");

        public static List<float[]> Predict(string intensityImagePath, string depthImagePath, string outputTxtFile)
        {
            int top, left, imageWidth, imageHeight;
            double scale;
            // top, left and scale describe the letterbox and are needed later to undo it;
            // imageWidth bounds the x values written out.
            using var img = GetProcessedMat(intensityImagePath, depthImagePath, out top, out left, out imageWidth, out imageHeight, out scale, 1920);
            // A new prediction engine and a refitted pipeline are created on every call, and both
            // are disposed, with the ONNX session, when the call returns.
            var model = LoadModel(ModelLocation);
            using var modelDisposer = model as IDisposable;
            using var predictionEngine = _mlContext.Model.CreatePredictionEngine<ImageData, PredictionData>(model);
            var result = predictionEngine.Predict(new ImageData { Image = img });
            var results = result.GetResults();
            //1、检测出的接缝为空，删除文件并创建空文件
            if (results.Count == 0)
            {
                // No detections leave an empty text file, replacing any earlier one, and return
                // null rather than an empty list.
                File.Create(outputTxtFile).Close();
                return null;
            }
            //2、对框的结果进行矫正并一维聚类，最后统一上下两个框的x1,y1
            PostProcess(results, top, left, scale);

            //3、保存结果txt文件

            List<float> xList = new List<float>();
            // Both the left and right edges of every box are candidate column positions.
            foreach (var res in results)
            {
                xList.Add(res[0]);
                xList.Add(res[2]);
            }

            var colrowList = new List<float[]>();

            for (int i = 0; i < xList.Count; i++)
            {
                // Edges that fall outside the original image width after mapping are dropped.
                if (xList[i] > imageWidth || xList[i] < 0)
                {
                    continue;
                }
                bool flag = false;
                foreach (var res in results)
                {
                    // An x equal to some box's left edge is paired with that box's bottom y2, and
                    // an x that is only a right edge gets -1. Exact float equality works because
                    // PostProcess copies cluster centres into the edges.
                    if (xList[i] == res[0])
                    {
                        colrowList.Add(new float[] { xList[i], res[3] });
                        flag = true;
                        break;
                    }
                }
                if (!flag)
                {
                    colrowList.Add(new float[] { xList[i], -1 });
                }
            }
                
            colrowList = colrowList.OrderBy(x => x[0]).ToList();
            // Keeps the first entry for each x; duplicates carry the same pair anyway, because the
            // y value depends only on x.
            colrowList = colrowList.Where((x, i) => colrowList.FindIndex(z => z[0] == x[0]) == i).ToList();
            FileStream fs = new FileStream(outputTxtFile, FileMode.Create);
            StreamWriter sw = new StreamWriter(fs);
            for (int i = 0; i < colrowList.Count; i++)
            {
                // Each line is x and y with two decimals, such as "1234.50 876.00", formatted with
                // the current culture's decimal separator.
                sw.WriteLine(colrowList[i][0].ToString("f2") + " " + colrowList[i][1].ToString("f2"));
            }
            sw.Flush();
            sw.Close();
            fs.Close();
            return results;
        }

        /// <summary>
        /// 单自变量聚类算法
        /// </summary>
        /// <param name="data"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        private static List<float> ClusterOneDimension(List<float> data, double epsilon)
        {
            // Greedy clustering of sorted values. Each cluster starts at the smallest remaining
            // value and takes following values closer than epsilon to that start, not to the last
            // member, and its mean is the centre. With epsilon 50, the values 100, 140, 149 and
            // 160 give centres 129.67 and 160.
            List<float> clusterCenterList = new List<float>();
            // tempData is the caller's list, so the input is sorted and emptied in place.
            var tempData = data;
            while (tempData.Count != 0)
            {
                tempData.Sort();
                var eqlv_data_list = new List<float> { };
                eqlv_data_list.Add(tempData[0]);
                float clusterStart = tempData[0];
                tempData.RemoveAt(0);
                for (int i = 0; i < tempData.Count; i++)
                {
                    if (Math.Abs(clusterStart - tempData[i]) < epsilon)
                    {
                        eqlv_data_list.Add(tempData[i]);
                        tempData.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        // The values are sorted, so the first one too far away ends the cluster.
                        break;
                    }
                }
                clusterCenterList.Add(Convert.ToSingle(eqlv_data_list.Mean()));
            }
            return clusterCenterList;
        }

        /// <summary>
        /// 获取处理后的Mat对象，将灰度图拼接为RGB 并进行resize，输出在框内
        /// </summary>
        /// <param name="intensityImagePath"></param>
        /// <param name="depthImagePath"></param>
        /// <param name="top"></param>
        /// <param name="left"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        /// <param name="scale"></param>
        /// <param name="outputImageSize"></param>
        /// <returns></returns>
        private static MLImage GetProcessedMat(string intensityImagePath, string depthImagePath, out int top, out int left,
            out int imageWidth, out int imageHeight, out double scale, int outputImageSize = 1920)
        {
            // ResourcesTracker disposes the Mats created through it when the block ends; the
            // returned MLImage is built from encoded bytes, so it does not depend on them.
            using (ResourcesTracker tracker = new ResourcesTracker())
            {
                var intImg = tracker.T(new Mat(intensityImagePath, ImreadModes.Grayscale));
                imageHeight = intImg.Rows;
                imageWidth = intImg.Cols;
                Mat[] mashArray;
                // An empty depth path fills all three channels with the intensity image; otherwise
                // the depth image is the third channel and must match the intensity image's size
                // for Merge.
                if (depthImagePath != string.Empty)
                {
                    var depImg = tracker.T(new Mat(depthImagePath, ImreadModes.Grayscale));
                    mashArray = new Mat[3] { intImg, intImg, depImg };
                }
                else
                {
                    mashArray = new Mat[3] { intImg, intImg, intImg };
                }
                var RgbMat = tracker.T(new Mat(new OpenCvSharp.Size(imageWidth, imageHeight), MatType.CV_8UC3));
                Cv2.Merge(mashArray, RgbMat);
                var resizedMat = tracker.NewMat();
                double longSide = RgbMat.Rows > RgbMat.Cols ? RgbMat.Rows : RgbMat.Cols;
                // scale fits the long side to outputImageSize; a 4000 by 2000 image gets scale
                // 0.48 and becomes 1920 by 960.
                scale = outputImageSize / longSide;
                Cv2.Resize(RgbMat, resizedMat, new OpenCvSharp.Size(Math.Round(RgbMat.Cols * scale), Math.Round(RgbMat.Rows * scale)), interpolation: InterpolationFlags.Area);
                // The padding centres the resized image; for 1920 by 960, top and bottom are 480
                // each and left and right are 0. Bottom and right take any rounding remainder so
                // the result is exactly square.
                top = (int)Math.Round((outputImageSize - imageHeight * scale) / 2);
                var bottom = outputImageSize - resizedMat.Rows - top;
                left = (int)Math.Round((outputImageSize - imageWidth * scale) / 2);
                var right = outputImageSize - resizedMat.Cols - left;
                var img = tracker.NewMat();
                Cv2.CopyMakeBorder(resizedMat, img, top, bottom, left, right, BorderTypes.Constant, new Scalar(114, 114, 114));
                // Encoding to BMP and decoding as an MLImage hands the pixels to ML.NET.
                return MLImage.CreateFromStream(new MemoryStream(img.ToBytes(".bmp")));
            }
        }

        /// <summary>
        /// 加载AIModel，返回ITransformer
        /// </summary>
        /// <param name="modelLocation"></param>
        /// <returns></returns>
        private static ITransformer LoadModel(string modelLocation)
        {
            if (!File.Exists(modelLocation))
            {
                throw new Exception("AI模型文件不存在");
            }
            // RGB pixels scaled to the range 0 to 1 feed the model as a 1 by 3 by 1920 by 1920
            // tensor; the output names must match PredictionData's column names.
            var pipeline = _mlContext.Transforms.ExtractPixels(outputColumnName: "images", inputColumnName: "bitmap", colorsToExtract: Microsoft.ML.Transforms.Image.ImagePixelExtractingEstimator.ColorBits.Rgb, scaleImage: 1f / 255f)
            .Append(_mlContext.Transforms.ApplyOnnxModel(
                outputColumnNames: new[] { "output", "789", "1072", "1355"},
                inputColumnNames: new[] { "images" },
                modelFile: modelLocation,
                shapeDictionary: new Dictionary<string, int[]>() {
                        { "images", new[] { 1, 3, 1920, 1920 } },
                        { "output", new[] { 1, 226800, 8 } },
                        { "789", new[] { 1, 3, 240, 240, 8 } },
                        { "1072", new[] { 1, 3, 120, 120, 8 } },
                        { "1355", new[] { 1, 3, 60, 60, 8 } }
                }, recursionLimit: 100));
            var data = _mlContext.Data.LoadFromEnumerable(new List<ImageData>());
            // Fitting on an empty list only builds the transformer, because neither step learns
            // from data.
            return pipeline.Fit(data);
        }

        private static void PostProcess(List<float[]> data, int top, int left, double scale)
        {
            foreach (var res in data)
            {
                // Undoing the letterbox subtracts the padding, then divides by scale; with top 480
                // and scale 0.48, y 960 maps to (960 - 480) / 0.48 = 1000.
                res[0] -= left;
                res[2] -= left;
                res[1] -= top;
                res[3] -= top;
                for (int i = 0; i < 4; i++)
                {
                    res[i] = Convert.ToSingle(res[i] / scale);
                }
            }

            List<float> xList = new List<float>();
            foreach (var res in data)
            {
                xList.Add(res[0]);
                xList.Add(res[2]);
            }
            // Edges within 50 original pixels of a cluster's first value merge into one x, so
            // neighbouring boxes share column lines.
            xList = ClusterOneDimension(xList, 50);
            
            foreach (var res in data)
            {
                double minDist1 = double.MaxValue;
                double minDist2 = double.MaxValue;
                float x1 = res[0];
                float x2 = res[2];
                // Each edge snaps to its nearest centre, and the strict comparison keeps the first
                // centre on a tie. xList comes from these same edges, so it is not empty while
                // data has boxes.
                for (int i = 0; i < xList.Count; i++)
                {
                    if (Math.Abs(res[0] - xList[i]) < minDist1)
                    {
                        minDist1 = Math.Abs(res[0] - xList[i]);
                        x1 = xList[i];
                    }
                }
                for (int i = 0; i < xList.Count; i++)
                {
                    if (Math.Abs(res[2] - xList[i]) < minDist2)
                    {
                        minDist2 = Math.Abs(res[2] - xList[i]);
                        x2 = xList[i];
                    }
                }
                res[0] = x1;
                res[2] = x2;
            }
        }
    }
}
