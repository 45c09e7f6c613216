// Working replacement for the marker library (jp.nyatla.nyartoolkit.cs and NyARToolkitCSUtils): it finds a
// square marker in a BGRX frame, matches its pattern and computes its pose, written for this program alone.
// Only the members that the program calls. The camera is taken as a pinhole: the distortion values of the
// camera file are not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using jp.nyatla.nyartoolkit.cs.core;
using NyARToolkitCSUtils.NyAR;
using Vector2 = System.Numerics.Vector2;

namespace jp.nyatla.nyartoolkit.cs.core
{
    public class NyARIntSize
    {
        public int w, h;
    }

    // Camera file, big-endian: width, height (int), the 3x4 projection matrix and 4 distortion values (double).
    public class NyARParam
    {
        internal readonly double[] mat = new double[12];
        private readonly NyARIntSize size = new NyARIntSize();

        public void loadARParamFromFile(string i_filename)
        {
            byte[] b = File.ReadAllBytes(i_filename);
            Array.Reverse(b, 0, 4);
            Array.Reverse(b, 4, 4);
            size.w = BitConverter.ToInt32(b, 0);
            size.h = BitConverter.ToInt32(b, 4);
            for (int i = 0; i < 12; i++)
            {
                Array.Reverse(b, 8 + i * 8, 8);
                mat[i] = BitConverter.ToDouble(b, 8 + i * 8);
            }
        }

        public void changeScreenSize(int i_w, int i_h)
        {
            for (int i = 0; i < 4; i++)
            {
                mat[i] *= (double)i_w / size.w;
                mat[4 + i] *= (double)i_h / size.h;
            }
            size.w = i_w;
            size.h = i_h;
        }

        public NyARIntSize getScreenSize() { return size; }
    }

    // Pattern file: 4 directions, each the pattern turned a further quarter turn clockwise, each 3 colour
    // planes (in the raster's byte order) of rows of values 0..255.
    public class NyARCode
    {
        internal readonly int width, height;
        internal readonly double[][] directions = new double[4][];

        public NyARCode(int i_width, int i_height) { width = i_width; height = i_height; }

        public void loadARPattFromFile(string i_filename)
        {
            double[] v = File.ReadAllText(i_filename).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
            int n = 3 * width * height;
            for (int d = 0; d < 4; d++)
            {
                directions[d] = Normalize(v.Skip(d * n).Take(n).ToArray());
            }
        }

        // Mean removed and scaled to unit length, so that a dot product is the normalised correlation.
        internal static double[] Normalize(double[] v)
        {
            double mean = v.Average();
            double norm = Math.Sqrt(v.Sum(x => (x - mean) * (x - mean))) + 1e-9;
            return v.Select(x => (x - mean) / norm).ToArray();
        }
    }

    // The marker's pose in the camera frame (x right, y down, z forward): rotation and translation in mm.
    public class NyARTransMatResult
    {
        public readonly double[,] mat = new double[3, 4];
    }
}

namespace jp.nyatla.nyartoolkit.cs.detector
{
    public class NyARSingleDetectMarker
    {
        private static readonly int[] dx = { -1, 1, 0, 0 }, dy = { 0, 0, -1, 1 };
        private readonly NyARParam param;
        private readonly NyARCode code;
        private readonly double markerWidth;
        private bool continueMode;
        private double confidence;
        private Vector2[] corners;   // in the marker's order: top left, top right, bottom right, bottom left

        public NyARSingleDetectMarker(NyARParam i_param, NyARCode i_code, double i_marker_width, int i_input_raster_type, int i_profile_id)
        {
            param = i_param;
            code = i_code;
            markerWidth = i_marker_width;
        }

        public void setContinueMode(bool i_mode) { continueMode = i_mode; }

        public double getConfidence() { return confidence; }

