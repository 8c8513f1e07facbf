// Test helpers: the latest payload the shared-memory stand-in holds, frames for .cam files, and
// console capture. The GUI and shared memory are process-wide, so tests run one at a time.
using Camera3D;
using Foundation;
using MDCS.SensorProtocols;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Shared
{
    public static string UniqueName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..8];

    public static byte[]? Latest(string name)
    {
        string path = SharedMemory.PathOf(name);
        if (!File.Exists(path)) return null;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[SharedMemory.HeaderSize];
        fs.ReadExactly(header);
        var payload = new byte[BitConverter.ToInt32(header, 0)];
        fs.ReadExactly(payload);
        return payload;
    }

    public static CameraPoint3D[] Points(int count) =>
        Enumerable.Range(0, count).Select(i => new CameraPoint3D { X = i, Y = 1, Z = 2, depth = i, r = (byte)i }).ToArray();

    public static byte[] Cam(int tick, CameraPoint3D[] points, int width, int height, CameraFrameMetadata? metadata) =>
        Camera3DRecord.Serialize(new Camera3DFrameData { Tick = tick, Width = width, Height = height, Points = points }, metadata);

    public static string Console(Action action)
    {
        var old = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(TextWriter.Synchronized(sw));
        try { action(); }
        finally { System.Console.SetOut(old); }
        return sw.ToString();
    }
}
