// Stand-in for the host's shared memory (Foundation.SharedMemory): a file named after the object
// in /dev/shm (the temp folder where there is none), mapped with MemoryMappedFile. It holds the
// latest payload after an 8-byte header: the payload length (int32) and a post counter (int32),
// which is raised after each payload is complete.
using System.IO.MemoryMappedFiles;

namespace Foundation
{
    public sealed class SharedMemory : IDisposable
    {
        public const int HeaderSize = 8;
        /// <summary>Fills the payload area at dest (capacity bytes) and returns the bytes written.</summary>
        public delegate int PointerWriter(IntPtr dest, int capacity);

        readonly MemoryMappedFile map;
        readonly MemoryMappedViewAccessor view;
        readonly int capacity;
        readonly object gate = new();
        int counter;

        public static string PathOf(string name) =>
            Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), name);

        public SharedMemory(string name, int capacity)
        {
            this.capacity = capacity;
            map = MemoryMappedFile.CreateFromFile(PathOf(name), FileMode.OpenOrCreate, null, HeaderSize + capacity);
            view = map.CreateViewAccessor();
        }

        public void Post(byte[] bytes, bool flag)
        {
            if (bytes.Length > capacity) throw new ArgumentException($"Payload of {bytes.Length} bytes exceeds {capacity}.");
            lock (gate)
            {
                view.WriteArray(HeaderSize, bytes, 0, bytes.Length);
                Commit(bytes.Length);
            }
        }

        public unsafe void WritePointer(int size, PointerWriter writer)
        {
            if (size > capacity) throw new ArgumentException($"Payload of {size} bytes exceeds {capacity}.");
            lock (gate)
            {
                byte* basePtr = null;
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
                try { Commit(writer((IntPtr)(basePtr + view.PointerOffset + HeaderSize), capacity)); }
                finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
            }
        }

        void Commit(int length)
        {
            view.Write(0, length);
            Thread.MemoryBarrier();
            view.Write(4, ++counter);
        }

        public void Dispose() { view.Dispose(); map.Dispose(); }
    }
}
