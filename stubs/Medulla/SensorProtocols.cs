// Stand-in for the host's 3D camera wire format (MDCS.SensorProtocols). A frame is a 28-byte
// little-endian header (magic "C3DF", total frame length, tick, width, height, point count, plane
// count), then 20 bytes a point (X, Y, Z, depth as float32; r, g, b, intensity), then 16 bytes a
// plane (A, B, C, D as float32).
using System.Buffers.Binary;

namespace MDCS.SensorProtocols
{
    public struct CameraPoint3D
    {
        public float X, Y, Z, depth;
        public byte r, g, b, intensity;
    }

    /// <summary>A plane A*x + B*y + C*z + D = 0.</summary>
    public struct Camera3DPlane
    {
        public float A, B, C, D;
    }

    public struct Camera3DFrameHeader
    {
        public int Length, Tick, Width, Height, PointCount, PlaneCount;
    }

    public sealed class Camera3DFrameData
    {
        public Camera3DFrameHeader Header;
        public int Width { get => Header.Width; set => Header.Width = value; }
        public int Height { get => Header.Height; set => Header.Height = value; }
        public int Tick { get => Header.Tick; set => Header.Tick = value; }
        public CameraPoint3D[] Points { get; set; } = Array.Empty<CameraPoint3D>();
        public Camera3DPlane[] Planes { get; set; } = Array.Empty<Camera3DPlane>();
        public int PointCount => Points.Length;
    }

    public static class Camera3DWire
    {
        public const int HeaderSize = 28, PointSize = 20, PlaneSize = 16;
        const uint Magic = 0x46443343; // "C3DF"

        public static int Measure(int pointCount, Camera3DPlane[] planes) =>
            checked(HeaderSize + pointCount * PointSize + planes.Length * PlaneSize);

        public static void Write(Span<byte> dest, ref Camera3DFrameHeader header, ReadOnlySpan<CameraPoint3D> points, ReadOnlySpan<Camera3DPlane> planes)
        {
            header.PointCount = points.Length;
            header.PlaneCount = planes.Length;
            header.Length = HeaderSize + points.Length * PointSize + planes.Length * PlaneSize;
            if (dest.Length < header.Length) throw new ArgumentException("Destination is shorter than the frame.");
            BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
            int[] fields = { header.Length, header.Tick, header.Width, header.Height, header.PointCount, header.PlaneCount };
            for (int i = 0; i < fields.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(dest[(4 + 4 * i)..], fields[i]);
            var at = dest[HeaderSize..];
            foreach (var p in points)
            {
                BinaryPrimitives.WriteSingleLittleEndian(at, p.X);
                BinaryPrimitives.WriteSingleLittleEndian(at[4..], p.Y);
                BinaryPrimitives.WriteSingleLittleEndian(at[8..], p.Z);
                BinaryPrimitives.WriteSingleLittleEndian(at[12..], p.depth);
                at[16] = p.r; at[17] = p.g; at[18] = p.b; at[19] = p.intensity;
                at = at[PointSize..];
            }
            foreach (var q in planes)
            {
                BinaryPrimitives.WriteSingleLittleEndian(at, q.A);
                BinaryPrimitives.WriteSingleLittleEndian(at[4..], q.B);
                BinaryPrimitives.WriteSingleLittleEndian(at[8..], q.C);
                BinaryPrimitives.WriteSingleLittleEndian(at[12..], q.D);
                at = at[PlaneSize..];
            }
        }

        /// <summary>The total length the header gives, or -1 when the bytes do not start a frame.</summary>
        public static int ReadFrameLength(ReadOnlySpan<byte> bytes) =>
            bytes.Length >= HeaderSize && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic
                ? BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]) : -1;

        /// <summary>Reads the frame at the start of bytes; trailing bytes are left alone.</summary>
        public static bool TryDeserialize(byte[] bytes, out Camera3DFrameData frame)
        {
            frame = null;
            ReadOnlySpan<byte> s = bytes;
            int length = ReadFrameLength(s);
            if (length < HeaderSize || length > s.Length) return false;
            static int Int(ReadOnlySpan<byte> s, int i) => BinaryPrimitives.ReadInt32LittleEndian(s[(4 + 4 * i)..]);
            int points = Int(s, 4), planes = Int(s, 5);
            if (points < 0 || planes < 0 || (long)HeaderSize + (long)points * PointSize + (long)planes * PlaneSize != length) return false;
            var data = new Camera3DFrameData { Tick = Int(s, 1), Width = Int(s, 2), Height = Int(s, 3),
                Points = new CameraPoint3D[points], Planes = new Camera3DPlane[planes] };
            var at = s[HeaderSize..length];
            static float F(ReadOnlySpan<byte> a, int o) => BinaryPrimitives.ReadSingleLittleEndian(a[o..]);
            for (int i = 0; i < points; i++, at = at[PointSize..])
                data.Points[i] = new CameraPoint3D { X = F(at, 0), Y = F(at, 4), Z = F(at, 8), depth = F(at, 12), r = at[16], g = at[17], b = at[18], intensity = at[19] };
            for (int i = 0; i < planes; i++, at = at[PlaneSize..])
                data.Planes[i] = new Camera3DPlane { A = F(at, 0), B = F(at, 4), C = F(at, 8), D = F(at, 12) };
            frame = data;
            return true;
        }
    }
}
