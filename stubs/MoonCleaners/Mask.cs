// Stand-in for the game's cleaning mask (MoonCleaners.MoonCleanMask and its Page), the
// cube-sphere cell layout behind it and the moon's sectors (MoonCleaners.MoonRegions).
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MoonCleaners
{
    /// <summary>
    /// The dust of one chunk (one cube face): pages of 257x257 bytes, keyed y*64+x. A page that
    /// is not in <see cref="pages"/> is full dust (255 in raw and data).
    /// </summary>
    public class MoonCleanMask : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Page> pages { get; set; }

        public MoonCleanMask()
        {
            pages = new Il2CppSystem.Collections.Generic.Dictionary<int, Page>();
        }

        /// <summary>
        /// 256x256 owned cells plus a 257th column and row that mirror the first column / row of
        /// the right / lower neighbour page. raw is lowered by painting, data by polishing; 255 =
        /// full dust. A page may share its arrays (dataShared/rawShared): a writer calls
        /// OwnData/OwnRaw before writing into it.
        /// </summary>
        public class Page : Il2CppSystem.Object
        {
            public const int Length = CubeSphere.PageLength;

            private Il2CppStructArray<byte> _data;
            private Il2CppStructArray<byte> _raw;
            // The managed arrays inside _data/_raw, read and written in place (null for a null array).
            internal byte[] DataBuf { get { return _data == null ? null : _data.ManagedArray; } }
            internal byte[] RawBuf { get { return _raw == null ? null : _raw.ManagedArray; } }
            // Sum of the owned raw cells (256x256), valid while rawSummed is true.
            internal long Sum;

            public Il2CppStructArray<byte> data { get { return _data; } }
            public Il2CppStructArray<byte> raw { get { return _raw; } }
            public bool dataShared { get; set; }
            public bool rawShared { get; set; }
            public int slot { get; set; }
            public int fadeSlot { get; set; }
            public bool saveDirty { get; set; }
            public bool bankDirty { get; set; }
            public bool changedWhole { get; set; }
            public bool crewChanged { get; set; }
            public bool quiet { get; set; }
            public bool rawSummed { get; set; }
            public int changedX0 { get; set; }
            public int changedY0 { get; set; }
            public int changedX1 { get; set; }
            public int changedY1 { get; set; }

            /// <summary>A fresh page: two separate arrays of full dust.</summary>
            public Page(int slot)
            {
                _data = NewFull();
                _raw = NewFull();
                this.slot = slot;
                fadeSlot = -1;
                saveDirty = true;
                bankDirty = true;
                changedWhole = true;
                ClearBox();
            }

            /// <summary>A page over existing arrays (for example a bank copy): both stay shared.</summary>
            public Page(int slot, Il2CppStructArray<byte> data, Il2CppStructArray<byte> raw)
            {
                _data = data;
                _raw = raw;
                dataShared = true;
                rawShared = true;
                this.slot = slot;
                fadeSlot = -1;
                ClearBox();
            }

            /// <summary>Gives the page its own copy of data if it is shared; otherwise nothing.</summary>
            public void OwnData()
            {
                if (!dataShared) return;
                _data = CopyOf(DataBuf);
                dataShared = false;
            }

            /// <summary>Gives the page its own copy of raw if it is shared; otherwise nothing.</summary>
            public void OwnRaw()
            {
                if (!rawShared) return;
                _raw = CopyOf(RawBuf);
                rawShared = false;
            }

            /// <summary>
            /// Marks one cell (0..256 on each axis) as changed: the change box grows to hold it,
            /// the page needs saving, and its dust sum must be counted again.
            /// </summary>
            public void Changed(int x, int y)
            {
                Grow(x, y);
                rawSummed = false;
            }

            internal void Grow(int x, int y)
            {
                if (x < changedX0) changedX0 = x;
                if (x > changedX1) changedX1 = x;
                if (y < changedY0) changedY0 = y;
                if (y > changedY1) changedY1 = y;
                saveDirty = true;
                bankDirty = true;
            }

            private void ClearBox()
            {
                changedX0 = CubeSphere.Stride;
                changedY0 = CubeSphere.Stride;
                changedX1 = -1;
                changedY1 = -1;
            }

            private static readonly byte[] Zero = new byte[Length];

            internal int R(int i) { return _raw.ManagedArray[i]; }
            internal int D(int i) { return _data.ManagedArray[i]; }
            internal void SetR(int i, int v) { _raw.ManagedArray[i] = (byte)v; }
            internal void SetD(int i, int v) { _data.ManagedArray[i] = (byte)v; }

            /// <summary>Both arrays may be written: shared ones are copied first.</summary>
            internal void MakeWritable()
            {
                if (rawShared) OwnRaw();
                if (dataShared) OwnData();
            }

            /// <summary>Points both arrays at the world's shared all-zero arrays (a clean page).</summary>
            internal void ShareZero(Il2CppStructArray<byte> zeroData, Il2CppStructArray<byte> zeroRaw)
            {
                _data = zeroData; dataShared = true;
                _raw = zeroRaw; rawShared = true;
                Sum = 0;
                rawSummed = true;
            }

            /// <summary>Counts the owned raw cells again.</summary>
            internal void Recount()
            {
                long s = 0;
                if (RawBuf != null)
                {
                    byte[] b = RawBuf;
                    for (int y = 0; y < CubeSphere.CellsPerPage; y++)
                    {
                        int row = y * CubeSphere.Stride;
                        for (int x = 0; x < CubeSphere.CellsPerPage; x++) s += b[row + x];
                    }
                }
                else s = CubeSphere.FullPageSum;   // no array: nothing was cleaned here
                Sum = s;
                rawSummed = true;
            }

            /// <summary>True when every byte of both arrays, mirrors included, is 0.</summary>
            internal bool AllZero()
            {
                var zero = new ReadOnlySpan<byte>(Zero);
                return new ReadOnlySpan<byte>(RawBuf).SequenceEqual(zero) && new ReadOnlySpan<byte>(DataBuf).SequenceEqual(zero);
            }

            private static Il2CppStructArray<byte> NewFull()
            {
                var arr = new Il2CppStructArray<byte>(Length);
                new Span<byte>(arr.ManagedArray).Fill(0xFF);
                return arr;
            }

            // A new page-long array with the first bytes of src (none for a null src).
            private static Il2CppStructArray<byte> CopyOf(byte[] src)
            {
                var arr = new Il2CppStructArray<byte>(Length);
                if (src != null) Array.Copy(src, arr.ManagedArray, Math.Min(src.Length, Length));
                return arr;
            }

            /// <summary>An all-zero array (the shared array of clean pages).</summary>
            internal static Il2CppStructArray<byte> NewZero()
            {
                return new Il2CppStructArray<byte>(Length);
            }
        }
    }

    /// <summary>
    /// The 24 sectors: the four quadrants of each cube face. Sector id = face*4 + q with
    /// q = (u >= 0.5 ? 1 : 0) + (v >= 0.5 ? 2 : 0), so a cell's sector follows from its chunk and
    /// its cell indices (i >= 8192, j >= 8192).
    /// </summary>
    public class MoonRegions : Il2CppSystem.Object
    {
        public int Count { get { return CubeSphere.Regions; } }

        /// <summary>The sector holding a direction from the moon centre; -1 for a zero vector.</summary>
        public int Find(Vector3 unitDirFromCentre)
        {
            double x = unitDirFromCentre.x, y = unitDirFromCentre.y, z = unitDirFromCentre.z;
            if (!(x * x + y * y + z * z > 1e-18)) return -1;
            int face = CubeSphere.FaceOf(x, y, z);
            double u, v;
            CubeSphere.ToUv(face, x, y, z, out u, out v);
            return CubeSphere.RegionOfUv(face, u, v);
        }

        /// <summary>The quadrant's four corners as unit directions, in boundary order.</summary>
        public Il2CppStructArray<Vector3> Corners(int region)
        {
            if (region < 0 || region >= CubeSphere.Regions) return null;
            int face = region / 4, q = region % 4;
            double u0 = (q & 1) != 0 ? 0.5 : 0.0, v0 = (q & 2) != 0 ? 0.5 : 0.0;
            double u1 = u0 + 0.5, v1 = v0 + 0.5;
            var c = new Vector3[4];
            c[0] = CubeSphere.DirOfUv(face, u0, v0).ToVector();
            c[1] = CubeSphere.DirOfUv(face, u1, v0).ToVector();
            c[2] = CubeSphere.DirOfUv(face, u1, v1).ToVector();
            c[3] = CubeSphere.DirOfUv(face, u0, v1).ToVector();
            return new Il2CppStructArray<Vector3>(c);
        }
    }

    /// <summary>A direction or point in double precision.</summary>
    internal struct D3
    {
        internal double x, y, z;
        internal D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        internal static D3 Of(Vector3 v) { return new D3(v.x, v.y, v.z); }
        internal double Dot(D3 o) { return x * o.x + y * o.y + z * o.z; }
        internal double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
        internal D3 Cross(D3 o) { return new D3(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x); }
        internal D3 Scale(double k) { return new D3(x * k, y * k, z * k); }
        internal D3 Plus(D3 o) { return new D3(x + o.x, y + o.y, z + o.z); }
        internal D3 Minus(D3 o) { return new D3(x - o.x, y - o.y, z - o.z); }
        internal D3 Unit() { double l = Length; return l > 0 ? Scale(1.0 / l) : this; }
        internal Vector3 ToVector() { return new Vector3((float)x, (float)y, (float)z); }
    }

    /// <summary>
    /// The cube-sphere mapping shared by every dust member.
    ///
    /// Faces (chunk ids) and their axes (normal n, u axis a, v axis b):
    ///   0 +X: n=(+1,0,0) a=(0,0,+1) b=(0,1,0)     1 -X: n=(-1,0,0) a=(0,0,-1) b=(0,1,0)
    ///   2 +Y: n=(0,+1,0) a=(1,0,0)  b=(0,0,+1)    3 -Y: n=(0,-1,0) a=(1,0,0)  b=(0,0,-1)
    ///   4 +Z: n=(0,0,+1) a=(-1,0,0) b=(0,1,0)     5 -Z: n=(0,0,-1) a=(1,0,0)  b=(0,1,0)
    /// A direction d belongs to the face of its largest absolute component (ties: x, then y, then z).
    /// Equal-angle projection: s = (d.a)/(d.n), t = (d.b)/(d.n), u = (atan(s)/(pi/4) + 1)/2,
    /// v = (atan(t)/(pi/4) + 1)/2, both 0..1. Cell (i, j) = (floor(u*16384), floor(v*16384)); its
    /// centre is at u = (i+0.5)/16384. Page (px, py) = (i/256, j/256), key py*64+px, index in the
    /// page (j%256)*257 + (i%256). Metres are measured along the surface of radius 40.
    /// </summary>
    internal static class CubeSphere
    {
        internal const int Cells = 16384;
        internal const int PagesPerAxis = 64;
        internal const int CellsPerPage = 256;
        internal const int Stride = 257;
        internal const int PageLength = Stride * Stride;
        internal const int Faces = 6;
        internal const int Regions = Faces * 4;
        internal const int PagesPerRegion = 32 * 32;
        internal const long FullPageSum = 255L * CellsPerPage * CellsPerPage;
        internal const long FullRegionSum = FullPageSum * PagesPerRegion;

        internal static readonly D3[] N =
        {
            new D3(1, 0, 0), new D3(-1, 0, 0), new D3(0, 1, 0), new D3(0, -1, 0), new D3(0, 0, 1), new D3(0, 0, -1)
        };
        internal static readonly D3[] A =
        {
            new D3(0, 0, 1), new D3(0, 0, -1), new D3(1, 0, 0), new D3(1, 0, 0), new D3(-1, 0, 0), new D3(1, 0, 0)
        };
        internal static readonly D3[] B =
        {
            new D3(0, 1, 0), new D3(0, 1, 0), new D3(0, 0, 1), new D3(0, 0, -1), new D3(0, 1, 0), new D3(0, 1, 0)
        };

        internal static int FaceOf(double x, double y, double z)
        {
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            if (ax >= ay && ax >= az) return x >= 0 ? 0 : 1;
            if (ay >= az) return y >= 0 ? 2 : 3;
            return z >= 0 ? 4 : 5;
        }

        /// <summary>Equal-angle u, v of a direction on a face (d.n must be positive).</summary>
        internal static void ToUv(int face, double x, double y, double z, out double u, out double v)
        {
            D3 d = new D3(x, y, z);
            double dn = d.Dot(N[face]);
            double s = d.Dot(A[face]) / dn, t = d.Dot(B[face]) / dn;
            u = (Math.Atan(s) / (Math.PI / 4) + 1) * 0.5;
            v = (Math.Atan(t) / (Math.PI / 4) + 1) * 0.5;
        }

        /// <summary>The unit direction at (u, v) of a face.</summary>
        internal static D3 DirOfUv(int face, double u, double v)
        {
            double s = Math.Tan((2 * u - 1) * Math.PI / 4), t = Math.Tan((2 * v - 1) * Math.PI / 4);
            return N[face].Plus(A[face].Scale(s)).Plus(B[face].Scale(t)).Unit();
        }

        /// <summary>Gnomonic coordinate (s or t) of the centre of cell index i.</summary>
        internal static double CoordOfIndex(int i)
        {
            return Math.Tan(((i + 0.5) / Cells * 2.0 - 1.0) * Math.PI / 4);
        }

        internal static int IndexOfUv(double u)
        {
            int i = (int)Math.Floor(u * Cells);
            return i < 0 ? 0 : (i >= Cells ? Cells - 1 : i);
        }

        internal static int RegionOfUv(int face, double u, double v)
        {
            return face * 4 + (u >= 0.5 ? 1 : 0) + (v >= 0.5 ? 2 : 0);
        }

        internal static int RegionOfPage(int face, int px, int py)
        {
            return face * 4 + (px >= PagesPerAxis / 2 ? 1 : 0) + (py >= PagesPerAxis / 2 ? 2 : 0);
        }

        /// <summary>Angle between a unit direction and the great-circle arc p0..p1 (unit vectors).</summary>
        internal static double AngleToArc(D3 d, D3 p0, D3 p1)
        {
            D3 m = p0.Cross(p1);
            double ml = m.Length;
            double a0 = Angle(d, p0), a1 = Angle(d, p1);
            double end = Math.Min(a0, a1);
            if (ml < 1e-12) return end;
            m = m.Scale(1.0 / ml);
            double h = d.Dot(m);
            D3 q = d.Minus(m.Scale(h));
            if (q.Length < 1e-12) return end;
            q = q.Unit();
            if (p0.Cross(q).Dot(m) >= 0 && q.Cross(p1).Dot(m) >= 0)
                return Math.Asin(Math.Min(1.0, Math.Abs(h)));
            return end;
        }

        internal static double Angle(D3 a, D3 b)
        {
            return Math.Atan2(a.Cross(b).Length, a.Dot(b));
        }

        /// <summary>
        /// The u/v bounding box of the part of a stroke footprint (every direction within angle
        /// theta of the arc p0..p1) that lies on a face, from samples of the footprint's outline
        /// and of the face's border inside the footprint, widened by a few cells. False when the
        /// footprint misses the face.
        /// </summary>
        internal static bool Footprint(int face, D3 p0, D3 p1, double theta,
                                       out double u0, out double u1, out double v0, out double v1)
        {
            u0 = v0 = double.MaxValue;
            u1 = v1 = double.MinValue;
            D3 n = N[face], a = A[face], b = B[face];
            bool any = false;
            double arc = Angle(p0, p1);
            bool segment = arc > 1e-12;
            int caps = segment ? Math.Max(2, (int)Math.Ceiling(arc / Math.Max(theta * 0.5, 1e-6)) + 1) : 1;
            if (caps > 2048) caps = 2048;
            double step = segment ? arc / (caps - 1) : 0;
            double capTheta = theta + step * 0.5;
            const int K = 128;
            for (int c = 0; c < caps; c++)
            {
                D3 centre = segment ? Slerp(p0, p1, (double)c / (caps - 1)) : p0;
                D3 helper = Math.Abs(centre.y) < 0.9 ? new D3(0, 1, 0) : new D3(1, 0, 0);
                D3 e1 = centre.Cross(helper).Unit();
                D3 e2 = centre.Cross(e1);
                double ct = Math.Cos(capTheta), st = Math.Sin(capTheta);
                for (int k = -1; k < K; k++)
                {
                    D3 d;
                    if (k < 0) d = centre;
                    else
                    {
                        double phi = k * 2 * Math.PI / K;
                        d = centre.Scale(ct).Plus(e1.Scale(st * Math.Cos(phi))).Plus(e2.Scale(st * Math.Sin(phi)));
                    }
                    double dn = d.Dot(n);
                    if (!(dn > 1e-9)) continue;
                    double s = d.Dot(a) / dn, t = d.Dot(b) / dn;
                    if (s < -1 || s > 1 || t < -1 || t > 1) continue;
                    Extend(s, t, ref u0, ref u1, ref v0, ref v1);
                    any = true;
                }
            }
            // The face's border where it lies inside the footprint.
            const int E = 256;
            for (int side = 0; side < 4; side++)
            {
                for (int k = 0; k <= E; k++)
                {
                    double w = -1 + 2.0 * k / E;
                    double s = side == 0 ? -1 : side == 1 ? 1 : w;
                    double t = side == 2 ? -1 : side == 3 ? 1 : w;
                    D3 d = n.Plus(a.Scale(s)).Plus(b.Scale(t)).Unit();
                    double dist = segment ? AngleToArc(d, p0, p1) : Angle(d, p0);
                    if (dist > theta + 2.0 / E) continue;
                    Extend(s, t, ref u0, ref u1, ref v0, ref v1);
                    any = true;
                }
            }
            if (!any) return false;
            double pad = 4.0 / Cells;
            u0 = Math.Max(0, u0 - pad); v0 = Math.Max(0, v0 - pad);
            u1 = Math.Min(1, u1 + pad); v1 = Math.Min(1, v1 + pad);
            return u1 > u0 && v1 > v0;
        }

        private static void Extend(double s, double t, ref double u0, ref double u1, ref double v0, ref double v1)
        {
            double u = (Math.Atan(s) / (Math.PI / 4) + 1) * 0.5;
            double v = (Math.Atan(t) / (Math.PI / 4) + 1) * 0.5;
            if (u < u0) u0 = u;
            if (u > u1) u1 = u;
            if (v < v0) v0 = v;
            if (v > v1) v1 = v;
        }

        internal static D3 Slerp(D3 p0, D3 p1, double f)
        {
            double om = Angle(p0, p1);
            if (om < 1e-12) return p0;
            double so = Math.Sin(om);
            return p0.Scale(Math.Sin((1 - f) * om) / so).Plus(p1.Scale(Math.Sin(f * om) / so)).Unit();
        }
    }
}