        // Finds the dark regions (mean of the colour channels below the threshold) whose outline is a square,
        // and keeps the one whose pattern matches best.
        public bool detectMarkerLite(DsBGRX32Raster i_raster, int i_threshold)
        {
            int w = i_raster.width, h = i_raster.height;
            bool[] dark = new bool[w * h], seen = new bool[w * h];
            for (int i = 0; i < w * h; i++)
            {
                int p = i / w * i_raster.stride + i % w * 4;
                dark[i] = i_raster.buffer[p] + i_raster.buffer[p + 1] + i_raster.buffer[p + 2] < 3 * i_threshold;
            }
            bool found = false;
            double best = double.NegativeInfinity;
            Stack<int> stack = new Stack<int>();
            for (int s = 0; s < w * h; s++)
            {
                if (!dark[s] || seen[s]) { continue; }
                List<Vector2> outline = new List<Vector2>();
                Vector2 sum = Vector2.Zero;
                int count = 0;
                seen[s] = true;
                stack.Push(s);
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), px = p % w, py = p / w;
                    Vector2 centre = new Vector2(px + 0.5f, py + 0.5f);
                    sum += centre;
                    count++;
                    bool edge = false;
                    for (int k = 0; k < 4; k++)
                    {
                        int x = px + dx[k], y = py + dy[k];
                        if (x < 0 || y < 0 || x >= w || y >= h || !dark[y * w + x]) { edge = true; }
                        else if (!seen[y * w + x]) { seen[y * w + x] = true; stack.Push(y * w + x); }
                    }
                    if (edge) { outline.Add(centre); }
                }
                Vector2[] q = count < 100 ? null : FindSquare(sum / count, outline);
                if (q == null) { continue; }
                found = true;
                double[] sample = Sample(i_raster, q);
                for (int d = 0; d < 4; d++)
                {
                    double c = code.directions[d].Zip(sample, (a, b) => a * b).Sum();
                    if (c > best)
                    {
                        best = c;
                        corners = new[] { q[d], q[(d + 1) % 4], q[(d + 2) % 4], q[(d + 3) % 4] };
                    }
                }
            }
            confidence = found ? best : 0;
            return found;
        }

        private static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }

        // Four corners, clockwise on the screen, or null when the region is not a four-cornered square.
        private static Vector2[] FindSquare(Vector2 centre, List<Vector2> outline)
        {
            Vector2 c0 = outline.OrderBy(p => -Vector2.DistanceSquared(p, centre)).First();
            Vector2 c2 = outline.OrderBy(p => -Vector2.DistanceSquared(p, c0)).First();
            Vector2 c1 = outline.OrderBy(p => Cross(c2 - c0, p - c0)).First();
            Vector2 c3 = outline.OrderBy(p => -Cross(c2 - c0, p - c0)).First();
            float diagonal = Vector2.DistanceSquared(c0, c2);
            if (-Cross(c2 - c0, c1 - c0) < 0.2f * diagonal || Cross(c2 - c0, c3 - c0) < 0.2f * diagonal) { return null; }
            // Each side is fitted as a line through the outline pixels along it, moved half a pixel outward
            // from their centres; the corners are where neighbouring sides meet.
            Vector2[] rough = { c0, c1, c2, c3 }, point = new Vector2[4], along = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = rough[i], u = Vector2.Normalize(rough[(i + 1) % 4] - a);
                float length = Vector2.Distance(a, rough[(i + 1) % 4]);
                if (outline.Any(p => Cross(u, p - a) < -3)) { return null; }
                List<Vector2> side = outline.Where(p => Math.Abs(Cross(u, p - a)) < 3 && Math.Abs(Vector2.Dot(u, p - a) / length - 0.5f) < 0.4f).ToList();
                if (side.Count < 2) { return null; }
                Vector2 m = side.Aggregate(Vector2.Zero, (total, p) => total + p) / side.Count;
                double sxx = side.Sum(p => (p.X - m.X) * (p.X - m.X)), syy = side.Sum(p => (p.Y - m.Y) * (p.Y - m.Y));
                double angle = 0.5 * Math.Atan2(2 * side.Sum(p => (p.X - m.X) * (p.Y - m.Y)), sxx - syy);
                Vector2 d = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                along[i] = Vector2.Dot(d, u) < 0 ? -d : d;
                point[i] = m + 0.5f * new Vector2(along[i].Y, -along[i].X);
            }
            Vector2[] q = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 3) % 4;
                q[i] = point[j] + Cross(point[i] - point[j], along[i]) / Cross(along[j], along[i]) * along[j];
            }
            return q;
        }

        // The homography that takes the unit square (u right, v down) to the corners q0..q3, as a, b, c, d, e,
        // f, g, h in x = (a u + b v + c) / (g u + h v + 1), y = (d u + e v + f) / (g u + h v + 1).
        private static double[] SquareToQuad(Vector2[] q)
        {
            double sx = q[0].X - q[1].X + q[2].X - q[3].X, sy = q[0].Y - q[1].Y + q[2].Y - q[3].Y;
            double dx1 = q[1].X - q[2].X, dx2 = q[3].X - q[2].X, dy1 = q[1].Y - q[2].Y, dy2 = q[3].Y - q[2].Y;
            double den = dx1 * dy2 - dx2 * dy1;
            double g = (sx * dy2 - dx2 * sy) / den, h = (dx1 * sy - sx * dy1) / den;
            return new double[] {
                q[1].X - q[0].X + g * q[1].X, q[3].X - q[0].X + h * q[3].X, q[0].X,
                q[1].Y - q[0].Y + g * q[1].Y, q[3].Y - q[0].Y + h * q[3].Y, q[0].Y, g, h };
        }

        // The inner half of the marker (its black border is a quarter of the side on each side), read at the
        // centres of the pattern's cells, plane by plane.
        private double[] Sample(DsBGRX32Raster i_raster, Vector2[] q)
        {
            double[] m = SquareToQuad(q);
            double[] v = new double[3 * code.width * code.height];
            for (int r = 0; r < code.height; r++)
            {
                for (int c = 0; c < code.width; c++)
                {
                    double u = 0.25 + 0.5 * (c + 0.5) / code.width, t = 0.25 + 0.5 * (r + 0.5) / code.height;
                    double z = m[6] * u + m[7] * t + 1;
                    int x = (int)((m[0] * u + m[1] * t + m[2]) / z), y = (int)((m[3] * u + m[4] * t + m[5]) / z);
                    for (int ch = 0; ch < 3; ch++)
                    {
                        v[(ch * code.height + r) * code.width + c] = i_raster.buffer[y * i_raster.stride + x * 4 + ch];
                    }
                }
            }
            return NyARCode.Normalize(v);
        }

        // The pose from the homography of the marker's plane (origin at its centre, x to the right along its
        // top edge, y toward its top) into the image, taken apart with the camera's projection matrix.
        public void getTransmationMatrix(NyARTransMatResult o_result)
        {
            double[] m = SquareToQuad(corners);
            double[] k = param.mat;
            double[][] columns = {
                new[] { m[0] / markerWidth, m[3] / markerWidth, m[6] / markerWidth },
                new[] { -m[1] / markerWidth, -m[4] / markerWidth, -m[7] / markerWidth },
                new[] { 0.5 * (m[0] + m[1]) + m[2], 0.5 * (m[3] + m[4]) + m[5], 0.5 * (m[6] + m[7]) + 1 } };
            foreach (double[] col in columns)
            {
                col[1] = (col[1] - k[6] * col[2]) / k[5];
                col[0] = (col[0] - k[2] * col[2] - k[1] * col[1]) / k[0];
            }
            double sign = columns[2][2] < 0 ? -1 : 1;
            double scale = sign * 2 / (Length(columns[0]) + Length(columns[1]));
            double[] r1 = Unit(columns[0], sign);
            double along = Dot(r1, columns[1]) * sign;
            double[] r2 = Unit(new[] { sign * columns[1][0] - along * r1[0], sign * columns[1][1] - along * r1[1], sign * columns[1][2] - along * r1[2] }, 1);
            double[] r3 = { r1[1] * r2[2] - r1[2] * r2[1], r1[2] * r2[0] - r1[0] * r2[2], r1[0] * r2[1] - r1[1] * r2[0] };
            for (int i = 0; i < 3; i++)
            {
                o_result.mat[i, 0] = r1[i];
                o_result.mat[i, 1] = r2[i];
                o_result.mat[i, 2] = r3[i];
                o_result.mat[i, 3] = scale * columns[2][i];
            }
        }

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        private static double Length(double[] a) { return Math.Sqrt(Dot(a, a)); }

        private static double[] Unit(double[] a, double sign)
        {
            double s = sign / Length(a);
            return new[] { s * a[0], s * a[1], s * a[2] };
        }
    }
}

