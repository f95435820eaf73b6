// Stand-in for ScriptHookVDotNet v3's GTA.Math.Vector3: only the members the mod calls.
using System;
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            float length = Length();
            if (length == 0f) return;
            X /= length; Y /= length; Z /= length;
        }

        public Vector3 Normalized { get { Vector3 v = this; v.Normalize(); return v; } }

        public float DistanceTo(Vector3 position) => (position - this).Length();

        public float DistanceToSquared(Vector3 position)
        {
            Vector3 d = position - this;
            return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
        }

        /// <summary>The game's heading of this direction: degrees from north (+Y), counter-clockwise.</summary>
        public float ToHeading()
        {
            float heading = (float)(System.Math.Atan2(-X, Y) * 180.0 / System.Math.PI);
            return heading < 0f ? heading + 360f : heading;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "X:{0:0.00} Y:{1:0.00} Z:{2:0.00}", X, Y, Z);
    }
}
