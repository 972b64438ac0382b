// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): points, vectors, extents, scale
// factors and 4×4 matrices (row-major, column vectors), with the arithmetic done for real.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

public sealed class Point2dCollection : List<Point2d>
{
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new(0, 0, 0);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public Point3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double LengthSqrd => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSqrd);

    public Vector3d GetNormal() => this * (1 / Length);

    internal Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public static Vector3d operator *(Vector3d v, double factor) => new(v.X * factor, v.Y * factor, v.Z * factor);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
}

public readonly struct Extents3d
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }
}

public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor)
    {
    }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public readonly struct CoordinateSystem3d
{
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
    {
        Origin = origin;
        Xaxis = xAxis;
        Yaxis = yAxis;
        Zaxis = zAxis;
    }

    public Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
    public Vector3d Zaxis { get; }
}

public readonly struct Matrix3d
{
    private readonly double[]? _m;

    private Matrix3d(double[] m) => _m = m;

    public static Matrix3d Identity => Axes(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

    /// <summary>
    /// A default Matrix3d has no array and reads as the identity in this stub. In AutoCAD a
    /// default-constructed Matrix3d is all zeros.
    /// </summary>
    public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

    public CoordinateSystem3d CoordinateSystem3d => new(
        new Point3d(this[0, 3], this[1, 3], this[2, 3]),
        new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
        new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
        new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

    /// <summary>The matrix whose columns are the given axes and origin.</summary>
    internal static Matrix3d Axes(Point3d origin, Vector3d x, Vector3d y, Vector3d z) => new(new[]
    {
        x.X, y.X, z.X, origin.X,
        x.Y, y.Y, z.Y, origin.Y,
        x.Z, y.Z, z.Z, origin.Z,
        0, 0, 0, 1.0,
    });

    public static Matrix3d Displacement(Vector3d vector) =>
        Axes(new Point3d(vector.X, vector.Y, vector.Z), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

    public static Matrix3d Scaling(double factor, Point3d center) =>
        Displacement(center - Point3d.Origin)
        * Axes(Point3d.Origin, Vector3d.XAxis * factor, Vector3d.YAxis * factor, Vector3d.ZAxis * factor)
        * Displacement(Point3d.Origin - center);

    /// <summary>Turns by angle (radians, counter-clockwise) about the axis through center.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var k = axis.GetNormal();
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        Vector3d Turn(Vector3d v) => v * cos + k.CrossProduct(v) * sin + k * ((k.X * v.X + k.Y * v.Y + k.Z * v.Z) * (1 - cos));
        return Displacement(center - Point3d.Origin)
            * Axes(Point3d.Origin, Turn(Vector3d.XAxis), Turn(Vector3d.YAxis), Turn(Vector3d.ZAxis))
            * Displacement(Point3d.Origin - center);
    }

    /// <summary>World to the coordinates of the plane through the origin with this normal.</summary>
    public static Matrix3d WorldToPlane(Vector3d normal)
    {
        var z = normal.GetNormal();
        var x = Vector3d.ZAxis.CrossProduct(z);
        x = x.LengthSqrd < 1e-18 ? Vector3d.XAxis : x.GetNormal();
        return Axes(Point3d.Origin, x, z.CrossProduct(x), z).Inverse();
    }

    public static Matrix3d AlignCoordinateSystem(
        Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
        Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis) =>
        Axes(toOrigin, toXAxis, toYAxis, toZAxis) * Axes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

    public double GetDeterminant() => Eliminate(Elements(), new double[16]);

    public Matrix3d Inverse()
    {
        var inverse = Identity.Elements();
        if (Eliminate(Elements(), inverse) == 0) throw new ArithmeticException("The matrix cannot be inverted.");
        return new Matrix3d(inverse);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                for (var k = 0; k < 4; k++)
                    m[row * 4 + column] += a[row, k] * b[k, column];
        return new Matrix3d(m);
    }

    private double[] Elements() => (double[])(_m ?? Identity._m!).Clone();

    /// <summary>
    /// Gauss-Jordan elimination with row pivoting: reduces a to the identity, applying the same
    /// steps to other, and returns the determinant of a (0 when singular).
    /// </summary>
    private static double Eliminate(double[] a, double[] other)
    {
        var determinant = 1.0;
        for (var column = 0; column < 4; column++)
        {
            var pivotRow = column;
            for (var row = column + 1; row < 4; row++)
                if (Math.Abs(a[row * 4 + column]) > Math.Abs(a[pivotRow * 4 + column])) pivotRow = row;
            var pivot = a[pivotRow * 4 + column];
            if (pivot == 0) return 0;
            if (pivotRow != column)
            {
                determinant = -determinant;
                for (var j = 0; j < 4; j++)
                {
                    (a[column * 4 + j], a[pivotRow * 4 + j]) = (a[pivotRow * 4 + j], a[column * 4 + j]);
                    (other[column * 4 + j], other[pivotRow * 4 + j]) = (other[pivotRow * 4 + j], other[column * 4 + j]);
                }
            }
            determinant *= pivot;
            for (var j = 0; j < 4; j++)
            {
                a[column * 4 + j] /= pivot;
                other[column * 4 + j] /= pivot;
            }
            for (var row = 0; row < 4; row++)
            {
                var factor = a[row * 4 + column];
                if (row == column || factor == 0) continue;
                for (var j = 0; j < 4; j++)
                {
                    a[row * 4 + j] -= factor * a[column * 4 + j];
                    other[row * 4 + j] -= factor * other[column * 4 + j];
                }
            }
        }
        return determinant;
    }
}
