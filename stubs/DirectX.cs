// Stand-in for the Microsoft.DirectX math (Vector3, Matrix): the real math, handed on to System.Numerics.
// Row vectors, as Direct3D uses them. Only the members that the program calls.
using N = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }

        public static Vector3 operator *(float s, Vector3 v) { return new Vector3(s * v.X, s * v.Y, s * v.Z); }

        internal N.Vector3 ToNumerics() { return new N.Vector3(X, Y, Z); }
    }

    public struct Matrix
    {
        private N.Matrix4x4 m;

        public float M11 { get { return m.M11; } set { m.M11 = value; } }
        public float M12 { get { return m.M12; } set { m.M12 = value; } }
        public float M13 { get { return m.M13; } set { m.M13 = value; } }
        public float M14 { get { return m.M14; } set { m.M14 = value; } }
        public float M21 { get { return m.M21; } set { m.M21 = value; } }
        public float M22 { get { return m.M22; } set { m.M22 = value; } }
        public float M23 { get { return m.M23; } set { m.M23 = value; } }
        public float M24 { get { return m.M24; } set { m.M24 = value; } }
        public float M31 { get { return m.M31; } set { m.M31 = value; } }
        public float M32 { get { return m.M32; } set { m.M32 = value; } }
        public float M33 { get { return m.M33; } set { m.M33 = value; } }
        public float M34 { get { return m.M34; } set { m.M34 = value; } }
        public float M41 { get { return m.M41; } set { m.M41 = value; } }
        public float M42 { get { return m.M42; } set { m.M42 = value; } }
        public float M43 { get { return m.M43; } set { m.M43 = value; } }
        public float M44 { get { return m.M44; } set { m.M44 = value; } }

        public static Matrix operator *(Matrix a, Matrix b) { return new Matrix { m = a.m * b.m }; }

        public static Matrix Translation(float x, float y, float z) { return new Matrix { m = N.Matrix4x4.CreateTranslation(x, y, z) }; }

        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return new Matrix { m = N.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll) };
        }

        // System.Numerics looks the right-handed way: looking from eye towards at, left-handed, is looking
        // right-handed towards the point mirrored through the eye.
        public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
        {
            N.Vector3 e = eye.ToNumerics();
            return new Matrix { m = N.Matrix4x4.CreateLookAt(e, 2 * e - at.ToNumerics(), up.ToNumerics()) };
        }
    }
}
