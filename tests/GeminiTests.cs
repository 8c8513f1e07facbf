/*
 * Drives Gemini336 cameras against a device list kept in a temporary file named by
 * ORBBEC_STANDIN_DEVICES, and checks what they produce: Camera3D frames in shared memory,
 * capture-time slots in the mapping named after the camera, .cam and .npz files, alignment
 * diagnostics and INI settings. Connect rewrites that file to change which serials appear
 * connected. Run brackets each body with StartCamera and StopCamera. WaitFor polls scan counts and
 * status strings because frames arrive on the camera's own threads. CaptureTimePublisherTests
 * writes slots directly and reads them back at fixed offsets.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Camera3D;
using CameraTiming;
using MDCS.SensorProtocols;
using Xunit;
using Gemini = Gemini336.MainIOObject;

public class GeminiTests
{
    /// <summary>
    /// The static constructor sets the variable before any camera exists, so every test shares one
    /// device-list file that Connect overwrites.
    /// </summary>
    static readonly string devices = Path.Combine(Path.GetTempPath(), Shared.UniqueName("devices"));
    static GeminiTests() => Environment.SetEnvironmentVariable("ORBBEC_STANDIN_DEVICES", devices);

    /// <summary>
    /// Replaces the whole list with count fresh serials, one per line; Connect(0) leaves an empty
    /// file, which means no devices are connected.
    /// </summary>
    static string[] Connect(int count)
    {
        var serials = Enumerable.Range(0, count).Select(_ => Shared.UniqueName("SN")).ToArray();
        File.WriteAllLines(devices, serials);
        return serials;
    }

    /// <summary>
    /// A unique Name keeps each test's shared-memory payload, capture-time mapping, INI file and
    /// issues log apart from those of other tests.
    /// </summary>
    static Gemini Camera() => new() { Name = Shared.UniqueName("gem") };

    /// <summary>
    /// Per-camera settings sit beside the test binaries as Gemini336.&lt;Name&gt;.ini; tests write
    /// this file before StartCamera or edit it while the camera runs.
    /// </summary>
    static string Ini(Gemini cam) => Path.Combine(AppContext.BaseDirectory, "Gemini336." + cam.Name + ".ini");

    /// <summary>
    /// Checks every 50 ms and fails the test once the given seconds (15 by default) pass without
    /// the condition holding.
    /// </summary>
    static void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// The finally stops the camera even when body throws, so a failed assertion still releases the
    /// device for later tests.
    /// </summary>
    static void Run(Gemini cam, string sn, string mode, Action body)
    {
        cam.StartCamera(sn, mode);
        try { body(); }
        finally { cam.StopCamera(); }
    }

    [Fact]
    public void ListDevicesNamesEachConnectedDevice()
    {
        // With an empty device list ListDevices returns a fixed message rather than an empty
        // string.
        Connect(0);
        Assert.Equal("No Orbbec devices found.", Camera().ListDevices());
        var sns = Connect(2);
        // There is one line per device in list order, so lines[1] describes the second serial
        // written.
        var lines = Camera().ListDevices().Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.Matches($"^SN={sns[1]} UID=usb-{sns[1]} PID=\\d+$", lines[1]);
    }

    [Fact]
    public void QrModePublishesCroppedFramesCaptureTimesAndCamFiles()
    {
        var sn = Connect(1)[0];
        var cam = Camera();
        cam.fname = Path.Combine(Path.GetTempPath(), Shared.UniqueName("gemcap"));
        Run(cam, sn, "qr", () =>
        {
            // Capture is switched on after two published frames and off after four, so frames
            // published while capturing leave .cam files under fname.
            WaitFor(() => cam.scanC >= 2);
            cam.start_capture();
            WaitFor(() => cam.scanC >= 4);
            cam.stop_capture();
        });
        Assert.Equal("stopped", cam.status);
        // Latest reads the payload of the last frame published under the camera's name, which is
        // still there after StopCamera.
        var bytes = Shared.Latest(cam.Name)!;
        Assert.True(Camera3DWire.TryDeserialize(bytes, out var frame));
        // qr mode publishes 360 rows starting at row 180 with one point per pixel, invalid pixels
        // included, which is why ValidPointCount is below PointCount.
        Assert.Equal((1280, 360, 1280 * 360), (frame.Width, frame.Height, frame.PointCount));
        var meta = Camera3DRecord.ReadMetadata(bytes)!;
        Assert.Equal((frame.Tick, 180, "qr", sn, 180f), (meta.FrameSequence, meta.CropY, meta.Mode, meta.DeviceSerialNumber, meta.Cy));
        Assert.True(meta.ValidPointCount > 0 && meta.ValidPointCount < frame.PointCount);
        Assert.Contains(frame.Points, p => p.X > 0 && p.depth > 0 && p.b > 0);
        // .cam files go under fname/Name/SessionId, so the session id in the published metadata
        // locates the capture folder.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(cam.fname, cam.Name, meta.SessionId), "Camera3D-*.cam"));

        using var map = CaptureTimeMapping.OpenReader(cam.Name);
        using var view = map.CreateViewAccessor(0, CaptureTimeMapping.Capacity, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        // The mapping begins with a fixed 32-bit header value, and 64-byte slots follow from
        // offset 32.
        Assert.Equal(1296651331, view.ReadInt32(0));
        // For example, tick 130 lands in slot 130 % 128 = 2, at byte 32 + 2 * 64 = 160, so the
        // ring holds 128 slots.
        int slot = 32 + frame.Tick % 128 * 64;
        // A finished slot has an even value in its first field.
        Assert.Equal(0, view.ReadInt64(slot) % 2);
        // Offset 8 holds the frame sequence, 32 the capture time in UTC ticks, and 40 the host
        // read time, which matches the metadata; 56 repeats the header field at offset 8.
        Assert.Equal(frame.Tick, view.ReadInt64(slot + 8));
        var captured = new DateTime(view.ReadInt64(slot + 32), DateTimeKind.Utc);
        Assert.InRange(captured, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal(meta.HostReadUtcTicks, view.ReadInt64(slot + 40));
        Assert.Equal(view.ReadInt64(8), view.ReadInt64(slot + 56));
    }

    [Fact]
    public void TireModePublishesTheFullAlignedCloud()
    {
        var sn = Connect(1)[0];
        var cam = Camera();
        Run(cam, sn, "tire", () => WaitFor(() => cam.scanC >= 1));
        Assert.True(Camera3DWire.TryDeserialize(Shared.Latest(cam.Name)!, out var frame));
        Assert.Equal((1280, 720), (frame.Width, frame.Height));
        // tire mode keeps all 720 rows, so CropY is 0, and the camera reports a target of 10 fps.
        Assert.Equal((0, 720, 10), (cam.CaptureMetadata!.CropY, cam.CaptureMetadata.SourceHeight, cam.TargetFps));
    }

    [Fact]
    public void StartCameraChecksNameSerialModeCropAndOwnership()
    {
        var sns = Connect(2);
        // Each of these is refused with ArgumentException: a name containing a dot, the literal
        // FILL_SN, a blank serial and an unknown mode.
        Assert.Throws<ArgumentException>(() => new Gemini { Name = "cam.1" }.StartCamera(sns[0], "qr"));
        Assert.Throws<ArgumentException>(() => Camera().StartCamera("FILL_SN", "qr"));
        Assert.Throws<ArgumentException>(() => Camera().StartCamera(" ", "qr"));
        Assert.Throws<ArgumentException>(() => Camera().StartCamera(sns[0], "color"));
        var cropped = Camera();
        // Any vertical crop is refused in tire mode, which needs the full depth image;
        // CropVerticalPercent=100 is refused even in qr mode.
        File.WriteAllText(Ini(cropped), "CropVerticalPercent=20");
        Assert.Contains("full depth image", Assert.Throws<InvalidOperationException>(() => cropped.StartCamera(sns[0], "tire")).Message);
        File.WriteAllText(Ini(cropped), "CropVerticalPercent=100");
        Assert.Throws<InvalidOperationException>(() => cropped.StartCamera(sns[0], "qr"));

        var first = Camera();
        // While first holds sns[0], no other camera may open that serial, no other camera may
        // reuse first's name on another serial, and first may not start a second time.
        Run(first, sns[0], "qr", () =>
        {
            Assert.Throws<InvalidOperationException>(() => Camera().StartCamera(sns[0], "qr"));
            Assert.Throws<InvalidOperationException>(() => new Gemini { Name = first.Name }.StartCamera(sns[1], "qr"));
            Assert.Throws<InvalidOperationException>(() => first.StartCamera(sns[1], "qr"));
        });
        // After StopCamera the serial is free again, so a new camera can open it and publish
        // frames.
        var again = Camera();
        Run(again, sns[0], "qr", () => WaitFor(() => again.scanC >= 1));
    }

    [Fact]
    public void AutoTakesTheOnlyDeviceAndWaitsWhenThereAreTwo()
    {
        var sns = Connect(2);
        var cam = Camera();
        // AUTO with two devices does not throw; the camera keeps running, reports the count in
        // status and leaves DeviceSN as AUTO.
        Run(cam, "AUTO", "qr", () =>
        {
            WaitFor(() => cam.status.Contains("AUTO requires exactly one connected Orbbec device; found 2."));
            Assert.Equal("AUTO", cam.DeviceSN);
        });
        var only = Connect(1)[0];
        cam = Camera();
        // With exactly one device connected, AUTO resolves to that serial and stores it in
        // DeviceSN.
        Run(cam, "AUTO", "qr", () => WaitFor(() => cam.scanC >= 1));
        Assert.Equal(only, cam.DeviceSN);
    }

    [Fact]
    public void ParametersAreSavedLoadedAndReinitialiseTheCamera()
    {
        var sn = Connect(1)[0];
        var cam = Camera();
        Run(cam, sn, "qr", () =>
        {
            WaitFor(() => cam.scanC >= 1);
            // TargetFps 10 is saved, and three filter lines are appended to the INI. Loading must
            // then replace the in-memory value 5 with 10 and apply the filters.
            cam.TargetFps = 10;
            cam.SaveCameraParameters();
            var saved = File.ReadAllLines(Ini(cam));
            Assert.Contains("TargetFps=10", saved);
            Assert.Contains("DepthNoiseRemoval=Preserve", saved);
            File.WriteAllLines(Ini(cam), saved.Concat(new[] { "DepthSpatial=true", "DepthTemporal=true", "DepthFilter.SpatialAdvancedFilter.alpha=0.25" }));
            cam.TargetFps = 5;
            cam.LoadCameraParameters();
            Assert.Equal(10, cam.TargetFps);
            // Loading reinitialises the camera, so a second session is counted, and frames keep
            // arriving afterwards.
            Assert.Equal(2, cam.DiagSessionCount);
            Assert.EndsWith("application=SpatialAdvancedFilter -> TemporalFilter", cam.DepthFilteringStatus);
            int frames = cam.scanC;
            WaitFor(() => cam.scanC > frames + 1);

            var watch = Stopwatch.StartNew();
            // This call comes right after the reinitialisation done by loading, so it returns
            // quickly and the session count stays at 2.
            cam.ReInitCamera();
            Assert.True(watch.ElapsedMilliseconds < 1000, "a second re-initialisation within 5 s is suppressed");
            Assert.Equal(2, cam.DiagSessionCount);
        });
        File.Delete(Ini(cam));
        // With the INI deleted, LoadCameraParameters throws FileNotFoundException as the body of a
        // running camera; Run stops the camera first and lets the exception escape.
        Assert.Throws<FileNotFoundException>(() => Run(cam, sn, "qr", cam.LoadCameraParameters));
    }

    /// <summary>
    /// Writes the given INI lines, starts a qr camera, and returns the filter status seen after the
    /// first frame. It also checks that stopping reports restoration.
    /// </summary>
    static string FilteringWhileRunning(Gemini cam, string sn, params string[] ini)
    {
        File.WriteAllLines(Ini(cam), ini);
        string status = "";
        Run(cam, sn, "qr", () => { WaitFor(() => cam.scanC >= 1); status = cam.DepthFilteringStatus; });
        Assert.Equal("stopped; restoration attempted", cam.DepthFilteringStatus);
        return status;
    }

    [Fact]
    public void DepthFiltersAreConfiguredCheckedAndRestored()
    {
        var sn = Connect(1)[0];
        // The status names the NoiseRemoval state and then the filters in the order they are
        // applied; per-filter keys such as weight do not show in it.
        Assert.Equal("NoiseRemoval=False; application=FalsePositiveFilter -> SpatialAdvancedFilter -> TemporalFilter",
            FilteringWhileRunning(Camera(), sn, "DepthNoiseRemoval=Off", "DepthFalsePositive=true", "DepthSpatial=true", "DepthTemporal=true",
                "DepthFilter.FalsePositiveFilter.fpTextureSparsityFilterEnable=1", "DepthFilter.TemporalFilter.weight=0.5"));
        Assert.Equal("NoiseRemoval=False; application=none", FilteringWhileRunning(Camera(), sn, "DepthNoiseRemoval=Off"));
        // An INI with no settings leaves NoiseRemoval as found and reports it as preserved. On
        // reports min_diff and max_size, and here max_size is 480 although the INI never sets it.
        Assert.Equal("NoiseRemoval=True (preserved); application=none", FilteringWhileRunning(Camera(), sn));
        Assert.Equal("NoiseRemoval=True; min_diff=70; max_size=480; application=none",
            FilteringWhileRunning(Camera(), sn, "DepthNoiseRemoval=On", "DepthFilter.NoiseRemovalFilter.min_diff=70"));
        Assert.Equal("NoiseRemoval=True (preserved); application=SpatialAdvancedFilter",
            FilteringWhileRunning(Camera(), sn, "DepthNoiseRemoval=Preserve", "DepthSpatial=true"));

        var cam = Camera();
        File.WriteAllLines(Ini(cam), new[] { "DepthSpatial=true", "DepthFilter.SpatialAdvancedFilter.magnitude=2.5" });
        // A spatial magnitude outside the SDK range is reported in DepthFilteringIssue and no
        // frame is published.
        Run(cam, sn, "qr", () => WaitFor(() => cam.DepthFilteringIssue.Contains("outside SDK range")));
        Assert.Equal(0, cam.scanC);
        File.WriteAllLines(Ini(cam), new[] { "DepthNoiseRemoval=On", "DepthFalsePositive=true" });
        // NoiseRemoval On together with the false-positive filter, and a false-positive setting of
        // fpEdgeBleedFilterEnable=0, are each refused at StartCamera.
        Assert.Throws<ArgumentException>(() => cam.StartCamera(sn, "qr"));
        File.WriteAllLines(Ini(cam), new[] { "DepthFalsePositive=true", "DepthFilter.FalsePositiveFilter.fpEdgeBleedFilterEnable=0" });
        Assert.Throws<ArgumentException>(() => cam.StartCamera(sn, "qr"));
    }

    [Fact]
    public void AlignmentDiagnosticsWriteGroupsAndSummary()
    {
        var sn = Connect(1)[0];
        var cam = Camera();
        // Alignment diagnostics need a running camera.
        Assert.Throws<InvalidOperationException>(cam.StartAlignmentDiagnostics);
        Run(cam, sn, "qr", () =>
        {
            WaitFor(() => cam.scanC >= 1);
            cam.StartAlignmentDiagnostics();
            // Groups go into numbered folders, so the second folder appearing means at least two
            // groups were begun; summary.json is written after the stop.
            WaitFor(() => Directory.Exists(Path.Combine(cam.AlignmentDiagnosticDirectory, "0001")));
            cam.StopAlignmentDiagnostics();
            WaitFor(() => File.Exists(Path.Combine(cam.AlignmentDiagnosticDirectory, "summary.json")));
        });
        var group = Path.Combine(cam.AlignmentDiagnosticDirectory, "0000");
        Assert.Equal(new[] { "aligned-color.bin", "aligned-depth.bin", "metadata.json", "output.rgbd", "raw-color.bin", "raw-depth.bin" },
            Directory.GetFiles(group).Select(Path.GetFileName).Order());
        // Raw color is the uncropped 1280x720 image at 3 bytes per pixel, while the metadata
        // records the qr output's cropY of 180.
        Assert.Equal(1280 * 720 * 3, new FileInfo(Path.Combine(group, "raw-color.bin")).Length);
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(group, "metadata.json")));
        Assert.Equal(180, meta.RootElement.GetProperty("output").GetProperty("cropY").GetInt32());
        using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(cam.AlignmentDiagnosticDirectory, "summary.json")));
        Assert.True(summary.RootElement.GetProperty("saved").GetInt32() >= 2);
    }

    [Fact]
    public void NpzCaptureRecordsPublishedFrames()
    {
        var sn = Connect(1)[0];
        var cam = Camera();
        Run(cam, sn, "qr", () =>
        {
            WaitFor(() => cam.scanC >= 1);
            // Until fname is set for this camera, NPZ capture refuses to start.
            Assert.Throws<InvalidOperationException>(cam.StartNpzCapture);
            cam.fname = Path.Combine(Path.GetTempPath(), Shared.UniqueName("npz"));
            cam.StartNpzCapture();
            int first = cam.scanC;
            WaitFor(() => cam.scanC >= first + 2);
            cam.StopNpzCapture();
            WaitFor(() => cam.NpzRecordingStatus.Contains("completed=True"));
        });
        // Recordings are placed under fname/Name.
        Assert.StartsWith(Path.Combine(cam.fname, cam.Name), cam.NpzRecordingDirectory);
        var file = Directory.GetFiles(cam.NpzRecordingDirectory, "*.npz").Order().First();
        using var zip = ZipFile.OpenRead(file);
        (string header, byte[] data) Read(string name)
        {
            using var s = zip.GetEntry(name + ".npy")!.Open();
            var all = new MemoryStream();
            s.CopyTo(all);
            var bytes = all.ToArray();
            // In .npy files the header length is a little-endian 16-bit value at byte 8 after the
            // magic and version. The header text starts at byte 10, and data begins at 10 +
            // length, which is padded to a multiple of 64.
            int length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8));
            Assert.Equal(0, (10 + length) % 64);
            return (Encoding.ASCII.GetString(bytes, 10, length), bytes[(10 + length)..]);
        }
        var xyz = Read("xyz");
        Assert.Contains("'descr': '<f4', 'fortran_order': False, 'shape': (360, 1280, 3)", xyz.header);
        // There are three float32 values per pixel: 360 * 1280 * 3 * 4 = 5,529,600 bytes.
        Assert.Equal(360 * 1280 * 12, xyz.data.Length);
        Assert.Contains("(360, 1280, 3)", Read("color").header);
        var depth = Read("depth");
        Assert.Contains("'shape': (360, 1280)", depth.header);
        // At least one depth value is above 500, so real depth readings are stored rather than
        // zeros.
        Assert.Contains(Enumerable.Range(0, 360 * 1280), i => BitConverter.ToSingle(depth.data, i * 4) > 500);
        var meta = Read("metadata");
        // The metadata is a NumPy unicode array stored as UTF-32 little-endian without a BOM, so
        // the '<U' dtype carries the JSON's character count.
        var json = new UTF32Encoding(false, false).GetString(meta.data);
        Assert.Contains($"'<U{json.Length}'", meta.header);
        var sequence = JsonSerializer.Deserialize<CameraFrameMetadata>(json)!.FrameSequence;
        // File names carry the frame sequence padded to ten digits; for example, 42 gives
        // frame-0000000042.npz.
        Assert.EndsWith($"frame-{sequence:D10}.npz", file);
    }

    [Fact]
    public void ARemovedDeviceIsNoticedAndReconnectedWhenItReturns()
    {
        var sns = Connect(2);
        var cam = Camera();
        Run(cam, sns[0], "qr", () =>
        {
            WaitFor(() => cam.scanC >= 1);
            Thread.Sleep(1100); // the stand-in polls the device list once a second
            // Dropping sns[0] from the list must register as a USB removal and leave the camera
            // waiting for that serial.
            File.WriteAllLines(devices, new[] { sns[1] });
            WaitFor(() => cam.DiagUsbRemoveCount >= 1);
            WaitFor(() => cam.status.StartsWith("waiting for SN=" + sns[0]));
            int published = cam.scanC;
            // Restoring the list brings the device back; the camera opens a second session and
            // publishes again within 30 s.
            File.WriteAllLines(devices, sns);
            WaitFor(() => cam.scanC > published, 30);
            Assert.Equal(2, cam.DiagSessionCount);
            Assert.StartsWith("ADDED@", cam.DiagLastUsbEvent);
        });
        // Both the removal and the return are recorded in the camera's issues log beside the test
        // binaries.
        var log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Gemini336." + cam.Name + ".issues.log"));
        Assert.Contains("SELF_REMOVED", log);
        Assert.Contains("SELF_ADDED", log);
    }
}

public class CaptureTimePublisherTests
{
    [Fact]
    public void SlotsWrapAndImplausibleGlobalTimesGiveZero()
    {
        string name = Shared.UniqueName("ctim");
        using var publisher = new Gemini336.CameraCaptureTimePublisher(name);
        // The global timestamp argument is in microseconds since the Unix epoch.
        ulong nowUs = (ulong)((DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10);
        // Sequence -1 ends up in slot 127. A global time of one second past the epoch is not
        // plausible, so it is stored as capture time 0.
        publisher.Publish(-1, 10, 20, 1_000_000, DateTime.UtcNow);
        publisher.Publish(5, 10, 20, 0, DateTime.UtcNow);
        // Sequences 5 and 133 both map to slot 5, because 133 % 128 = 5, so 133 overwrites it.
        publisher.Publish(133, 10, 20, nowUs, DateTime.UtcNow);
        // For sequence 6 the global time is one minute ahead of now, which also gives capture time
        // 0.
        publisher.Publish(6, 10, 20, nowUs + 60_000_000, DateTime.UtcNow);
        using var map = CameraTiming.CaptureTimeMapping.OpenReader(name);
        using var view = map.CreateViewAccessor(0, CameraTiming.CaptureTimeMapping.Capacity, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        long Slot(int index, int field) => view.ReadInt64(32 + index * 64 + field);
        Assert.Equal((2L, -1L, 0L), (Slot(127, 0), Slot(127, 8), Slot(127, 32)));
        Assert.Equal((6L, 133L, 0L), (Slot(5, 0), Slot(5, 8), Slot(6, 32)));
        // Capture time is stored as UTC ticks: the epoch's ticks plus the microseconds times 10.
        Assert.Equal(DateTime.UnixEpoch.Ticks + (long)nowUs * 10, Slot(5, 32));
        // Offset 56 of a slot repeats the header value at offset 8.
        Assert.Equal(view.ReadInt64(8), Slot(127, 56));
    }
}
