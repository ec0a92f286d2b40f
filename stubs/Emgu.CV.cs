// Stand-in for Emgu.CV, which no registry here serves. Only the members that
// VideoDetection.DetectionShape calls; each hands its work on to OpenCvSharp4. Image files are
// read and written through File (so MONO_IOMAP maps the code's backslash paths) and decoded and
// encoded by OpenCV.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv2 = OpenCvSharp.Cv2;
using Mat = OpenCvSharp.Mat;
using MatType = OpenCvSharp.MatType;
using CvPoint = OpenCvSharp.Point;

namespace Emgu.CV.CvEnum
{
    /// <summary>Contour retrieval mode; the values are OpenCV's.</summary>
    public enum RetrType
    {
        List = 1
    }

    /// <summary>Contour approximation method; the values are OpenCV's.</summary>
    public enum ChainApproxMethod
    {
        ChainApproxSimple = 2
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>Three-channel colour type (blue, green, red).</summary>
    public struct Bgr
    {
    }

    /// <summary>One-channel colour type.</summary>
    public struct Gray
    {
    }

    /// <summary>A segment from P1 to P2.</summary>
    public struct LineSegment2D
    {
        public Point P1 { get; set; }
        public Point P2 { get; set; }

        public LineSegment2D(Point p1, Point p2)
        {
            P1 = p1;
            P2 = p2;
        }

        /// <summary>
        /// The turn from the other segment's direction to this one's, in degrees within (-180, 180].
        /// </summary>
        public double GetExteriorAngleDegree(LineSegment2D otherLine)
        {
            double angle = Math.Atan2(P2.Y - P1.Y, P2.X - P1.X) - Math.Atan2(otherLine.P2.Y - otherLine.P1.Y, otherLine.P2.X - otherLine.P1.X);
            angle = angle * 180 / Math.PI;
            if (angle > 180) angle -= 360;
            else if (angle <= -180) angle += 360;
            return angle;
        }
    }

    /// <summary>A rotated rectangle: its centre and its size.</summary>
    public struct RotatedRect
    {
        public PointF Center { get; set; }
        public SizeF Size { get; set; }
    }
}

namespace Emgu.CV.Util
{
    /// <summary>A list of points.</summary>
    public class VectorOfPoint : IDisposable
    {
        internal Point[] Points = new Point[0];

        public VectorOfPoint()
        {
        }

        public VectorOfPoint(Point[] points)
        {
            Points = (Point[])points.Clone();
        }

        public int Size => Points.Length;

        public Point this[int index] => Points[index];

        public Point[] ToArray() => (Point[])Points.Clone();

        internal IEnumerable<CvPoint> ToCv() => Points.Select(p => new CvPoint(p.X, p.Y));

        internal static Point[] FromCv(IEnumerable<CvPoint> points) => points.Select(p => new Point(p.X, p.Y)).ToArray();

        public void Dispose()
        {
        }
    }

    /// <summary>A list of point lists.</summary>
    public class VectorOfVectorOfPoint : IDisposable
    {
        internal List<VectorOfPoint> Vectors = new List<VectorOfPoint>();

        public int Size => Vectors.Count;

        public VectorOfPoint this[int index] => Vectors[index];

        public void Dispose()
        {
        }
    }
}

namespace Emgu.CV
{
    /// <summary>
    /// Mono opens native libraries into the global scope, where the first library to define a
    /// symbol wins. OpenCV's native library carries its own libjpeg (version 70) and exports it,
    /// while System.Drawing's libgdiplus uses the system's libjpeg.so.62: so the system libjpeg goes
    /// into the global scope first, and OpenCV's library is opened with its own symbols bound ahead
    /// of it, before OpenCvSharp opens it. OpenCV's library also brings GTK 3, and GTK 2, which
    /// Mono's WinForms starts for the desktop colours, aborts when it starts with GTK 3 in the
    /// global scope: so GTK 2 is started first, as WinForms would start it, if it is there.
    /// </summary>
    static class NativeLibraries
    {
        const int RTLD_NOW = 2, RTLD_GLOBAL = 0x100, RTLD_DEEPBIND = 8;

        [System.Runtime.InteropServices.DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string fileName, int flags);

        [System.Runtime.InteropServices.DllImport("libgtk-x11-2.0")]
        static extern bool gtk_init_check(IntPtr argc, IntPtr argv);

        static NativeLibraries()
        {
            dlopen("libjpeg.so.62", RTLD_NOW | RTLD_GLOBAL);
            try
            {
                gtk_init_check(IntPtr.Zero, IntPtr.Zero);
            }
            catch (DllNotFoundException)
            {
                // No GTK 2, nothing to start.
            }
            dlopen(Path.Combine(Path.GetDirectoryName(typeof(NativeLibraries).Assembly.Location), "libOpenCvSharpExtern.so"), RTLD_NOW | RTLD_DEEPBIND);
        }

        /// <summary>Runs the static constructor once.</summary>
        public static void Load()
        {
        }
    }

    /// <summary>An image of 8-bit channels, Bgr (three) or Gray (one), held as an OpenCV matrix.</summary>
    public class Image<TColor, TDepth> : IDisposable where TColor : struct
    {
        static readonly bool IsGray = typeof(TColor) == typeof(Gray);

