/*
 * Keeps a named shared-memory ring of per-frame timing records: a 32-byte header, then 128 slots
 * of 64 bytes. The constructor resets the region and publishes the header, and each Publish
 * overwrites one slot between an odd and an even counter write.
 */
using System;
using System.IO.MemoryMappedFiles;
using CameraTiming;
using System.Runtime.InteropServices;
using System.Threading;

namespace Gemini336;

internal sealed class CameraCaptureTimePublisher : IDisposable
{
    private const int HeaderSize = 32;
    private const int EntrySize = 64;
    private const int SlotCount = 128;
    private const int Magic = 1296651331;
    private readonly CaptureTimeMapping map;
    private readonly MemoryMappedViewAccessor view;
    private readonly long session = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(),0) & long.MaxValue;
    private long writeSequence;

    public CameraCaptureTimePublisher(string cameraName)
    {
        map = CaptureTimeMapping.CreateWriter(cameraName);
        view = map.Map.CreateViewAccessor();
        // Magic is cleared first and written last after a barrier, so it appears only once the
        // zeroed slots, version and session are in place.
        view.Write(0, 0);
        view.WriteArray(HeaderSize, new byte[SlotCount * EntrySize], 0, SlotCount * EntrySize);
        view.Write(4, 1);
        view.Write(8, session);
        Thread.MemoryBarrier();
        view.Write(0, Magic);
    }

    public void Publish(int frameSequence, ulong colorCaptureUs, ulong depthCaptureUs, ulong globalCaptureUs, DateTime medullaReadAtUtc)
    {
        // The uint cast keeps negative sequences in range: -1 lands in slot 127.
        int offset = HeaderSize + (int)((uint)frameSequence % SlotCount) * EntrySize;
        // On call n the slot counter holds odd 2n-1 while fields change, then even 2n (1 then 2 on
        // the first call); an odd or changed counter marks a torn entry.
        long start = ++writeSequence * 2 - 1, end = start + 1;
        view.Write(offset, start);
        Thread.MemoryBarrier();
        view.Write(offset + 8, (long)frameSequence);
        view.Write(offset + 16, colorCaptureUs);
        view.Write(offset + 24, depthCaptureUs);
        view.Write(offset + 32, GlobalUtcTicks(globalCaptureUs));
        view.Write(offset + 40, medullaReadAtUtc.Ticks);
        view.Write(offset + 48, DateTime.UtcNow.Ticks);
        view.Write(offset + 56, session);
        Thread.MemoryBarrier();
        view.Write(offset, end);
    }

    private static long GlobalUtcTicks(ulong microseconds)
    {
        const long unixEpochTicks = 621_355_968_000_000_000;
        // Returns 0 for zero, overflowing, pre-2000 or more-than-a-second-ahead values; for
        // example, 1,000,000 µs falls in 1970, so it gives 0.
        if (microseconds == 0 || microseconds > (ulong)(DateTime.MaxValue.Ticks - unixEpochTicks) / 10) return 0;
        long utcTicks = unixEpochTicks + (long)microseconds * 10;
        return utcTicks >= new DateTime(2000, 1, 1).Ticks && utcTicks <= DateTime.UtcNow.AddSeconds(1).Ticks ? utcTicks : 0;
    }
    public void Dispose() { view.Dispose(); map.Dispose(); }
}
