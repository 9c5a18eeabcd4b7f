/*
 * Holds one 1920 by 1920 input image under the pipeline's bitmap column.
 */
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.Image;

namespace Tlsd.AI.SeamDetect
{
    public class ImageData
    {
        [ColumnName("bitmap")]
        [ImageType(1920, 1920)]
        public MLImage Image { get; set; }
    }
}
