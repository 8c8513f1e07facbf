/*
 * Creates and opens a fixed-size shared-memory region, named per camera, that holds frame capture
 * times. On Windows it is a named mapping. On Linux it is a file, and the writer also holds a lock
 * file beside it with no sharing, so a second writer's open fails while the first holds it.
 * Readers open read-only and reject a file of the wrong size. The writer sizes a new empty file
 * and rejects any other length.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;

namespace CameraTiming;

internal sealed class CaptureTimeMapping : IDisposable
{
    /// <summary>
    /// 32 header bytes plus 128 slots of 64 bytes each. The reader places slot n at 32 + n * 64, so
    /// the last slot ends exactly at 8224.
    /// </summary>
    internal const int Capacity = 8192 + 32;
    private readonly FileStream? writerLease;

    internal MemoryMappedFile Map { get; }
    internal bool IsFileBacked => writerLease != null;

    private CaptureTimeMapping(MemoryMappedFile map, FileStream? lease)
    {
        Map = map;
        writerLease = lease;
    }

    internal static string LinuxPath(string cameraName)
    {
        if (string.IsNullOrWhiteSpace(cameraName)) throw new ArgumentException("Camera name is empty.");
        // The camera name is URI-escaped, so characters such as '/' cannot add path segments.
        return Path.Combine("/dev/shm", "Gemini336.FrameTime." + Uri.EscapeDataString(cameraName));
    }

    internal static CaptureTimeMapping CreateWriter(string cameraName)
    {
        if (OperatingSystem.IsWindows())
            return new CaptureTimeMapping(MemoryMappedFile.CreateOrOpen("Local\\Gemini336.FrameTime." + cameraName,
                Capacity, MemoryMappedFileAccess.ReadWrite), null);
        if (OperatingSystem.IsLinux()) return CreateFileWriter(LinuxPath(cameraName));
        throw new PlatformNotSupportedException("CTIM supports Windows and Linux.");
    }

    internal static MemoryMappedFile OpenReader(string cameraName)
    {
        if (OperatingSystem.IsWindows())
            return MemoryMappedFile.OpenExisting("Local\\Gemini336.FrameTime." + cameraName,
                MemoryMappedFileRights.Read);
        if (OperatingSystem.IsLinux()) return OpenFileReader(LinuxPath(cameraName));
        throw new PlatformNotSupportedException("CTIM supports Windows and Linux.");
    }

    internal static CaptureTimeMapping CreateFileWriter(string path)
    {
        FileStream? lease = null, file = null;
        try
        {
            lease = new FileStream(path + ".writer.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
            file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // A freshly created file has length 0 and is grown here; an existing file keeps its
            // length and must already match.
            if (file.Length == 0) file.SetLength(Capacity);
            if (file.Length != Capacity) throw new InvalidDataException("Invalid CTIM file size.");
            var map = MemoryMappedFile.CreateFromFile(file, null, Capacity, MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None, false);
            // Clearing the local stops the catch block from disposing a stream the map now owns;
            // leaveOpen is false, so disposing the map closes it.
            file = null; // owned by map
            return new CaptureTimeMapping(map, lease);
        }
        catch { file?.Dispose(); lease?.Dispose(); throw; }
    }

    internal static MemoryMappedFile OpenFileReader(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            if (file.Length != Capacity) throw new InvalidDataException("Invalid CTIM file size.");
            return MemoryMappedFile.CreateFromFile(file, null, Capacity, MemoryMappedFileAccess.Read,
                HandleInheritability.None, false);
        }
        catch { file.Dispose(); throw; }
    }

    public void Dispose()
    {
        // The finally releases the writer lock even if disposing the map throws.
        try { Map.Dispose(); }
        finally { writerLease?.Dispose(); }
    }
}
