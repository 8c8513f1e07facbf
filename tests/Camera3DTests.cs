/*
 * Exercises the 3D camera module through its public objects: creating a driver by name, publishing
 * point frames, writing .cam capture files with optional metadata, building a rotation from yaw,
 * pitch and roll, and logging from the viewer. Each test builds its own camera with a name from
 * Shared.UniqueName, so the published frames and capture folders of one test don't collide with
 * those of another. The frame checks read back what Output published through Shared.Latest, or
 * what it wrote to disk, and decode it with Camera3DWire and Camera3DRecord.
 */
using System.Buffers.Binary;
using Camera3D;
using Camera3D.CameraTypes3D;
using FairyView;
using MDCS.SensorProtocols;
using Xunit;

public class Camera3DTests
{
    /// <summary>
    /// Width, height and point count are set separately, so a test can make them disagree. The
    /// scanC of 7 is the tick that later appears in the published frame and in the viewer log.
    /// </summary>
    static Camera3DIOObject Camera(int width, int height, int points)
    {
        var cam = new Camera3DIOObject { Name = Shared.UniqueName("c3d"), width = width, height = height, scanC = 7 };
        cam.cachedPoints = Shared.Points(points);
        return cam;
    }

    [Fact]
    public void InitCreatesADriverByNameAndRefusesUnknownNames()
    {
        var main = new Camera3D.MainIOObject { Name = "camera3d" };
        Assert.IsType<SimulateCamera3D>(main.init("Simulate", Array.Empty<object>()));
        object? unknown = null;
        // An unknown driver name yields null and prints a message to the console instead of
        // throwing.
        Assert.Contains("No such camera...", Shared.Console(() => unknown = main.init("Kinect", Array.Empty<object>())));
        Assert.Null(unknown);
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", main.version);
    }

    [Fact]
    public void OutputPublishesTheFrameWithItsMetadata()
    {
        var cam = Camera(5, 5, 25);
        // FrameSequence 7 matches the tick of 7 from scanC;
        // RecordRejectsMetadataOfAnotherFrameOrLength shows that a mismatched sequence is refused.
        cam.CaptureMetadata = new CameraFrameMetadata { FrameSequence = 7, SessionId = "s1", HasXyz = true };
        cam.Output();
        var bytes = Shared.Latest(cam.Name)!;
        Assert.True(Camera3DWire.TryDeserialize(bytes, out var frame));
        Assert.Equal((7, 5, 5, 25), (frame.Tick, frame.Width, frame.Height, frame.PointCount));
        Assert.Equal(4f, frame.Points[4].X);
        Assert.Equal("s1", Camera3DRecord.ReadMetadata(bytes)!.SessionId);
    }

    /// <summary>
    /// The first case has a matching count (4 × 5 = 20) yet still publishes nothing, so the check
    /// is more than width times height. The second case is one point short of 5 × 5.
    /// </summary>
    [Theory]
    [InlineData(4, 5, 20)]
    [InlineData(5, 5, 24)]
    public void OutputPublishesNothingForTooFewOrMismatchedPoints(int width, int height, int points)
    {
        var cam = Camera(width, height, points);
        cam.Output();
        Assert.Null(Shared.Latest(cam.Name));
    }

