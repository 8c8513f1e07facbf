// Stand-in for the Orbbec device SDK's filters (a device: plain stand-in): alignment and point
// cloud, and the three recommended depth filters with their config schemas. Each depth filter
// gives a new depth frame of the same size and units.
using System.Runtime.InteropServices;

namespace Orbbec
{
    public class Filter : IDisposable
    {
        readonly string name;
        readonly FilterConfigSchemaItem[] schema;
        protected readonly Dictionary<string, double> Values = new();
        bool enabled;

        protected Filter(string name, params (string key, double min, double max, double step, double def)[] items)
        {
            this.name = name;
            schema = items.Select(s => new FilterConfigSchemaItem { name = Marshal.StringToHGlobalAnsi(s.key), min = s.min, max = s.max, step = s.step, def = s.def }).ToArray();
            foreach (var s in items) Values[s.key] = s.def;
        }

        public string Name() => name;
        public bool IsEnabled() => enabled;
        public void Enable(bool enable) => enabled = enable;
        public IEnumerable<FilterConfigSchemaItem> GetConfigSchemaList() => schema;
        public double GetConfigValue(string key) => Values.TryGetValue(key, out var v) ? v : throw new ArgumentException("Unknown config " + key);
        public void SetConfigValue(string key, double value)
        {
            var item = schema.FirstOrDefault(s => Marshal.PtrToStringAnsi(s.name) == key);
            if (item.name == IntPtr.Zero || value < item.min || value > item.max) throw new ArgumentOutOfRangeException(key);
            Values[key] = value;
        }
        public virtual void Reset() { }
        public virtual Frame Process(Frame frame) => frame;
        public void Dispose() { }

        /// <summary>A copy of a depth frame whose values the filter then rewrites.</summary>
        protected static DepthFrame Copy(Frame frame) => (frame as DepthFrame ?? throw new ArgumentException("Depth frame expected.")).CreateFrameFromOtherFrame<DepthFrame>(true);
    }

    public sealed class AlignFilter : Filter
    {
        public AlignFilter(StreamType target) : base("AlignFilter") { }
        /// <summary>
        /// This stub ignores the setting; in the SDK it decides whether the aligned output takes
        /// the target stream's resolution.
        /// </summary>
        public void SetMatchTargetResolution(bool match) { }
        public override Frame Process(Frame frame)
        {
            var source = (Frameset)frame;
            ColorFrame color = source.GetColorFrame();
            DepthFrame depth = source.GetDepthFrame();
            if (color == null || depth == null) return null;
            if (color.Width != depth.Width || color.Height != depth.Height) throw new NotSupportedException("The stand-in aligns same-size frames only.");
            var set = new Frameset(IntPtr.Zero);
            source.CopyInfo(set);
            set.PushFrame(color);
            set.PushFrame(depth);
            return set;
        }
    }

    public sealed class PointCloudFilter : Filter
    {
        public PointCloudFilter() : base("PointCloudFilter") { }
        /// <summary>
        /// Both setters are no-ops here, so Process always yields plain XYZ points; the SDK applies
        /// the requested point format, such as coloured points, and the requested coordinate
        /// system.
        /// </summary>
        public void SetCreatePointFormat(Format format) { }
        public void SetCoordinateSystem(CoordinateSystemType type) { }
        /// <summary>Organised XYZ in mm from depth and the depth profile's intrinsics; no depth gives 0,0,0.</summary>
        public override Frame Process(Frame frame)
        {
            var depth = (DepthFrame)frame;
            var k = ((VideoStreamProfile)depth.GetStreamProfile()).GetIntrinsic();
            int w = (int)depth.Width, h = (int)depth.Height;
            var result = new PointsFrame { Type = FrameType.OB_FRAME_POINTS, Format = Format.OB_FORMAT_POINT, Data = Frame.Pinned(w * h * Marshal.SizeOf<Point>()) };
            depth.CopyInfo(result);
            var points = MemoryMarshal.Cast<byte, Point>(result.Data.AsSpan());
            var values = depth.Values;
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                {
                    float z = values[v * w + u] * depth.GetValueScale();
                    points[v * w + u] = z == 0 ? default : new Point { x = (u - k.cx) * z / k.fx, y = (v - k.cy) * z / k.fy, z = z };
                }
            return result;
        }
    }

