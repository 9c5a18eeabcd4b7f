/*
 * Puts hand-built rows straight into PredictionData.Output and checks what GetResults keeps. The
 * tests cover boxes turned into corner coordinates with the best class index, the suppression of
 * overlapping boxes, and the dropping of the less common side class while rings stay.
 */
using System.Linq;
using Tlsd.AI.SeamDetect;
using Xunit;

namespace Tlsd.AI.Tests
{
    public class PredictionDataTests
    {
        // Each row: cx, cy, w, h, objectness, scores of right, left, ring.
        private static PredictionData Rows(params float[][] rows)
        {
            return new PredictionData { Output = rows.SelectMany(r => r).ToArray() };
        }

        [Fact]
        public void KeepsRowsAboveThresholdsAsCornersWithBestClass()
        {
            var results = Rows(
                new float[] { 100, 50, 20, 10, 0.9f, 0.1f, 0.8f, 0.05f },
                new float[] { 300, 50, 20, 10, 0.001f, 0f, 1f, 0f },
                new float[] { 500, 50, 20, 10, 0.5f, 0f, 0.15f, 0f }).GetResults();

            var box = Assert.Single(results);
            // Only the first row may survive: the second has objectness 0.001 and the third has a
            // best class score of only 0.15. Corners are centre ± half size, so x runs 100 ± 10 to
            // give 90 and 110, y runs 50 ± 5 to give 45 and 55, and the class is 1 because left's
            // 0.8 is the highest score.
            Assert.Equal(new float[] { 90, 45, 110, 55, 1 }, box);
        }

        [Fact]
        public void NmsKeepsHigherScoreOfOverlappingBoxesAndSeparateBoxes()
        {
            var results = Rows(
                new float[] { 100, 100, 20, 20, 0.5f, 1f, 0f, 0f },
                new float[] { 102, 100, 20, 20, 0.9f, 1f, 0f, 0f },
                new float[] { 400, 100, 20, 20, 0.3f, 1f, 0f, 0f }).GetResults();

            Assert.Equal(2, results.Count);
            // The boxes at x 100 and 102 overlap by 18 × 20 = 360 out of a union of 440. Only the
            // one with objectness 0.9 survives, with corners 92 to 112. It comes first, ahead of
            // the lower-scored box at 400.
            Assert.Equal(new float[] { 92, 90, 112, 110, 0 }, results[0]);
            Assert.Equal(new float[] { 390, 90, 410, 110, 0 }, results[1]);
        }

        [Fact]
        public void MoreCommonSideWinsAndRingsStay()
        {
            var results = Rows(
                new float[] { 100, 100, 20, 20, 0.9f, 1f, 0f, 0f },
                new float[] { 200, 100, 20, 20, 0.9f, 1f, 0f, 0f },
                new float[] { 300, 100, 20, 20, 0.9f, 0f, 1f, 0f },
                new float[] { 400, 100, 20, 20, 0.9f, 0f, 0f, 1f }).GetResults();

            // Two right boxes outnumber the single left box, so the expected classes are the two
            // rights (0) and the ring (2).
            Assert.Equal(new float[] { 0, 0, 2 }, results.Select(r => r[4]).OrderBy(c => c));
        }
    }
}