    [Fact]
    public void CaptureWritesCamFilesUnderTheSessionFolder()
    {
        var cam = Camera(5, 5, 25);
        cam.start_capture();
        // Once capture is on, Output throws when no capture folder has been set.
        var error = Assert.Throws<InvalidOperationException>(cam.Output);
        Assert.Equal("Set the capture folder before starting .cam capture.", error.Message);

        cam.fname = Path.Combine(Path.GetTempPath(), Shared.UniqueName("capture"));
        cam.scanC = 42;
        cam.Output();
        // Frame 42 has no metadata and goes to a "legacy" folder. Frame 43 carries session "run1"
        // and goes to a folder of that name. Each file is named by its tick, padded to ten digits.
        cam.CaptureMetadata = new CameraFrameMetadata { FrameSequence = 43, SessionId = "run1" };
        cam.scanC = 43;
        cam.Output();
        // After stop_capture, Output for tick 44 writes no file, and the count of exactly two .cam
        // files checks that.
        cam.stop_capture();
        cam.CaptureMetadata = null;
        cam.scanC = 44;
        cam.Output();
        var legacy = Path.Combine(cam.fname, cam.Name, "legacy", "Camera3D-0000000042.cam");
        Assert.True(Camera3DWire.TryDeserialize(File.ReadAllBytes(legacy), out var frame));
        Assert.Equal(42, frame.Tick);
        Assert.Equal(43, Camera3DRecord.ReadMetadata(File.ReadAllBytes(Path.Combine(cam.fname, cam.Name, "run1", "Camera3D-0000000043.cam")))!.FrameSequence);
        Assert.Equal(2, Directory.GetFiles(cam.fname, "*.cam", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void RecordRejectsMetadataOfAnotherFrameOrLength()
    {
        var points = Shared.Points(25);
        // Metadata whose FrameSequence (4) differs from the tick (3) is refused, and so is
        // metadata with Version 2.
        Assert.Throws<ArgumentException>(() => Shared.Cam(3, points, 5, 5, new CameraFrameMetadata { FrameSequence = 4 }));
        Assert.Throws<ArgumentException>(() => Shared.Cam(3, points, 5, 5, new CameraFrameMetadata { FrameSequence = 3, Version = 2 }));
        Assert.Null(Camera3DRecord.ReadMetadata(Shared.Cam(3, points, 5, 5, null)));

        var good = Shared.Cam(3, points, 5, 5, new CameraFrameMetadata { FrameSequence = 3 });
        Assert.Equal(3, Camera3DRecord.ReadMetadata(good)!.FrameSequence);
        var wrongSequence = (byte[])good.Clone();
        // Overwriting the int at byte 8 with 9 makes the record disagree with its metadata's
        // sequence of 3, and ReadMetadata then throws.
        BinaryPrimitives.WriteInt32LittleEndian(wrongSequence.AsSpan(8), 9);
        Assert.Throws<InvalidDataException>(() => Camera3DRecord.ReadMetadata(wrongSequence));
        var wrongLength = (byte[])good.Clone();
        // The first int of the footer is checked on reading; a value of 5 and a value of 0 both
        // make ReadMetadata throw.
        BinaryPrimitives.WriteInt32LittleEndian(wrongLength.AsSpan(good.Length - Camera3DRecord.FooterSize), 5);
        Assert.Throws<InvalidDataException>(() => Camera3DRecord.ReadMetadata(wrongLength));
        BinaryPrimitives.WriteInt32LittleEndian(wrongLength.AsSpan(good.Length - Camera3DRecord.FooterSize), 0);
        Assert.Throws<InvalidDataException>(() => Camera3DRecord.ReadMetadata(wrongLength));
    }

    [Fact]
    public void YawPitchRollBuildsTheRotationMatrix()
    {
        var cam = new Camera3DIOObject();
        cam.SetYawPitchRoll(90, 0, 0);
        // Read row by row, yaw 90 gives the standard rotation about Z. Roll 90 below gives the
        // rotation about X. Rounding to five places absorbs the float error of cos 90°.
        Assert.Equal(new float[] { 0, -1, 0, 1, 0, 0, 0, 0, 1 }, cam.RotationMatrix.Select(v => MathF.Round(v, 5) + 0f));
        cam.SetYawPitchRoll(0, 0, 90);
        Assert.Equal(new float[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 }, cam.RotationMatrix.Select(v => MathF.Round(v, 5) + 0f));
        cam.SetBias(1, 2, 3);
        Assert.Equal((1f, 2f, 3f), (cam.BiasX, cam.BiasY, cam.BiasZ));
    }

    [Fact]
    public void ViewerOpensClosesAndFollowsTheColorMode()
    {
        var cam = Camera(5, 5, 25);
        cam.maxDepth = 1500;
        cam.SetCloudColorMode(1);
        var log = Shared.Console(() =>
        {
            cam.OpenView();
            Assert.True(cam.ViewVisible);
            // The sleeps give the viewer time to log tick 7 in the first mode, and tick 8 after
            // scanC and the colour mode change.
            Thread.Sleep(300);
            cam.SetCloudColorMode(2);
            cam.scanC = 8;
            Thread.Sleep(300);
            cam.CloseView();
        });
        Assert.False(cam.ViewVisible);
        // Colour mode 1 is logged as Depth with style Realistic, and mode 2 as Rgb with style
        // Graphic.
        Assert.Contains($"[Viewer] {cam.Name} tick=7 5x5 points=25 valid=24 color=Depth style=Realistic maxDepth=1500", log);
        Assert.Contains($"[Viewer] {cam.Name} tick=8 5x5 points=25 valid=24 color=Rgb style=Graphic", log);
    }
}
