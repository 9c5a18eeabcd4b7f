/*
 * Receives the ONNX model's output tensors and turns the flat detection tensor into seam boxes.
 * GetResults reads each row as centre x, centre y, width, height, objectness and three class
 * scores. It keeps rows with enough confidence, converts them to corner boxes, and removes
 * overlaps by greedy non-maximum suppression using BoxIoU. It then keeps only boxes of the more
 * frequent of classes 0 and 1, plus every class 2 box.
 */
using Microsoft.ML.Data;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using Accord.Math;
using System;

namespace Tlsd.AI.SeamDetect
{
    public class PredictionData
    {
        [ColumnName("789")]
        [VectorType(1, 3, 240, 240, 8)]
        public float[] Grid240 { get; set; }

        /// <summary>
        /// Flat row-major tensor of 226800 rows of 8 values each: 5 box values plus one score per
        /// label.
        /// </summary>
        [ColumnName("output")]
        [VectorType(1, 226800, 8)]
        public float[] Output { get; set; }

        [ColumnName("1072")]
        [VectorType(1, 3, 120, 120, 8)]
        public float[] Grid120 { get; set; }

        [ColumnName("1355")]
        [VectorType(1, 3, 60, 60, 8)]
        public float[] Grid60 { get; set; }

        /// <summary>
        /// The position in this array is the class index, so 0 is right, 1 is left and 2 is ring.
        /// </summary>
        private readonly string[] labels = new string[] { "right", "left", "ring"};
        public List<float[]> GetResults(float scoreThreshold = 0.001f, float iouThreshold = 0.1f, float finalThreshold = 0.1f)
        {
            var clsColNum = labels.Length;
            var output = Output;
            var output2 = new float[output.Length / (clsColNum + 5), clsColNum + 5];
            // BlockCopy counts bytes, so the length is the float count times 4; 226800 times 8
            // floats fill a 226800 by 8 matrix.
            System.Buffer.BlockCopy(output, 0, output2, 0, output.Length * 4);
            var results = new List<float[]> { };
            for (int i = 0; i < output2.Rows(); i++)
            {
                //1、Filter out low score result
                if (output2[i, 4] > scoreThreshold)
                {
                    var clsScore = output2.GetRow(i).Skip(5).ToArray();
                    //2、Filter out boxes containing no seams
                    if (clsScore.Maximum() * output2[i, 4] > finalThreshold)
                    {
                        var x1 = output2[i, 0] - output2[i, 2] / 2;
                        var x2 = output2[i, 0] + output2[i, 2] / 2;
                        var y1 = output2[i, 1] - output2[i, 3] / 2;
                        var y2 = output2[i, 1] + output2[i, 3] / 2;
                        // Each kept box is [x1, y1, x2, y2, class index, score] in model input
                        // pixels.
                        results.Add(new float[] { x1, y1, x2, y2, clsScore.IndexOf(clsScore.Maximum()), clsScore.Maximum() * output2[i, 4] });
                    }
                }
            }
            //3、Use NMS to remove duplicate boxes,按得分排序
            var finalResults = new List<float[]> { };
            // Sorting by score, highest first, makes each pass below keep the best remaining box.
            results = results.OrderByDescending(x => x[5]).ToList();
            int count_zero = 0;
            int count_one = 0;
            for (int i = 0; i < results.Count; i++)
            {
                var res = results[i];
                if (res == null)
                {
                    continue;
                }
                
                    // Only the first five values are kept, so the score is dropped from returned
                    // boxes; nulling the slot marks the box as taken.
                    finalResults.Add(res.Take(5).ToArray());
                    results[i] = null;
                    // IoU is measured against every remaining box; nulled slots give NaN and are
                    // skipped, and any box above iouThreshold is suppressed.
                    var boxes = results.Select(bbox => bbox == null ? float.NaN : BoxIoU(res, bbox)).ToList();
                    for (int j = 0; j < boxes.Count; j++)
                    {
                        if (float.IsNaN(boxes[j]))
                        {
                            continue;
                        }
                        if (boxes[j] > iouThreshold)
                        {
                            results[j] = null;
                        }
                    }
            }
            
            //4、按目标框接缝类型计数
            foreach (var res in finalResults)
            {
                if (res[4] == 0)
                {
                    count_zero += 1;
                }
                else if (res[4] == 1)
                {
                    count_one += 1;
                }
            }
            //以数量最多的类作为筛选依据
            var classChoose = count_zero > count_one ? 0 : 1;
            for (int i = 0; i < finalResults.Count; i++)
            {
                if (finalResults[i][4] != classChoose && finalResults[i][4] != 2)
                {
                    finalResults.RemoveAt(i);
                    // Stepping i back after RemoveAt keeps the box that moved into this slot from
                    // being skipped.
                    i -= 1;
                }
            }
            return finalResults;
        }
        private static float box_area(float[] box)
        {
            return (box[2] - box[0]) * (box[3] - box[1]);
        }
        private static float BoxIoU(float[] box1, float[] box2)
        {
            var area1 = box_area(box1);
            var area2 = box_area(box2);
            var interLeft = Math.Max(box1[0], box2[0]);
            var interRight = Math.Min(box1[2], box2[2]);
            var width = Math.Max(0, interRight - interLeft);
            var interTop = Math.Max(box1[1], box2[1]);
            var interBottom = Math.Min(box1[3], box2[3]);
            var height = Math.Max(0, interBottom - interTop);
            var interArea = width * height;
            // Width and height clamp at 0, so disjoint boxes give 0; two 10 by 10 boxes offset by
            // 5 in x share 50, giving 50 / 150, about 0.33.
            return interArea / (area1 + area2 - interArea);
        }
    }
}
