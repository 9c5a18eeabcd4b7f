// Stand-in for the Accord.Math package, which NuGet doesn't serve here: only the three
// array extension methods that PredictionData.GetResults calls.
using System;

namespace Accord.Math
{
    public static class Matrix
    {
        /// <summary>
        /// The number of rows.
        /// </summary>
        public static int Rows<T>(this T[,] matrix)
        {
            return matrix.GetLength(0);
        }

        /// <summary>
        /// A copy of row index.
        /// </summary>
        public static T[] GetRow<T>(this T[,] matrix, int index)
        {
            var row = new T[matrix.GetLength(1)];
            for (int j = 0; j < row.Length; j++)
            {
                row[j] = matrix[index, j];
            }
            return row;
        }

        /// <summary>
        /// The first index of value, or -1.
        /// </summary>
        public static int IndexOf<T>(this T[] array, T value)
        {
            return Array.IndexOf(array, value);
        }
    }
}
