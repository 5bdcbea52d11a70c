/*
 * Computes node positions and subtree wedges for a radial mind-map layout, and supplies the
 * geometry and array helpers that work relies on. LayoutPostionUtil holds per-node layout state,
 * and NodeSector reads and writes it through each node's LayoutPosiUtil. LayoutNodeAndSubnodes
 * walks the tree top-down and places each child to the right of its parent; when bTreeCircle is
 * set and the parent is not the map's root, it also pushes the child onto a circle around the
 * parent's center. SectorNodeAndSubnodes then walks the tree again, reading Location and
 * TotalNeedsSize to record each child's angle and wedge, so it must run after those values exist.
 * MathUtils, Matrix and MLMatrix give vector, point, rect and array operations, and NodeDebug
 * formats diagnostic text and draws marker shapes on a DrawingContext.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using WPFMindControls.Node;
using WPFMindControls.Map;
using System.Reflection;
using System.Windows.Media;

namespace WPFMindControls.Layout
{
    /// <summary>
    /// 每个节点子节点的View 位置
    /// </summary>
    public class LayoutPostionUtil
    {
        /// <summary>
        /// 总的需要的大小
        /// </summary>
        public Size TotalNeedsSize { get; set; }
        /// <summary>
        /// 左侧节点总的需要的大小
        /// </summary>
        public Size LeftNeedsSize { get; set; }
        /// <summary>
        /// /右侧节点总的需要的大小
        /// </summary>
        public Size RightNeedsSize { get; set; }

        /// <summary>
        /// 子节点总的需要的大小
        /// </summary>
        public Size SubNeedsSize { get; set; }

        /// <summary>
        /// 右侧节点的需要的默认位置
        /// </summary>
        public Point DefaultPosition { get; set; }
        /// <summary>
        /// 右侧节点的需要的真实的位置
        /// </summary>
        public Point RealPosition { get; set; }
        /// <summary>
        /// 左侧边
        /// </summary>
        internal LayoutBorder LeftBorder { get; set; }
        /// <summary>
        /// 右侧边
        /// </summary>
        internal LayoutBorder RightBorder { get; set; }

        /// <summary>
        /// 相对于父节点偏移量
        /// </summary>
        internal Point offsetWithParent { get; set; }

        /// <summary>
        /// 相对于父节点位置
        /// </summary>
        internal Point? RelativePosition { get; set; }
        internal DirectionInParent DirInParent { get; set; }
        public Point LeftTopOffset { get; set; }

        /// <summary>
        /// 节点之间的行间距
        /// </summary>
        public double Gap { get; set; }
        /// <summary>
        /// 需要的高度
        /// </summary>
        public double needHeight { get; set; }

        /// <summary>
        /// 清除显示需要的大小
        /// </summary>
        public void ClearNeedsSize()
        {
            // TotalNeedsSize is not reset here, so a caller that needs every size cleared must
            // zero it separately.
            LeftNeedsSize = new Size(0, 0);
            RightNeedsSize = new Size(0, 0);
            SubNeedsSize = new Size(0, 0);
        }

        public double ArcWidth { get; set; }
        public double ArcHeigth { get; set; }
        public Point ArcLoc { get; set; }
        public bool IsNospcace { get; set; }
        public double ArcRatio { get; set; }
        public double TotalWeight { get; set; }
        public double SubTotalWeight { get; set; }
        public double R { get; set; }
        public double TotalRadial { get; set; }
        public double SuggestRadial { get; set; }
        public double StartRadial { get; set; }
        public double RealRadial { get; set; }
        public double SubArcLength { get; set; }
        public double rOffset { get; set; }
        public double FirstLineAboveHeight { get; set; }
        public double LastLineBehindHeight { get; set; }
        public double FirstLeftLineAboveHeight { get; set; }
        public double LastLeftLineBehindHeight { get; set; }
        /// <summary>
        /// Degrees in the range [0, 360) from the parent's center to this node's center, written by
        /// SectorChildNodesSubnodes; LayoutRootChildAngle writes evenly spaced values here for the
        /// root's children instead.
        /// </summary>
        public double Angle { get; set; }
        public double AngleLayout { get; set; }

        /// <summary>
        /// Radius of the circle around this node's center on which its children sit:
        /// LayoutNodeAndSubnodes puts a child's center at GapRadius plus the child's R, and
        /// checkCircle measures against the same sum. LayoutRootChildAngle sets it to 150 on the
        /// root.
        /// </summary>
        public double GapRadius { get; set; }
        /// <summary>
        /// Stays null, or keeps its earlier sector, whenever Sector.Init rejects the rectangle
        /// built for this node.
        /// </summary>
        public Sector Area { get; set; }
    }

    /// <summary>
    /// 静态方法
    /// </summary>
    static class MathUtils
    {

        /// <summary>
        /// 旋转向量angle度
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>    	  
        public static Vector Rotate(this Vector v,double angle)
        {
            // The type is fully qualified because the static class Matrix declared in this
            // namespace would otherwise take precedence over the WPF struct. Matrix.Rotate takes
            // degrees, and with screen Y pointing down a positive angle turns clockwise on screen.
            System.Windows.Media.Matrix transform2D = System.Windows.Media.Matrix.Identity;
            transform2D.Rotate(angle);
            Vector direction = transform2D.Transform(v);

            return direction;
        }
        /// <summary>
        /// 归一化方向
        /// </summary>
        /// <param name="angle"></param>
        /// <see cref="AngleLength(double angle, double length)"/>
        /// <returns></returns>
        public static Vector AngleNormalize(double angle)
        {
            return AngleLength(angle, 1);
        }
        /// <summary>
        /// 长度为length到方向angle的向量
        /// </summary>
        /// <param name="angle">角度值</param>
        /// <param name="length">长度</param>
        /// <returns></returns>
        public static Vector AngleLength(double angle, double length)
        {
            // Starts from a vector of the given length along +X and rotates it, so AngleLength(90,
            // 100) gives about (0, 100), which points down on screen.
            Vector v = new Vector(length, 0);
            return v.Rotate(angle);

        }
        /// <summary>
        /// 向量v加上角度方向的长度为length的向量，间接实现旋转向量v
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Vector AddRotate(this Vector v, double angle,double length)
        {
            // The offset is added, not used to rotate v: (10,0).AddRotate(90, 5) gives about (10,
            // 5).
            Vector vr =AngleLength(angle, length);
            return Vector.Add(v, vr);
        }


        /// <summary>
        /// 向量间的夹角
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double Angle(this Vector v1, Vector v2)
        {
            // Vector.AngleBetween returns a signed value in (-180, 180]; adding 360 to negatives
            // maps the result onto [0, 360), so -90 becomes 270.
            double value=Vector.AngleBetween(v1, v2);
            if(value<0 )
            {
                value += 360;
            }
            return value;
        }

        /// <summary>
        /// 向量与X轴正向的夹角
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static double Angle(this Vector v)
        {
            // Measured from +X, so (0,-1), which points up on screen, gives -90 from AngleBetween
            // and 270 after the shift.
            Vector v1 = new Vector(1, 0);
            double value = Vector.AngleBetween(v1, v);
            if (value < 0)
            {
                value += 360;
            }
            return value;
        }

        /// <summary>
        /// 旋转向量angle度
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>    	  
        public static Point Rotate(this Point v, double angle)
        {
            // Rotation is always about the origin (0,0), not about any other point.
            System.Windows.Media.Matrix transform2D = System.Windows.Media.Matrix.Identity;
            transform2D.Rotate(angle);
            Point direction = transform2D.Transform(v);

            return direction;
        }
        /// <summary>
        /// 两点间的距离
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double Distance(this Point v1, Point v2)
        {
            Vector vector = v1 - v2;
            return vector.Length;
        }
        /// <summary>
        /// 获取向量中点
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static Point Middle(this Point v1, Point v2)
        {
            
            return new Point((v1.X + v2.X) / 2, (v1.Y + v2.Y) / 2);
        }
        /// <summary>
        /// 两点坐标相加
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static Point Add(this Point v1, Point v2)
        {

            return new Point(v1.X + v2.X, v1.Y + v2.Y);
        }
        /// <summary>
        /// 归一化方向点
        /// </summary>
        /// <param name="angle"></param>
        /// <see cref="AngleLength(double angle, double length)"/>
        /// <returns></returns>
        public static Point PointNormalize(double angle)
        {
            return PointLength(angle, 1);
        }
        /// <summary>
        /// 长度为length到方向angle的向量
        /// </summary>
        /// <param name="angle">角度值</param>
        /// <param name="length">长度</param>
        /// <returns></returns>
        public static Point PointLength(double angle, double length)
        {
            Point v = new Point(length, 0);
            return v.Rotate(angle);

        }
        /// <summary>
        /// 向量v加上角度方向的长度为length的向量，间接实现旋转向量v
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static Point AddRotate(this Point v, double angle, double length)
        {
            Point vr = PointLength(angle, length);
            return new Point(v.X + vr.X, v.Y + vr.Y);
        }
        /// <summary>
        /// 向量间的夹角
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double Angle(this Point v1,Point v2)
        {
            // This is the direction from v2 toward v1: v1 (0,10) and v2 (0,0) give 90.
            return Point.Subtract(v1, v2).Angle();
        }
        /// <summary>
        /// 向量与X轴正向的夹角
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static double Angle(this Point v)
        {
            Vector v1 = new Vector(v.X, v.Y);
            return v1.Angle();
        }


        public static Point Center(this Rect rc)
        {
            return new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
        }
        //左上
        public static Point LeftTop(this Rect rc)
        {
            return new Point(rc.Left, rc.Top);
        }

        //左下
        public static Point LeftBottom(this Rect rc)
        {
            return new Point(rc.Left, rc.Bottom);
        }
        //右上
        public static Point RightTop(this Rect rc)
        {
            return new Point(rc.Right, rc.Top);
        }
        public static Point RightBottom(this Rect rc)
        {
            return new Point(rc.Right, rc.Bottom);
        }

        public static void test()
        {
            double length = 100;
            double angle = 30;
            Vector v = new Vector(length, 0);
            v.Rotate(angle);
            AngleLength(angle, length);
            angle = 45;
            v.Rotate(angle);
            AngleLength(angle, length);
            angle = 60;
            v.Rotate(angle);
            AngleLength(angle, length);
            angle = 90;
            v.Rotate(angle);
            AngleLength(angle, length);
            angle = 180;
            v.Rotate(angle);
            AngleLength(angle, length);

            Point pt = new Point(100, 100);
            pt.AddRotate(45, 100);
            angle = pt.Angle();
        }
    }

    /// <summary>
    /// Wraps a 2-D double array. Add, SubRowVector, SubColumnVector and the parameterless Sqrt
    /// overwrite the wrapped array and return that same array, while mul, pow and Sqrt(double[])
    /// overwrite the array passed in.
    /// </summary>
    public class MLMatrix
    {
        /// <summary>
        /// Assigning this public field directly leaves Rows and Columns unchanged; only the MMatrix
        /// setter recomputes them.
        /// </summary>
        public double[,] _MMatrix;
        public int Rows;
        public int Columns;

        public MLMatrix() { }
        /// <summary>
        /// 矩阵
        /// </summary>
        public double[,] MMatrix
        {
            get
            {
                return _MMatrix;
            }
            set
            {
                this._MMatrix = value;
                // Assigning null keeps the previous Rows and Columns values.
                if (_MMatrix != null)
                {
                    this.Rows = Matrix.Rows<double>(_MMatrix);
                    this.Columns = Matrix.Columns<double>(_MMatrix);
                }
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="matrix"></param>
        public MLMatrix(double[,] matrix)
        {
            this.MMatrix = matrix;
            // Unlike the setter, these calls dereference the array unconditionally, so a null
            // argument throws here.
            this.Rows = Matrix.Rows<double>(matrix);
            this.Columns = Matrix.Columns<double>(matrix);
        }
        /// <summary>
        /// 矩阵每个元素加上value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public double[,] Add(double value)
        {
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    MMatrix[i, j] = MMatrix[i, j] + value;
                }
            }
            return MMatrix;
        }
        /// <summary>
        /// 矩阵每行减去行向量
        /// </summary>
        /// <param name="rowVector"></param>
        /// <returns></returns>
        public double[,] SubRowVector(double[] rowVector)
        {
            // rowVector needs at least Columns entries, and entry j is subtracted from column j:
            // [[1,2],[3,4]] minus [1,1] becomes [[0,1],[2,3]].
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    MMatrix[i, j] = MMatrix[i, j] - rowVector[j];
                }
            }
            return MMatrix;
        }
        /// <summary>
        /// 矩阵每列减去列向量
        /// </summary>
        /// <param name="colVector"></param>
        /// <returns></returns>
        public double[,] SubColumnVector(double[] colVector)
        {
            // Indexed by row, so colVector needs at least Rows entries: entry i is subtracted from
            // every element of row i.
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    MMatrix[i, j] = MMatrix[i, j] - colVector[i];
                }
            }
            return MMatrix;
        }
        /// <summary>
        /// 矩阵数乘
        /// </summary>
        /// <param name="matrix">矩阵</param>
        /// <param name="value">与val相乘</param>
        /// <returns></returns>
        public double[,] mul(double[,] matrix, double value)
        {
            // Works on the argument rather than MMatrix, and its dimensions come from that
            // argument.
            int rows = Matrix.Rows<double>(matrix);
            int columns = Matrix.Columns<double>(matrix);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    matrix[i, j] = matrix[i, j] * value;
                }
            }
            return matrix;
        }
        /// <summary>
        /// 向量逐元素相乘
        /// </summary>
        /// <param name="vector1"></param>
        /// <param name="vector2"></param>
        /// <returns></returns>
        public double[] mul(double[] vector1, double[] vector2)
        {
            // The result length comes from vector1, so vector2 must be at least as long.
            int rows = vector1.Length;
            double[] vector = new double[rows];
            for (int i = 0; i < rows; i++)
            {
                vector[i] = vector1[i] * vector2[i];
            }
            return vector;
        }
        /// <summary>
        /// 矩阵的哈达玛积幂
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public double[,] pow(double[,] matrix, double value)
        {
            int rows = Matrix.Rows<double>(matrix);
            int columns = Matrix.Columns<double>(matrix);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    // Element-wise power; a negative element with a fractional exponent yields NaN
                    // from Math.Pow.
                    matrix[i, j] = Math.Pow(matrix[i, j], value);
                }
            }
            return matrix;
        }
        /// <summary>
        /// 矩阵行或者列向量的均值，并且获得均值矩阵或均值向量
        /// </summary>
        /// <param name="isRow">是否为行向量</param>
        /// <returns></returns>
        public double[] meanby(bool isRow)
        {
            double[] mean = null;
            // With isRow set each row is averaged (the result has Rows entries); otherwise each
            // column is averaged. For [[1,3],[5,7]] rows give [2,6] and columns give [3,5]. A
            // dimension of zero divides 0 by 0, which gives NaN in double arithmetic.
            if (isRow)
            {
                mean = new double[Rows];
                for (int i = 0; i < Rows; i++)
                {
                    for (int j = 0; j < Columns; j++)
                    {
                        mean[i] += MMatrix[i, j];
                    }
                    mean[i] = mean[i] / Columns;
                }
            }
            else
            {
                mean = new double[Columns];
                for (int j = 0; j < Columns; j++)
                {
                    for (int i = 0; i < Rows; i++)
                    {
                        mean[j] += MMatrix[i, j];
                    }
                    mean[j] = mean[j] / Rows;
                }
            }
            return mean;
        }
        /// <summary>
        /// 矩阵所有元素的均值
        /// </summary>
        /// <returns></returns>
        public double meanbyTotal()
        {
            double mean = 0;
            // The element count comes from the array itself, so an empty array gives 0/0, which is
            // NaN.
            int size = Matrix.Size<double>(MMatrix);
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    mean = mean + MMatrix[i, j];
                }
            }
            mean = mean / size;
            return mean;
        }
        /// <summary>
        /// 矩阵逐个求开平方运算返回 哈达玛
        /// </summary>
        /// <returns></returns>
        public double[,] Sqrt()
        {
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    // Negative elements become NaN.
                    MMatrix[i, j] = Math.Sqrt(MMatrix[i, j]);
                }
            }
            return MMatrix;
        }
        /// <summary>
        /// 向量逐个求开平方运算返回 哈达玛
        /// </summary>
        /// <returns></returns>
        public double[] Sqrt(double[] vector)
        {
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] = Math.Sqrt(vector[i]);
            }
            return vector;
        }
    }

    /// <summary>
    /// Extension helpers on generic 2-D arrays; Rows and Columns read GetLength on dimension 0 and
    /// 1.
    /// </summary>
    public static class Matrix
    {

        public static int Rows<T>(this T[,] matrix)
        {
            return (matrix.GetLength(0));
        }

        public static int Rows<T>(this T[] vector)
        {
            return (vector.Length);
        }

        /// <summary>
        /// 矩阵的列。
        /// </summary>
        public static int Columns<T>(this T[,] matrix)
        {
            return (matrix.GetLength(1));
        }

        /// <summary>
        /// 返回矩阵的元素个数
        /// </summary>
        public static int Size<T>(this T[,] matrix)
        {
            return (matrix.GetLength(0) * matrix.GetLength(1));
        }
        /// <summary>
        /// 复制矩阵
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static T[,] Copy<T>(this T[,] a)
        {
            // Clone is shallow, so for reference-type T the copy shares its element objects with
            // the source.
            return (T[,])a.Clone();
        }

        #region Transpose

        /// <summary>
        /// 矩阵的转置
        /// </summary>
        /// <param name="matrix">需要转置的矩阵</param>
        /// <param name="inPlace">是否原地转置（仅限方阵）</param>
        /// <returns></returns>
        public static T[,] Transpose<T>(this T[,] matrix, bool inPlace)
        {
            int rows = matrix.GetLength(0), columns = matrix.GetLength(1);
            int r, c;
            T tmp;

            if (inPlace)
            {

                if (rows != columns)
                {
                    throw new ArgumentException("Only square matrices can be transposed in place.", "matrix");
                }

                for (r = 0; r < rows; r++)
                {
                    // Starting c at r swaps each off-diagonal pair exactly once; starting at 0
                    // would swap every pair twice and restore the original.
                    for (c = r; c < columns; c++)
                    {
                        tmp = matrix[c, r];
                        matrix[c, r] = matrix[r, c];
                        matrix[r, c] = tmp;
                    }
                }

                return matrix;
            }

            // A non-square, or not-in-place, transpose allocates a new columns-by-rows array and
            // leaves the source untouched.
            var t = new T[columns, rows];

            for (int k = 0; k < rows; k++)
            {
                for (int l = 0; l < columns; l++)
                {
                    t[l, k] = matrix[k, l];
                }
            }

            return t;
        }

        /// <summary>
        /// 矩阵的转置
        /// </summary>
        public static T[,] Transpose<T>(this T[,] matrix)
        {
            return Transpose(matrix, false);
        }

        #endregion
    }



    /// <summary>
    /// 扇形数据.
    /// </summary>
    public class Sector
    {
        /// <summary>
        /// Center
        /// </summary>
        public Point Center = new Point(0, 0);
        /// <summary>
        /// StartPoint
        /// </summary>
        public Point StartPoint = new Point(0, 0);
        /// <summary>
        /// EndPoint
        /// </summary>
        public Point EndPoint = new Point(0, 0);

        /// <summary>
        /// Set by Init to -1 when the center lies right of the rectangle's center and to 1
        /// otherwise.
        /// </summary>
        public int Direction = 1;
        public Sector()
        {

        }
        public Sector(Point c, Point s, Point e)
        {
            Center = c;
            StartPoint = s;
            EndPoint = e;
        }

        public bool Init(Point pt, Rect rc)
        {
            // On failure Init returns false and leaves Center, StartPoint, EndPoint and Direction
            // as they were.
            if (rc.IsEmpty)
            {
                return false;
            }
            // The coordinates are truncated to integers before the test, so a point at x 10.9 is
            // tested as 10.
            if (rc.Contains((int)pt.X, (int)pt.Y))
            {
                return false;
            }
            // The wedge runs from the top to the bottom corner of the rectangle's vertical edge on
            // the same side as the center point.
            Center = pt;
            Point ptcenter = rc.Center();
            if (pt.X > ptcenter.X)
            {
                //右侧,起始点右上角，终点右下角
                StartPoint = rc.RightTop();
                EndPoint = rc.RightBottom();
                Direction = -1;
            }
            else
            {
                StartPoint = rc.LeftTop();
                EndPoint = rc.LeftBottom();
                Direction = 1;
            }

            return true;
        }
        public Sector MoveCenter(Point newCenter)
        {

            // Direction is not passed on, so the new sector has the default Direction of 1.
            return new Sector(newCenter, StartPoint, EndPoint);
        }
        public double StartAngle()
        {

            // Angle of the ray from Center to StartPoint in [0, 360): center (0,0) and start
            // (-10,-10) give 225.
            return (StartPoint - Center).Angle();
        }
        public double EndAngle()
        {
            return (EndPoint - Center).Angle();
        }
        public double Angle()
        {
            double value = Math.Abs(StartAngle() - EndAngle());
            if (Direction == 1)
            {
                return value;
            }
            // For right-side sectors both angles lie on either side of 180, so the difference is
            // already the wedge angle. For example, 170 and 190 give 20.
            return value;
        }
        public override string ToString()
        {
            // The placeholders pair each corner with its truncated angle: {1}/{3} is StartPoint
            // with StartAngle and {2}/{4} is EndPoint with EndAngle, while Center uses Point's own
            // formatting.
            string info = string.Format("Center:[{0}],StartPoint:{1}/{3},EndPoint:{2}/{4},Angle:{5}",
                Center, NodeDebug.pointString(StartPoint), NodeDebug.pointString(EndPoint), (int)StartAngle(), (int)EndAngle(),(int)Angle());
            return info;
        }
    }


    class NodeSector
    {
        /// <summary>
        /// When true, children of any node except the map's root are placed on a circle around the
        /// parent instead of a straight vertical column.
        /// </summary>
        protected static bool bTreeCircle = true;
        //获取节点的需要的高度
        protected static double GetTotalHeightSizeForNode(MindBaseNode node, RadialTidyTreeLayoutHelper layout)
        {
            // Recursive: a leaf, or a non-root node marked NeedCut, needs its diameter 2R;
            // otherwise the children's needs are summed with NodeYGap added after each child, the
            // last included. Two leaf children with R 10 and gap 5 give 25 + 25 = 50, and a parent
            // with R 30 returns max(50, 60) = 60. Folded is not checked here.
            if (node == null)
            {
                return 0d;
            }
            double needHeight = 0;
            double defHeight = 2*node.R;
            if (node.ChildNodes.Count == 0)
            {
                needHeight = 2 * node.R;
            }
            else
            {
                if (node.NeedCut && node.ParentNode != null)
                {
                    needHeight = 2 * node.R;
                }
                else
                {
                    var listNodeChildNodes = node.ChildNodes;
                    foreach (MindBaseNode child in listNodeChildNodes)
                    {
                        if (child == null)
                        {
                            continue;
                        }
                        double subNeedeight = GetTotalHeightSizeForNode(child, layout);
                        needHeight += subNeedeight;
                        needHeight += layout.NodeYGap;
                    }
                }
            }
            return Math.Max(needHeight, defHeight);
        }
        //求出节点对应在节点高度上的半径
        public static  double GetRadiusForNode(MindBaseNode node, RadialTidyTreeLayoutHelper layout)
        {            
            // Hypotenuse whose horizontal leg is R plus NodeXGap and whose vertical leg is half
            // the needed height: R 20, gap 10 and height 80 give sqrt(30² + 40²) = 50.
            double needMinHeight= GetTotalHeightSizeForNode(node, layout);
            return Math.Sqrt(Math.Pow((node.R + layout.NodeXGap),2) + Math.Pow((needMinHeight/2), 2));
        }

        public static bool checkCircle(MindBaseNode node, MindBaseNode subNode, RadialTidyTreeLayoutHelper layout, double fError)
        {
            // A parent with fewer than two children always passes, because such a child is not
            // placed on the circle.
            if (node.ChildNodes.Count <2)
            {
                return true;
            }
            Point ptNode = BaseLayoutHelper.centerOfRect(node.Location.X, node.Location.Y, node.Width, node.Height);
            Point ptSubNode= BaseLayoutHelper.centerOfRect(subNode.Location.X, subNode.Location.Y, subNode.Width, subNode.Height);
            double parentRadius = node.LayoutPosiUtil.GapRadius;
            double childRadius = subNode.R;
            // Center-to-center distance is compared with GapRadius plus the child's R: with 150
            // and 20 the expected value is 170, and 171 passes when fError is 1.5.
            double childDistance = MathUtils.Distance(ptNode, ptSubNode);
            double valExpect = parentRadius + childRadius;
            if (Math.Abs(childDistance- valExpect) < fError)
            {
                return true;
            }
            return false;
        }
        //节点布局
        public static void LayoutNodeAndSubnodes(MindBaseNode node, Point origin, RadialTidyTreeLayoutHelper layout)
        {
            if (node == null)
            {
                return;
            }
            Point pt = new Point(0,0);
            // The root, when passed the (0,0) origin, is placed 50 units from the left and
            // centered vertically in the map: a map height of 600 and a node height of 40 give y
            // 280.
            if (node.ParentNode == null && origin.X == 0 && origin.Y == 0)
            {
                MindMap map = node.Map;
                Size sizeMap=new Size (((FrameworkElement)map).Width, ((FrameworkElement)map).Height);
                pt = new Point(50, (sizeMap.Height- node.Height) / 2);
            }
            else
            {
                pt = new Point(origin.X, origin.Y); 
            }    
            // Children below are positioned from node.Location and node.Width, not from pt.
            node.DefaultPosition = pt;
            NodeDebug.logPoint(node, "NodeSector-node", node.DefaultPosition, MethodBase.GetCurrentMethod().Name);

            // Only nodes whose parent is not the root are measured, since the root's direct
            // children are not placed on a circle.
            if (node.ParentNode != null && node.ParentNode.ParentNode !=null)
            {
                checkCircle(node.ParentNode, node,layout,1.5);
            }
            node.FoldBtnPosition = FoldBtnPosition.Right;

            var listNodeChildNodes = node.ChildNodes;
            if (listNodeChildNodes.Count > 0)
            {
                // Folded or cut nodes keep their children unplaced, except the root, which always
                // lays them out.
                if (!((node.Folded || node.NeedCut) && node.ParentNode != null))
                {
                    Point pc = BaseLayoutHelper.centerOfRect(node.Location.X, node.Location.Y, node.Width, node.Height);
                    // The children's column starts Gap to the right of the node, and the block of
                    // children is centered on the parent's vertical center: center y 300 with a
                    // SubNeedsSize height of 200 starts the first band at y 200.
                    double dbBaseX = node.Location.X + node.Width + node.LayoutPosiUtil.Gap;
                    double dbBaseY = pc.Y - node.LayoutPosiUtil.SubNeedsSize.Height / 2;
                    if (listNodeChildNodes.Count == 1)
                    {
                        // A single child is aligned center to center vertically at the base X, and
                        // the circle adjustment is not applied.
                        var child = listNodeChildNodes[0];
                        if (child != null)
                        {
                            //单节点直接跟随父节点

                            dbBaseY = pc.Y - child.Height / 2;
                            Point ptChild = new Point(dbBaseX, dbBaseY);
                            LayoutNodeAndSubnodes(child, ptChild, layout);
                        }
                    }
                    else
                    {
                        //从集合的开头开始
                        double ychild = 0;
                        Point ptChild = new Point(0,0);
                        // Children are stacked top to bottom in list order, each inside a band as
                        // tall as its TotalNeedsSize height.
                        foreach (MindBaseNode child in listNodeChildNodes)
                        {
                            if (child == null)
                            {
                                continue;
                            }
                            //计算每一个子节点的位置信息
                            ychild = dbBaseY + (child.LayoutPosiUtil.TotalNeedsSize.Height - child.Height) / 2;
                            if(bTreeCircle && node != node.Map.RootNode) 
                            {
                                //重新计算dbbaseX
                                double  dValy=Math.Abs(ychild - pc.Y);
                                if (ychild < pc.Y)
                                {
                                    dValy -= (child.Height / 2);
                                }
                                else
                                {
                                    dValy += child.Height / 2;
                                }
                                
                                // The horizontal offset comes from Pythagoras on a circle of
                                // radius GapRadius plus child R: 170 with dValy 80 gives
                                // sqrt(28900 - 6400) = 150. With pc.X 400 and child width 60 the
                                // left edge is 400 + 150 - 30 = 520. When dValy exceeds the
                                // radius, Math.Sqrt receives a negative value and returns NaN.
                                double childRadis = node.LayoutPosiUtil.GapRadius + child.R;
                                dbBaseX = Math.Sqrt(childRadis * childRadis - dValy * dValy);
                                dbBaseX +=  pc.X;
                                dbBaseX -= child.Width / 2;
                            }
                            // The child's subtree is laid out before dbBaseY moves on, so the
                            // recursion is depth-first.
                            ptChild = new Point(dbBaseX, ychild);
                            //根据记录的子节点信息重新布局
                            LayoutNodeAndSubnodes(child, ptChild, layout);
                            //更新下一个子节点的高度
                            dbBaseY += child.LayoutPosiUtil.TotalNeedsSize.Height;
                            //计算子节点的间隙
                            dbBaseY += layout.NodeYGap;
                        }

                    }

                }
            }

        }

        //Sector
        public static void SectorNodeAndSubnodes(MindBaseNode node, RadialTidyTreeLayoutHelper layout)
        {
            //处理每个子节点
            var listNodeChildNodes = node.ChildNodes;
            // Uses the same skip rule as LayoutNodeAndSubnodes, so wedges are only computed where
            // children were placed.
            if (listNodeChildNodes.Count > 0)
            {
                if (!((node.Folded || node.NeedCut) && node.ParentNode != null))
                {
                    //处理该节点
                    SectorChildNodesSubnodes(node, node.ChildNodes, layout);
                }
            }

        }

        protected static void SectorChildNodesSubnodes(MindBaseNode mapNode, List< MindBaseNode> nodes, RadialTidyTreeLayoutHelper layout)
        {
            // Guards direct callers as well; the root is never skipped, even when folded.
            if (mapNode.Folded && mapNode.ParentNode != null)
            {
                return;
            }

            Point mapNodeLocation =BaseLayoutHelper.centerOfRect(mapNode.Location.X, mapNode.Location.Y, mapNode.Width, mapNode.Height);
            foreach (MindBaseNode subNode in nodes)
            {
                if (subNode != null)
                {
                    Point subNodeLocation= BaseLayoutHelper.centerOfRect( subNode.Location.X, subNode.Location.Y, subNode.Width, subNode.Height);
                    // The angle runs from the parent's center to the child's center, with 0
                    // pointing right and 90 pointing down on screen.
                    Vector vector = subNodeLocation - mapNodeLocation;
                    double angle=vector.Angle();
                    subNode.LayoutPosiUtil.Angle = angle;
                    Sector sectorNode = new Sector();
                    // The rectangle's vertical middle is the child's Location.Y, and it extends
                    // TotalNeedsSize.Width to the right from Location.X.
                    Rect rect = new Rect(subNode.Location.X, subNode.Location.Y- subNode.LayoutPosiUtil.TotalNeedsSize.Height/2,
                        subNode.LayoutPosiUtil.TotalNeedsSize.Width, subNode.LayoutPosiUtil.TotalNeedsSize.Height);
                    // Init fails when the parent's center falls inside this rectangle, and Area
                    // then keeps its earlier value.
                    if(sectorNode.Init(mapNodeLocation, rect))
                    {
                        subNode.LayoutPosiUtil.Area = sectorNode;
                    }      
                    NodeDebug.logSector(subNode, "NodeSector", MethodBase.GetCurrentMethod().Name);
                    // Depth-first: each child's whole subtree is processed before its next
                    // sibling.
                    SectorNodeAndSubnodes(subNode, layout);
                }
            }
        }
        /// <summary>
        /// 调整每个根的子节点的角度
        /// </summary>
        /// <param name="node"></param>
        /// <param name="layout"></param>
        public static void LayoutRootChildAngle(MindBaseNode node, RadialTidyTreeLayoutHelper layout)
        {            
            // Sets the circle radius that LayoutNodeAndSubnodes and checkCircle read for the root.
            node.LayoutPosiUtil.GapRadius = 150;
            int childCount = node.ChildNodes.Count;
            double dbangle = 0;
            // With no children this is infinity, but the loop then does nothing. Four children get
            // 0, 90, 180 and 270.
            double dbsingleangle = 360.0 / childCount;
            foreach (MindBaseNode subNodeMove in node.ChildNodes)
            {
                // Null entries are skipped without advancing the angle, so they leave an unused
                // share at the end of the circle.
                if (subNodeMove != null)
                {
                    subNodeMove.LayoutPosiUtil.Angle = dbangle;
                    dbangle += dbsingleangle;
                }
            }
        }
        /// <summary>
        /// 布局移动的处理
        /// </summary>
        /// <param name="node"></param>
        /// <param name="subNode"></param>
        /// <param name="subNodeMove"></param>
        public static void CompactNode(MindBaseNode node, MindBaseNode subNode, MindBaseNode subNodeMove)
        {
            
        }

    }


    class NodeDebug
    {
        /// <summary>
        /// Truncates to integers: 120.7 by 40.2 prints "120x40", or "Size:120x40" when strTitle is
        /// "Size".
        /// </summary>
        public static string sizeString(Size sz, string strTitle = null)
        {
            if (string.IsNullOrEmpty(strTitle))
            {
                return string.Format("{0}x{1}", (int)sz.Width, (int)sz.Height);
            }
            else
            {
                return string.Format("{2}:{0}x{1}", (int)sz.Width, (int)sz.Height, strTitle);
            }
            
        }
        public static string pointString(Point pt, string strTitle = null)
        {
            // Prints "[10,20]", or "Title:[10,20]" when a title is given, with each coordinate
            // truncated.
            if (string.IsNullOrEmpty(strTitle))
            {
                return string.Format("[{0},{1}]", (int)pt.X, (int)pt.Y);
            }else
            {
                return string.Format("{2}:[{0},{1}]", (int)pt.X, (int)pt.Y, strTitle);
            }            
        }
        protected static string logNodeBase(MindBaseNode node,string clsName=null,string funName= null)
        {
            if (string.IsNullOrEmpty(clsName))
            {
                clsName = "-";
            }
            if (string.IsNullOrEmpty(funName))
            {
                funName = "-";
            }
            string text="";
            // An exact type match is required, so subclasses of MindNormalNode are logged with
            // empty text.
            if (node.GetType() == typeof(MindNormalNode))
            {
                text = (node as MindNormalNode).Text;
                // Carriage-return and line-feed pairs become spaces so the entry stays on one
                // line.
                text = text.Replace("\r\n", " ");
            }
            
            string info = string.Format("{0}.{1}(),node(\"{2}\"", clsName, funName,text);
            // The root label wins over leaf, so a root with no children is still logged as Root.
            if (node.ParentNode == null)
            {
                info += ",Root";
            }
            else if (node.ChildNodes == null || node.ChildNodes.Count==0)
            {
                info += ",Leaf";
            }
            else
            {
                info += string.Format(",children:{0}", node.ChildNodes.Count);
            }
            info += string.Format(",R:{0}",(int)node.R);
            info += string.Format(",Size:{0}", sizeString(node.Size));
            info += ") ";          


            return info;

        }
        public static void logNode(MindBaseNode node, string clsName = null, string funName = null)
        {
            logNodeBase(node, clsName, funName);
        }
        public static  void logSize(MindBaseNode node, string strTitle, Size szData, string clsName = null, string funName = null)
        {
            string info = logNodeBase(node, clsName, funName);
            info += sizeString(szData, strTitle);
        }
        public static void logPoint(MindBaseNode node, string strTitle, Point szData,string clsName=null, string funName = null)
        {
            string info = logNodeBase(node, clsName, funName);
            info += pointString(szData, strTitle);
        }

        public static void logPostionUtil(MindBaseNode node, string clsName = null, string funName = null)
        {
            logNodeBase(node, clsName, funName);
            if (node.ParentNode == null)
            {
                int r = node.RightChildren.Count;
                int l = node.LeftChildren.Count;
            }
            else
            {
                int c = node.ChildNodes.Count;
            }
        }

        public static void logSector(MindBaseNode node, string clsName = null, string funName = null)
        {
            logNodeBase(node, clsName, funName);
            if (node.ParentNode == null)
            {
                int r = node.RightChildren.Count;
                int l = node.LeftChildren.Count;
            }
            else
            {
                int c = node.ChildNodes.Count;
            }
        }



        public static void drawLineX(DrawingContext drawer, Point ptStart, double length, string borderClr = "#FF000000")
        {
            // A horizontal line starting at ptStart; a negative length draws it to the left.
            Point ptEnd = new Point(ptStart.X, ptStart.Y);
            ptEnd.X += length;
            drawLine(drawer, ptStart, ptEnd, borderClr);
        }
        public static void drawLineY(DrawingContext drawer, Point ptStart, double length, string borderClr = "#FF000000")
        {
            Point ptEnd = new Point(ptStart.X, ptStart.Y);
            ptEnd.Y += length;
            drawLine(drawer, ptStart, ptEnd, borderClr);
        }
        public static void drawLine(DrawingContext drawer, Point ptStart,Point ptEnd,  string borderClr = "#FF000000")
        {
            // The colour string is parsed by ColorConverter, for example "#FF000000" as ARGB, and
            // a string it cannot parse throws. Freezing makes the pen read-only, which lets WPF
            // render it more cheaply.
            Pen borderPenNode = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderClr)), 1);
            if (borderPenNode.CanFreeze)
            {
                borderPenNode.Freeze();
            }

            drawer.DrawLine(borderPenNode, ptStart, ptEnd);
        }

        public static void drawCircle(DrawingContext drawer, Point ptCenter, double r=5, string strClr = "#FFFF0000", string borderClr = "#FF000000")
        {
            Pen borderPenNode = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderClr)), 1);
            if (borderPenNode.CanFreeze)
            {
                borderPenNode.Freeze();
            }

            SolidColorBrush brushNode = new SolidColorBrush((Color)ColorConverter.ConvertFromString(strClr));
            // r is used for both radii, so this is always a circle.
            drawer.DrawEllipse(brushNode, borderPenNode, ptCenter, r, r);
        }
        public static void drawCircle(DrawingContext drawer, Point ptCenter, double r, Brush background, string borderClr = "#FF000000")
        {
            Pen borderPenNode = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderClr)), 1);
            if (borderPenNode.CanFreeze)
            {
                borderPenNode.Freeze();
            }
            
            drawer.DrawEllipse(background, borderPenNode, ptCenter, r, r);
        }


        public static void drawOval(DrawingContext drawer, Point ptCenter, double rx, double ry, Brush background, string borderClr = "#FF000000")
        {
            Pen borderPenNode = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderClr)), 1);
            if (borderPenNode.CanFreeze)
            {
                borderPenNode.Freeze();
            }

            // An ellipse with radii rx·√2 and ry·√2 passes through the corners (±rx, ±ry) of the
            // box around the center, since 1/2 + 1/2 = 1: rx 10 becomes about 14.14.
            rx = rx*Math.Sqrt(2);//转换为8区域内临近点Y=X函数与椭圆的交点
            ry = ry*Math.Sqrt(2);
            drawer.DrawEllipse(background, borderPenNode, ptCenter, rx, ry);
        }
        public static void drawRectangle(DrawingContext drawer, Rect rc,double inflate=0, string strClr= "#FF0000FF", string borderClr = "#FF000000")
        {            
            Pen borderPenNode = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderClr)), 1);
            if (borderPenNode.CanFreeze)
            {
                borderPenNode.Freeze();
            }

            SolidColorBrush brushNode = new SolidColorBrush((Color)ColorConverter.ConvertFromString(strClr));
            // Each side moves out by inflate, and a negative value shrinks the rectangle. Rect is
            // a struct, so the caller's rectangle is not changed.
            rc.Inflate(inflate, inflate);
            drawer.DrawRectangle(brushNode, borderPenNode, rc);
        }
    }
}