    /// <summary>Zeroes isolated outliers (a pixel 10 % off both horizontal neighbours) in the ROI of each enabled sub-filter.</summary>
    public sealed class FalsePositiveFilter : Filter
    {
        static readonly string[] groups = { "fpebf", "fptsf", "fppaf" };
        static readonly string[] switches = { "fpEdgeBleedFilterEnable", "fpTextureSparsityFilterEnable", "fpPatternAmbiguityFilterEnable" };
        public FalsePositiveFilter() : base("FalsePositiveFilter",
            switches.Select((s, i) => (s, 0d, 1d, 1d, i == 0 ? 1d : 0d)).Concat(from g in groups from a in new[] { "X", "Y" } from m in new[] { "Min", "Max" }
                     select (g + "ROI" + m + a + "Ratio", 0d, 1d, 0.01d, m == "Min" ? 0d : 1d)).ToArray()) { }

        public override Frame Process(Frame frame)
        {
            var result = Copy(frame);
            var source = ((DepthFrame)frame).Values;
            var values = result.Values;
            int w = (int)result.Width, h = (int)result.Height;
            for (int g = 0; g < groups.Length; g++)
            {
                if (Values[switches[g]] != 1) continue;
                double R(string part) => Values[groups[g] + "ROI" + part + "Ratio"];
                for (int y = (int)(R("MinY") * h); y < (int)(R("MaxY") * h); y++)
                    for (int x = Math.Max(1, (int)(R("MinX") * w)); x < Math.Min(w - 1, (int)(R("MaxX") * w)); x++)
                    {
                        int i = y * w + x;
                        double d = source[i], limit = d * 0.1;
                        if (Math.Abs(d - source[i - 1]) > limit && Math.Abs(d - source[i + 1]) > limit) values[i] = 0;
                    }
            }
            return result;
        }
    }

    /// <summary>Edge-preserving smoothing along each row, magnitude passes.</summary>
    public sealed class SpatialAdvancedFilter : Filter
    {
        public SpatialAdvancedFilter() : base("SpatialAdvancedFilter", ("alpha", 0.1, 1, 0.01, 0.5), ("diff_threshold", 1, 250, 1, 50), ("magnitude", 1, 5, 1, 1)) { }
        public override Frame Process(Frame frame)
        {
            var result = Copy(frame);
            var values = result.Values;
            int w = (int)result.Width;
            double alpha = Values["alpha"], threshold = Values["diff_threshold"];
            for (int pass = 0; pass < Values["magnitude"]; pass++)
                for (int row = 0; row < values.Length; row += w)
                    for (int i = row + 1; i < row + w; i++)
                        if (values[i] != 0 && values[i - 1] != 0 && Math.Abs(values[i] - values[i - 1]) <= threshold)
                            values[i] = (ushort)Math.Round(alpha * values[i] + (1 - alpha) * values[i - 1]);
            return result;
        }
    }

    /// <summary>Blends each pixel with its previous filtered value when they are close.</summary>
    public sealed class TemporalFilter : Filter
    {
        ushort[]? previous;
        public TemporalFilter() : base("TemporalFilter", ("diff_scale", 0, 1, 0.01, 0.1), ("weight", 0.1, 1, 0.01, 0.4)) { }
        public override void Reset() => previous = null;
        public override Frame Process(Frame frame)
        {
            var result = Copy(frame);
            var values = result.Values;
            double scale = Values["diff_scale"], weight = Values["weight"];
            if (previous?.Length == values.Length)
                for (int i = 0; i < values.Length; i++)
                    if (values[i] != 0 && previous[i] != 0 && Math.Abs(values[i] - previous[i]) <= scale * values[i])
                        values[i] = (ushort)Math.Round(weight * values[i] + (1 - weight) * previous[i]);
            previous = values.ToArray();
            return result;
        }
    }
}
