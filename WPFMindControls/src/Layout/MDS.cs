/*
 * Computes 2-D positions whose pairwise distances come close to a given distance matrix, using
 * classical scaling. layout reads n from the matrix, and FiniteDistances builds a symmetric,
 * finite copy of it. Coordinates squares and double-centres that copy, passes the result to
 * Jacobi, and scales the eigenvectors of the largest eigenvalues by the square roots of those
 * eigenvalues to get the coordinates. The three fields are set once in the constructor and only
 * read afterwards.
 */
using System;
using System.Windows;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 经典多维标度（Torgerson MDS）：由两两距离求出点的坐标，使点间距离尽量接近给定距离
    /// </summary>
    public class MDS
    {
        /// <summary>
        /// Indexed [i, j] for i and j below n, so it must be at least n by n; NaN, infinite and
        /// negative entries all count as unreachable.
        /// </summary>
        private readonly double[,] distances;
        private readonly int linkDistance;
        private readonly int dimensions;

        /// <param name="weights">两两之间的目标距离（对称）</param>
        /// <param name="linkDistance">一条边的长度，不可达（无穷大）的距离按最远距离再加一条边处理</param>
        /// <param name="dimensions">坐标维数，layout 取前两维</param>
        public MDS(double[,] weights, int linkDistance, int dimensions)
        {
            this.distances = weights;
            this.linkDistance = linkDistance;
            this.dimensions = dimensions;
        }

        /// <summary>
        /// 计算坐标，点的重心在原点
        /// </summary>
        public Point[] layout()
        {
            int n = distances.Rows();
            Point[] points = new Point[n];
            // With fewer than two points there is nothing to scale: the array holds default points
            // at (0, 0), or is empty when n is 0.
            if (n < 2)
                return points;

            double[][] coordinates = Coordinates(n);
            for (int i = 0; i < n; i++)
            {
                // Missing dimensions give 0, so dimensions = 1 puts every point on the x axis and
                // dimensions = 0 puts every point at the origin.
                double x = dimensions > 0 ? coordinates[0][i] : 0;
                double y = dimensions > 1 ? coordinates[1][i] : 0;
                points[i] = new Point(x, y);
            }
            return points;
        }

        /// <summary>
        /// Example with two points 2 apart: the centred matrix is [[1, -1], [-1, 1]], Jacobi
        /// returns eigenvalue 2 with eigenvector (1/√2, -1/√2), and scaling by √2 gives x = 1 and x
        /// = -1, which are 2 apart.
        /// </summary>
        private double[][] Coordinates(int n)
        {
            // 距离平方矩阵，双中心化：B = -1/2 (D² - 行均值 - 列均值 + 总均值)
            MLMatrix squared = new MLMatrix(FiniteDistances(n));
            squared.pow(squared.MMatrix, 2);
            double[] rowMean = squared.meanby(true);
            double[] columnMean = squared.meanby(false);
            double totalMean = squared.meanbyTotal();
            squared.SubColumnVector(rowMean);
            squared.SubRowVector(columnMean);
            squared.Add(totalMean);
            double[,] b = squared.mul(squared.MMatrix, -0.5);

            double[] eigenValues;
            double[,] eigenVectors;
            Jacobi(b, n, out eigenValues, out eigenVectors);

            // 取最大的几个特征值，坐标 = 特征向量 × 特征值的平方根
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
                order[i] = i;
            // Sorts the indices by eigenvalue, largest first; the comparison swaps its arguments
            // to get descending order, and equal eigenvalues may come out in either order.
            Array.Sort(order, (a, c) => eigenValues[c].CompareTo(eigenValues[a]));

            double[][] result = new double[dimensions][];
            for (int d = 0; d < dimensions; d++)
            {
                result[d] = new double[n];
                // When more dimensions are requested than there are points, the extra rows stay
                // all zero.
                if (d >= n)
                    continue;
                int k = order[d];
                // A negative eigenvalue gets scale 0, so no square root of a negative number is
                // taken and that axis collapses to 0.
                double scale = eigenValues[k] > 0 ? Math.Sqrt(eigenValues[k]) : 0;
                for (int i = 0; i < n; i++)
                {
                    result[d][i] = eigenVectors[i, k] * scale;
                }
            }
            return result;
        }

        /// <summary>
        /// 对称化并把不可达的距离换成有限值
        /// </summary>
        private double[,] FiniteDistances(int n)
        {
            // max starts at 0, so when no entry is finite, unreachable pairs end up exactly
            // linkDistance apart.
            double max = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (IsFinite(distances[i, j]))
                        max = Math.Max(max, distances[i, j]);

            // Example: finite distances up to 3 with linkDistance 1 give unreachable = 4.
            double unreachable = max + linkDistance;
            double[,] result = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    double a = IsFinite(distances[i, j]) ? distances[i, j] : unreachable;
                    double c = IsFinite(distances[j, i]) ? distances[j, i] : unreachable;
                    // Averaging both directions makes the matrix symmetric, as Jacobi needs; e.g.
                    // d[0,1] = 2 and d[1,0] infinite with unreachable 3 give 2.5 both ways, and
                    // the diagonal is forced to 0.
                    result[i, j] = i == j ? 0 : (a + c) / 2;
                }
            }
            return result;
        }

        private static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }

        /// <summary>
        /// 对称矩阵的循环 Jacobi 旋转，求全部特征值及（按列存放的）特征向量
        /// </summary>
        private static void Jacobi(double[,] matrix, int n, out double[] values, out double[,] vectors)
        {
            double[,] a = matrix.Copy();
            // vectors starts as the identity and receives every rotation, so at the end its
            // columns are the eigenvectors, matching the diagonal entries read into values.
            vectors = new double[n, n];
            for (int i = 0; i < n; i++)
                vectors[i, i] = 1;

            for (int sweep = 0; sweep < 100; sweep++)
            {
                double offDiagonal = 0;
                for (int p = 0; p < n; p++)
                    for (int q = p + 1; q < n; q++)
                        offDiagonal += a[p, q] * a[p, q];
                // Stops once the sum of squared off-diagonal entries falls below 1e-18, or after
                // 100 sweeps, whichever comes first.
                if (offDiagonal < 1e-18)
                    break;

                for (int p = 0; p < n - 1; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        // Skips pairs that are already zero; this also keeps the division in theta
                        // from dividing by zero.
                        if (Math.Abs(a[p, q]) < 1e-300)
                            continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        // Math.Sign(0) is 0, which would make t 0 and skip the rotation; equal
                        // diagonal entries need a 45° rotation, so t is set to 1.
                        if (theta == 0)
                            t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1);
                        double s = t * c;
                        // The column pass and then the row pass apply the rotation on both sides,
                        // which zeroes a[p, q]; applying the same column rotation to vectors keeps
                        // it equal to the product of all rotations so far.
                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k, p];
                            double akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p, k];
                            double aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = vectors[k, p];
                            double vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq;
                            vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
                }
            }

            values = new double[n];
            for (int i = 0; i < n; i++)
                values[i] = a[i, i];
        }
    }
}
