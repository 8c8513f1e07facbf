// Stand-in for the Orbbec device SDK's frames (a device: plain stand-in). Frame data lives in
// pinned managed arrays, so a pointer stays valid while the frame is referenced; Dispose frees
// nothing. Scene computes each frame of the stand-in device.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Orbbec
{
    public class Frame : IDisposable
    {
        internal byte[] Data = Array.Empty<byte>();
        internal FrameType Type;
        internal Format Format;
        internal StreamProfile? Profile;
        internal ulong Index, TimeStampUs, GlobalUs;

        public T As<T>() where T : Frame => this as T;
        public T CreateFrameFromOtherFrame<T>(bool copyData) where T : Frame
        {
            var copy = (Frame)MemberwiseClone();
            copy.Data = Pinned(Data.Length);
            if (copyData) Data.CopyTo(copy.Data, 0);
            return (T)copy;
        }
        public FrameType GetFrameType() => Type;
        public Format GetFormat() => Format;
        public StreamProfile GetStreamProfile() => Profile;
        public void SetStreamProfile(StreamProfile profile) => Profile = profile;
        public void CopyInfo(Frame target) { target.Index = Index; target.TimeStampUs = TimeStampUs; target.GlobalUs = GlobalUs; }
        public ulong GetDataSize() => (ulong)Data.Length;
        public IntPtr GetDataPtr() => Marshal.UnsafeAddrOfPinnedArrayElement(Data, 0);
        public ulong GetIndex() => Index;
        public ulong GetTimeStampUs() => TimeStampUs;
        public ulong GetTimeStamp() => TimeStampUs / 1000;
        public ulong GetGlobalTimeStampUs() => GlobalUs;
        public void Dispose() { }
        internal static byte[] Pinned(int length) => GC.AllocateArray<byte>(Math.Max(length, 1), pinned: true);
    }

    public class VideoFrame : Frame
    {
        internal uint Width, Height;
        public uint GetWidth() => Width;
        public uint GetHeight() => Height;
    }

    public sealed class ColorFrame : VideoFrame { }

    public sealed class DepthFrame : VideoFrame
    {
        /// <summary>
        /// Always 1 here, so depth values read as millimetres; the SDK reports the device's depth
        /// unit, which can be a fraction of a millimetre.
        /// </summary>
        public float GetValueScale() => 1.0f;
        internal Span<ushort> Values => MemoryMarshal.Cast<byte, ushort>(Data.AsSpan(0, (int)(Width * Height * 2)));
    }

    public sealed class PointsFrame : Frame
    {
        /// <summary>
        /// Always 1 here; the SDK reports the scale that converts stored point positions to
        /// millimetres.
        /// </summary>
        public float GetPositionValueScale() => 1.0f;
    }

    public sealed class Frameset : Frame
    {
        readonly List<Frame> frames = new();
        public Frameset(IntPtr handle) { Type = FrameType.OB_FRAME_SET; }
        public void PushFrame(Frame frame) { frames.RemoveAll(f => f.Type == frame.Type); frames.Add(frame); }
        public ColorFrame GetColorFrame() => frames.OfType<ColorFrame>().FirstOrDefault();
        public DepthFrame GetDepthFrame() => frames.OfType<DepthFrame>().FirstOrDefault();
    }

    static class Scene
    {
        static readonly DateTime epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A slanted floor (depth in mm rising from 600 at the top row to 2000 at the bottom) with a
        /// wave that moves with the frame index, a grid of holes (depth 0) and a colour gradient.
        /// </summary>
        internal static Frameset Render(VideoStreamProfile colorProfile, VideoStreamProfile depthProfile, ulong index)
        {
            uint w = colorProfile.GetWidth(), h = colorProfile.GetHeight();
            ulong deviceUs = (ulong)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1e6);
            ulong globalUs = (ulong)((DateTime.UtcNow - epoch).Ticks / 10);
            var color = new ColorFrame { Type = FrameType.OB_FRAME_COLOR, Format = Format.OB_FORMAT_BGR, Width = w, Height = h, Profile = colorProfile, Data = Frame.Pinned((int)(w * h * 3)) };
            var depth = new DepthFrame { Type = FrameType.OB_FRAME_DEPTH, Format = Format.OB_FORMAT_Y16, Width = depthProfile.GetWidth(), Height = depthProfile.GetHeight(), Profile = depthProfile };
            depth.Data = Frame.Pinned((int)(depth.Width * depth.Height * 2));
            var wave = Enumerable.Range(0, (int)depth.Width).Select(x => 150 * Math.Sin(2 * Math.PI * (x / (double)depth.Width + index / 50.0))).ToArray();
            var values = depth.Values;
            for (int y = 0; y < depth.Height; y++)
                for (int x = 0; x < depth.Width; x++)
                    values[y * (int)depth.Width + x] = (x / 32 + y / 32) % 9 == 0 ? (ushort)0 : (ushort)(600 + 1400.0 * y / depth.Height + wave[x]);
            for (int y = 0, i = 0; y < h; y++)
                for (int x = 0; x < w; x++, i += 3)
                {
                    color.Data[i] = (byte)(x * 255 / w);
                    color.Data[i + 1] = (byte)(y * 255 / h);
                    color.Data[i + 2] = (byte)(index * 8);
                }
            var set = new Frameset(IntPtr.Zero);
            foreach (Frame f in new Frame[] { color, depth, set }) { f.Index = index; f.TimeStampUs = deviceUs; f.GlobalUs = globalUs; }
            set.PushFrame(color);
            set.PushFrame(depth);
            return set;
        }
    }
}
