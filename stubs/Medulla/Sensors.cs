// Stand-in for the host's 3D point-cloud viewer (FairyView.Sensors), a renderer: nothing is drawn.
// An open viewer asks its source for a frame on each UI pass and logs every new tick it gets.
using MDCS.SensorProtocols;

namespace FairyView.Sensors
{
    public enum Camera3DColorMode { Rgb, Depth }
    public enum Camera3DVisualStyle { Realistic, Graphic }

    public sealed class Camera3DViewerSettings
    {
        public float MaxDepthMm { get; set; } = 3000;
        public Camera3DColorMode ColorMode { get; set; }
        public Camera3DVisualStyle VisualStyle { get; set; }
    }

    public interface ICamera3DSource
    {
        string Name { get; }
        (System.Numerics.Vector3 Position, System.Numerics.Quaternion Rotation)? Pose { get; }
        bool TryGetFrame(out Camera3DFrameView frame);
    }

    /// <summary>One frame as the viewer draws it.</summary>
    public sealed record Camera3DFrameView(int Width, int Height, int Tick, int PointCount, int ValidPoints);

    public sealed class Camera3DFrameSplitter
    {
        public Camera3DFrameView Split(CameraPoint3D[] points, int width, int height, int tick, Camera3DPlane[]? planes, object owner) =>
            new(width, height, tick, points.Length, points.Count(p => p.depth > 0));
    }

    public sealed class Camera3DViewer
    {
        public static Action<string> Log = Console.WriteLine;
        readonly ICamera3DSource source;
        readonly Func<Panel, Panel> dock;
        Panel? panel;
        int lastTick = int.MinValue;

        public Camera3DViewer(ICamera3DSource source, Func<Panel, Panel> dock) { this.source = source; this.dock = dock; }
        public Camera3DViewerSettings Settings { get; } = new();
        public bool IsOpen { get; private set; }

        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            lastTick = int.MinValue;
            panel = dock(GUI.PromptPanel(Build));
        }

        public void Close()
        {
            panel?.Exit();
            panel = null;
            IsOpen = false;
        }

        void Build(PanelBuilder pb)
        {
            pb.Panel.ShowTitle("3D View - " + source.Name);
            if (pb.Closing()) { IsOpen = false; return; }
            if (!source.TryGetFrame(out var f) || f.Tick == lastTick) return;
            lastTick = f.Tick;
            Log($"[Viewer] {source.Name} tick={f.Tick} {f.Width}x{f.Height} points={f.PointCount} valid={f.ValidPoints} " +
                $"color={Settings.ColorMode} style={Settings.VisualStyle} maxDepth={Settings.MaxDepthMm}");
        }
    }
}
