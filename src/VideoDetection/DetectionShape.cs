using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.IO;
using System.Linq;

namespace VideoDetection
{
    public class DetectionShape
    {
        public const double DefaultCannyThreshold = 50.00d;
        public const double DefaultCannyThresholdLinking = 20.00d;
        public const int DefaultFittingAngle = 10;
        public const int DefaultLineResolution = 1;
        public static string ErrorMessage;

        /// <summary>
        /// Finds a four-cornered area from the difference of two pictures of the same size; returns
        /// null and sets ErrorMessage on failure.
        /// </summary>
        public static Point[] DetectPolygon(string fileName1, string fileName2, int cannyDetectorIndex)
        {
            try
            {
				string sourceFolder = Path.GetDirectoryName(fileName1);
				
                double[] v = GetCannyThreshold(cannyDetectorIndex);
                double cannyThreshold = v[0];
                double cannyThresholdLinking = v[1];

                using (Image<Bgr, Byte> image1 = new Image<Bgr, Byte>(fileName1))
                using (Image<Bgr, Byte> image2 = new Image<Bgr, Byte>(fileName2))
                using (Image<Bgr, byte> vertex = new Image<Bgr, byte>(image1.Size))
                {
                    CvInvoke.AbsDiff(image1, image2, vertex);

                    using (Image<Gray, byte> gray = vertex.Convert<Gray, byte>())
                    using (Image<Gray, byte> down = gray.PyrDown())
                    using (Image<Gray, byte> up = down.PyrUp())
                    using (Image<Gray, byte> cannyEdges = up.Canny(cannyThreshold, cannyThresholdLinking))
                    {
						cannyEdges._EqualizeHist();
                        cannyEdges._SmoothGaussian(3);
						// The edge image is written next to the first input file, overwriting any
						// earlier result.
						cannyEdges.Save(sourceFolder + @"\CalibrationResult.png");

                        //Find vertices
                        List<VectorOfPoint> polygons = new List<VectorOfPoint>();

                        using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
                        {
                            CvInvoke.FindContours(cannyEdges, contours, null, Emgu.CV.CvEnum.RetrType.List, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);
                            for (int i = 0; i < contours.Size; i++)
                            {
                                VectorOfPoint contour = contours[i];
                                using (VectorOfPoint approxContour = new VectorOfPoint())
                                {
                                    // Only convex contours larger than one sixteenth of the frame
                                    // are kept, for example more than 30000 pixels at 800x600.
                                    int maxArea = cannyEdges.Width * cannyEdges.Height / 16;

                                    // Tolerance is 1% of the contour perimeter.
                                    CvInvoke.ApproxPolyDP(contour, approxContour, CvInvoke.ArcLength(contour, true) * 0.01, true);

                                    if (CvInvoke.IsContourConvex(approxContour) && CvInvoke.ContourArea(approxContour, false) > maxArea)
                                    {
                                        if (approxContour.Size >= 4)
                                        {
                                            LineSegment2D[] edges = PointCollection.PolyLine(approxContour.ToArray(), true);
                                            List<Point> points = new List<Point>();

                                            for (int j = 0; j < edges.Length; j++)
                                            {
                                                double angle = Math.Abs(edges[(j + 1) % edges.Length].GetExteriorAngleDegree(edges[j]));
                                                // Only corners turning by more than
                                                // DefaultFittingAngle degrees count, so almost
                                                // straight vertices are dropped before the
                                                // four-point test. The turn from edge j to edge
                                                // j + 1 is at point j + 1.
                                                if (angle > DefaultFittingAngle)
                                                    points.Add(approxContour.ToArray()[(j + 1) % edges.Length]);
                                            }

                                            if (points.Count == 4)
                                                polygons.Add(new VectorOfPoint(points.ToArray()));
                                        }
                                    }
								}
							}
						}

                        ApproximateAndExcludeSimilar(polygons);

                        return polygons.Count > 0 ? GetDetectedZone(polygons[0]) : null;
                    }
				}
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            return null;
        }

        private static void ApproximateAndExcludeSimilar(List<VectorOfPoint> polygons)
        {
	        if (polygons.Count > 1)
	        {
		        // Walks backward so RemoveAt does not shift the indexes still to be visited; index
		        // 0 is never removed.
		        for (int i = polygons.Count - 1; i > 0; i--)
		        {
                    VectorOfPoint current = polygons[i];
                    RotatedRect currentRect = CvInvoke.MinAreaRect(current);

					VectorOfPoint found = polygons.FirstOrDefault(p =>
					{
						if (p == current)
							return false;

                        RotatedRect r = CvInvoke.MinAreaRect(p);

						// Near duplicates are rectangles with centres under 1 pixel apart and
						// sizes within 1 pixel.
						return GetDistance(currentRect.Center, r.Center) < 1 && Math.Abs(currentRect.Size.Width - r.Size.Width) < 1f && Math.Abs(currentRect.Size.Height - r.Size.Height) < 1f;
					});

					if (found != null)
					{
						// The averaged polygon takes the place of the one found.
						polygons[polygons.IndexOf(found)] = CalculateMediane(found, current);
						polygons.RemoveAt(i);
					}
		        }
	        }
        }
        private static VectorOfPoint CalculateMediane(VectorOfPoint v1, VectorOfPoint v2)
        {
			if (v1.Size == v2.Size)
			{
				Point[] points = new Point[v1.Size];
				for (int i = 0; i < v1.Size; i++)
                    points[i] = CalculateMediane(v1[i], v2[i]);
				return new VectorOfPoint(points);
			}
            return null;
        }
        private static Point CalculateMediane(Point p1, Point p2)
        {
            // Integer division rounds toward zero, so 3 and 6 give 4.
            return new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
		}

		private static Point[] GetDetectedZone(VectorOfPoint vector)
		{
			if (vector.Size != 4)
				return null;

			// The corner nearest the image origin comes first and the rest follow in contour
			// order.
			int index = 0;
			double distance = 1000000;
			for (int i = 0; i < vector.Size; i++)
            {
                double d = GetDistance(PointF.Empty, Point.Round(vector[i]));
				if (d < distance)
				{
					distance = d;
					index = i;
				}
			}
			Point[] result = new Point[4];
			for (int i = 0; i<4; i++)
			{
				result[i] = vector[index % 4];
				index++;
			}
            return result;
		}

        private static double GetDistance(PointF p1, PointF p2)
        {
            double x = p1.X - p2.X;
            double y = p1.Y - p2.Y;
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Indexes outside 0..4 use the default pair; each pair keeps linking at 40% of the
        /// threshold.
        /// </summary>
        private static double[] GetCannyThreshold(int index)
        {
            switch (index)
            {
                case 0:
                    return new double[2] { 12.50d, 5.00d };
                case 1:
                    return new double[2] { 25.00d, 10.00d };
                case 2:
                    return new double[2] { DetectionShape.DefaultCannyThreshold, DetectionShape.DefaultCannyThresholdLinking };
                case 3:
                    return new double[2] { 75.00d, 30.00d };
                case 4:
                    return new double[2] { 100.00d, 40.00d };
                default:
                    return new double[2] { DetectionShape.DefaultCannyThreshold, DetectionShape.DefaultCannyThresholdLinking };
            }
        }
    }
}