        static Image()
        {
            NativeLibraries.Load();
        }

        internal Mat Mat;

        internal Image(Mat mat)
        {
            Mat = mat;
        }

        /// <summary>Reads the file and decodes it in this image's colour type.</summary>
        public Image(string fileName)
        {
            Mat = Cv2.ImDecode(File.ReadAllBytes(fileName), IsGray ? OpenCvSharp.ImreadModes.Grayscale : OpenCvSharp.ImreadModes.Color);
            if (Mat.Empty())
                throw new ArgumentException("Unable to decode image file " + fileName);
        }

        /// <summary>A black image of the given size.</summary>
        public Image(Size size)
        {
            Mat = new Mat(size.Height, size.Width, IsGray ? MatType.CV_8UC1 : MatType.CV_8UC3, OpenCvSharp.Scalar.All(0));
        }

        public int Width => Mat.Width;
        public int Height => Mat.Height;
        public Size Size => new Size(Mat.Width, Mat.Height);

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct
        {
            var result = new Mat();
            bool toGray = typeof(TOtherColor) == typeof(Gray);
            if (toGray == IsGray)
                Mat.CopyTo(result);
            else
                Cv2.CvtColor(Mat, result, toGray ? OpenCvSharp.ColorConversionCodes.BGR2GRAY : OpenCvSharp.ColorConversionCodes.GRAY2BGR);
            return new Image<TOtherColor, TOtherDepth>(result);
        }

        public Image<TColor, TDepth> PyrDown()
        {
            var result = new Mat();
            Cv2.PyrDown(Mat, result);
            return new Image<TColor, TDepth>(result);
        }

        public Image<TColor, TDepth> PyrUp()
        {
            var result = new Mat();
            Cv2.PyrUp(Mat, result);
            return new Image<TColor, TDepth>(result);
        }

        public Image<Gray, TDepth> Canny(double thresh, double threshLinking)
        {
            var result = new Mat();
            Cv2.Canny(Mat, result, thresh, threshLinking);
            return new Image<Gray, TDepth>(result);
        }

        /// <summary>Equalizes the histogram in place.</summary>
        public void _EqualizeHist()
        {
            Cv2.EqualizeHist(Mat, Mat);
        }

        /// <summary>Gaussian smoothing in place with a square kernel of the given size.</summary>
        public void _SmoothGaussian(int kernelSize)
        {
            Cv2.GaussianBlur(Mat, Mat, new OpenCvSharp.Size(kernelSize, kernelSize), 0);
        }

        /// <summary>Encodes by the file name's extension and writes the file.</summary>
        public void Save(string fileName)
        {
            Cv2.ImEncode(Path.GetExtension(fileName), Mat, out byte[] bytes);
            File.WriteAllBytes(fileName, bytes);
        }

        public void Dispose()
        {
            Mat?.Dispose();
            Mat = null;
        }
    }

    public static class CvInvoke
    {
        static CvInvoke()
        {
            NativeLibraries.Load();
        }

        public static void AbsDiff<TColor, TDepth>(Image<TColor, TDepth> src1, Image<TColor, TDepth> src2, Image<TColor, TDepth> dst) where TColor : struct
        {
            Cv2.Absdiff(src1.Mat, src2.Mat, dst.Mat);
        }

        /// <summary>Finds the contours of a binary image; no hierarchy is given back (the code passes null).</summary>
        public static void FindContours(Image<Gray, byte> image, VectorOfVectorOfPoint contours, object hierarchy, RetrType mode, ChainApproxMethod method)
        {
            Cv2.FindContours(image.Mat, out CvPoint[][] found, out _, (OpenCvSharp.RetrievalModes)mode, (OpenCvSharp.ContourApproximationModes)method);
            contours.Vectors = found.Select(c => new VectorOfPoint(VectorOfPoint.FromCv(c))).ToList();
        }

        public static void ApproxPolyDP(VectorOfPoint curve, VectorOfPoint approxCurve, double epsilon, bool closed)
        {
            approxCurve.Points = VectorOfPoint.FromCv(Cv2.ApproxPolyDP(curve.ToCv(), epsilon, closed));
        }

        public static double ArcLength(VectorOfPoint curve, bool isClosed) => Cv2.ArcLength(curve.ToCv(), isClosed);

        public static bool IsContourConvex(VectorOfPoint contour) => Cv2.IsContourConvex(contour.ToCv());

        public static double ContourArea(VectorOfPoint contour, bool oriented) => Cv2.ContourArea(contour.ToCv(), oriented);

        public static RotatedRect MinAreaRect(VectorOfPoint points)
        {
            var rect = Cv2.MinAreaRect(points.ToCv());
            return new RotatedRect { Center = new PointF(rect.Center.X, rect.Center.Y), Size = new SizeF(rect.Size.Width, rect.Size.Height) };
        }
    }

    public static class PointCollection
    {
        /// <summary>The segments between consecutive points, and from the last back to the first when closed.</summary>
        public static LineSegment2D[] PolyLine(Point[] points, bool closed)
        {
            int count = closed ? points.Length : points.Length - 1;
            var lines = new LineSegment2D[Math.Max(0, count)];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = new LineSegment2D(points[i], points[(i + 1) % points.Length]);
            return lines;
        }
    }
}
