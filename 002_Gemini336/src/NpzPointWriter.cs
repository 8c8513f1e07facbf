/*
 * Records published point-cloud frames as NumPy .npz files on one long-running background task,
 * fed through a bounded queue, so the capture thread never waits for the disk. Each run writes into
 * its own folder, fname/camera/UTC-timestamp_guid. Each frame becomes frame-{sequence:D10}.npz, a
 * zip of .npy arrays: xyz (height x width x 3, float32 mm), color (height x width x 3, uint8 RGB),
 * depth (height x width, float32 mm) and metadata (the frame's JSON metadata as a 0-d unicode
 * array). Stop closes the queue; the worker drains what was accepted and then completes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Camera3D;
using MDCS.SensorProtocols;
namespace Gemini336;
internal sealed class NpzPointWriter {
    sealed record Packet(CameraPoint3D[] Points, int Width, int Height, CameraFrameMetadata? Metadata);
    readonly BlockingCollection<Packet> queue = new(4);
    readonly Task worker;
    int accepted, saved, skipped;
    volatile string? error;

    internal NpzPointWriter(string root, string cameraName) {
        DirectoryPath = Path.Combine(Path.GetFullPath(root), cameraName, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryPath);
        worker = Task.Factory.StartNew(WriteLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    internal string DirectoryPath { get; }
    internal bool IsCompleted => worker.IsCompleted;
    internal string Status => $"queued={Volatile.Read(ref accepted)} saved={Volatile.Read(ref saved)} skipped={Volatile.Read(ref skipped)} completed={IsCompleted} error={error ?? "none"}";

    /// <summary>
    /// Never blocks: a full queue counts the frame as skipped, and a stopped writer refuses it.
    /// The points array is kept as it is, since every published frame gets a new one.
    /// </summary>
    internal bool TryEnqueue(CameraPoint3D[] points, int width, int height, CameraFrameMetadata? metadata) {
        if (points == null || points.Length != width * height) return false;
        lock (queue) {
            if (queue.IsAddingCompleted) return false;
            if (!queue.TryAdd(new Packet(points, width, height, metadata))) { Interlocked.Increment(ref skipped); return false; }
            Interlocked.Increment(ref accepted);
            return true;
        }
    }
    internal void Stop() { lock (queue) if (!queue.IsAddingCompleted) queue.CompleteAdding(); }

    void WriteLoop() {
        try {
            foreach (var p in queue.GetConsumingEnumerable()) {
                int sequence = p.Metadata?.FrameSequence ?? saved;
                string path = Path.Combine(DirectoryPath, $"frame-{sequence:D10}.npz"), tmp = path + ".tmp";
                using (var zip = new ZipArchive(File.Create(tmp), ZipArchiveMode.Create)) {
                    var xyz = new byte[p.Points.Length * 12];
                    var color = new byte[p.Points.Length * 3];
                    var depth = new byte[p.Points.Length * 4];
                    for (int i = 0; i < p.Points.Length; i++) {
                        var q = p.Points[i];
                        BitConverter.TryWriteBytes(xyz.AsSpan(i * 12), q.X);
                        BitConverter.TryWriteBytes(xyz.AsSpan(i * 12 + 4), q.Y);
                        BitConverter.TryWriteBytes(xyz.AsSpan(i * 12 + 8), q.Z);
                        color[i * 3] = q.r; color[i * 3 + 1] = q.g; color[i * 3 + 2] = q.b;
                        BitConverter.TryWriteBytes(depth.AsSpan(i * 4), q.depth);
                    }
                    string json = JsonSerializer.Serialize(p.Metadata);
                    WriteArray(zip, "xyz", "<f4", $"({p.Height}, {p.Width}, 3)", xyz);
                    WriteArray(zip, "color", "|u1", $"({p.Height}, {p.Width}, 3)", color);
                    WriteArray(zip, "depth", "<f4", $"({p.Height}, {p.Width})", depth);
                    WriteArray(zip, "metadata", "<U" + json.EnumerateRunes().Count(), "()", new UTF32Encoding(false, false).GetBytes(json));
                }
                File.Move(tmp, path, true);
                Interlocked.Increment(ref saved);
            }
        }
        catch (Exception ex) { error = ex.Message; Stop(); }
        finally { Stop(); while (queue.TryTake(out _)) { } Console.WriteLine($"NPZ capture finished: {DirectoryPath} {Status}"); }
    }

    /// <summary>
    /// An .npy version 1.0 entry: magic, header length, a header dict padded with spaces to a
    /// multiple of 64 bytes, then the little-endian C-order data.
    /// </summary>
    static void WriteArray(ZipArchive zip, string name, string descr, string shape, byte[] data) {
        string header = "{'descr': '" + descr + "', 'fortran_order': False, 'shape': " + shape + ", }";
        header = header.PadRight((header.Length + 11 + 63) / 64 * 64 - 11) + "\n";
        using var s = zip.CreateEntry(name + ".npy", CompressionLevel.NoCompression).Open();
        s.Write(new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 });
        s.Write(BitConverter.GetBytes((ushort)header.Length));
        s.Write(Encoding.ASCII.GetBytes(header));
        s.Write(data);
    }
}