namespace NyARToolkitCSUtils.NyAR
{
    public class DsBGRX32Raster
    {
        public const int BUFFER_TYPE_BYTE1D_B8G8R8X8_32 = 1;
        internal readonly int width, height, stride;
        internal readonly byte[] buffer;

        public DsBGRX32Raster(int i_width, int i_height, int i_stride)
        {
            width = i_width;
            height = i_height;
            stride = i_stride;
            buffer = new byte[i_stride * i_height];
        }

        // Rows are turned top-down when the frame comes bottom-up.
        public void setBuffer(IntPtr i_buffer, bool i_flip_vertical)
        {
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(i_buffer + (i_flip_vertical ? height - 1 - y : y) * stride, buffer, y * stride, stride);
            }
        }

        public int getBufferType() { return BUFFER_TYPE_BYTE1D_B8G8R8X8_32; }
    }
}

namespace NyARToolkitCSUtils.Direct3d
{
    public class NyARD3dUtil
    {
        private const float Near = 10, Far = 10000;

        // The camera frame turned to Direct3D's right-handed view (y up, z toward the viewer), as row vectors.
        public void toD3dMatrix(NyARTransMatResult i_ny_result, ref Matrix o_result)
        {
            double[,] m = i_ny_result.mat;
            o_result = new Matrix {
                M11 = (float)m[0, 0], M12 = (float)-m[1, 0], M13 = (float)-m[2, 0],
                M21 = (float)m[0, 1], M22 = (float)-m[1, 1], M23 = (float)-m[2, 1],
                M31 = (float)m[0, 2], M32 = (float)-m[1, 2], M33 = (float)-m[2, 2],
                M41 = (float)m[0, 3], M42 = (float)-m[1, 3], M43 = (float)-m[2, 3], M44 = 1 };
        }

