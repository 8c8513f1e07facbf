/*
 * Checks the named capture-time mapping. Only one writer may hold a name at a time, and readers
 * see the bytes that writer stored. Once the writer is disposed the name can be taken again, and
 * file-backed opens reject a file of the wrong size or a missing file.
 */
using CameraTiming;
using Xunit;

public class CaptureTimeMappingTests
{
    [Fact]
    public void OneWriterAtATimeAndReadersSeeItsBytes()
    {
        string name = Shared.UniqueName("ctim");
        using (var writer = CaptureTimeMapping.CreateWriter(name))
        {
            Assert.True(writer.IsFileBacked);
            using (var view = writer.Map.CreateViewAccessor()) view.Write(100, 123456789L);
            // While the first writer is alive, a second writer on the same name must fail with an
            // IOException.
            Assert.ThrowsAny<IOException>(() => CaptureTimeMapping.CreateWriter(name));
            using var reader = CaptureTimeMapping.OpenReader(name);
            using var readView = reader.CreateViewAccessor(0, CaptureTimeMapping.Capacity, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
            Assert.Equal(123456789L, readView.ReadInt64(100));
        }
        CaptureTimeMapping.CreateWriter(name).Dispose();
        Assert.Throws<ArgumentException>(() => CaptureTimeMapping.LinuxPath(" "));
    }

    [Fact]
    public void AFileOfTheWrongSizeIsRejected()
    {
        string path = CaptureTimeMapping.LinuxPath(Shared.UniqueName("ctim"));
        File.WriteAllBytes(path, new byte[100]);
        Assert.Throws<InvalidDataException>(() => CaptureTimeMapping.CreateFileWriter(path));
        Assert.Throws<InvalidDataException>(() => CaptureTimeMapping.OpenFileReader(path));
        Assert.Throws<FileNotFoundException>(() => CaptureTimeMapping.OpenFileReader(path + ".missing"));
    }
}