        // The projection of the camera matrix for a view that looks down -z, into Direct3D's clip space, so that
        // the viewport over the screen size puts each point on the pixel where the camera sees it.
        public void toCameraFrustumRH(NyARParam i_arparam, ref Matrix o_d3d_projection)
        {
            double[] k = i_arparam.mat;
            NyARIntSize s = i_arparam.getScreenSize();
            o_d3d_projection = new Matrix {
                M11 = (float)(2 * k[0] / s.w), M21 = (float)(-2 * k[1] / s.w), M31 = (float)(1 - 2 * k[2] / s.w),
                M22 = (float)(2 * k[5] / s.h), M32 = (float)(2 * k[6] / s.h - 1),
                M33 = Far / (Near - Far), M43 = Near * Far / (Near - Far), M34 = -1 };
        }
    }

    public class NyARSurface_XRGB32 : IDisposable
    {
        public readonly Surface d3d_surface = new Surface();

        public NyARSurface_XRGB32(Device i_device, int i_width, int i_height) { }

        // The frame is kept in the surface for the renderer.
        public void CopyFromXRGB32(DsBGRX32Raster i_raster) { d3d_surface.Pixels = (byte[])i_raster.buffer.Clone(); }

        public void Dispose() { d3d_surface.Dispose(); }
    }
}
