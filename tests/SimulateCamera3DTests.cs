/*
 * Replays .cam files through SimulateCamera3D, driving it both from its panel, by sending presses,
 * picks, drags and checks to the GUI, and through direct calls. Folder builds two subfolders
 * holding three valid frames and one 40-byte file that cannot be parsed, each with a later write
 * time than the one before, so playback order comes from write time rather than from names. The
 * tests check stepping, wraparound, bad-file reporting, point transforms, auto play, and that auto
 * play and next do not overlap loads.
 */
using Camera3D;
using Camera3D.CameraTypes3D;
using FairyView;
using MDCS.SensorProtocols;
using Xunit;

public class SimulateCamera3DTests
{
    static string Folder()
    {
        var root = Path.Combine(Path.GetTempPath(), Shared.UniqueName("replay"));
        Directory.CreateDirectory(Path.Combine(root, "a"));
        Directory.CreateDirectory(Path.Combine(root, "b"));
        // Write times follow this array order, so playback runs x, y, z, bad across both folders;
        // x, y and z carry ticks 1 to 3.
        var files = new[] { "a/x.cam", "b/y.cam", "a/z.cam", "b/bad.cam" };
        for (int i = 0; i < files.Length; i++)
        {
            var path = Path.Combine(root, files[i]);
            // The metadata claims 99 valid points, but the replay reports 24 of the 25 points
            // regardless.
            File.WriteAllBytes(path, i == 3 ? new byte[40] : Shared.Cam(i + 1, Shared.Points(25), 5, 5,
                new CameraFrameMetadata { FrameSequence = i + 1, HasXyz = true, ValidPointCount = 99 }));
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1).AddMinutes(i));
        }
        return root;
    }

    static void Press(string button) => GUI.Send(new PanelInput(InputKind.Press, button));

    [Fact]
    public void PanelReplaysCamFilesInWriteTimeOrder()
    {
        var root = Folder();
        // init with "Simulate" returns the simulating camera, which is then opened through its
        // panel.
        var sim = (SimulateCamera3D)new Camera3D.MainIOObject().init("Simulate", Array.Empty<object>())!;
        sim.Name = Shared.UniqueName("sim");
        sim.OpenView();
        Press("init");
        GUI.Send(new PanelInput(InputKind.Pick, root));
        Assert.Equal(2, sim.scanC);
        Press("next");
        Assert.Equal(3, sim.scanC);
        // The bad file is reported on the console and not published: scanC keeps the previous tick
        // while fname already names bad.cam.
        var log = Shared.Console(() => Press("next"));
        Assert.Contains("bad .cam file", log);
        Assert.Equal((3, Path.Combine(root, "b/bad.cam")), (sim.scanC, sim.fname));
        // Stepping past the last file wraps to the first (tick 1), and again republishes that same
        // file.
        Press("next");
        Assert.Equal(1, sim.scanC);
        Press("again");
        Assert.Equal(1, sim.scanC);
        Press("next");
        Press("next");
        Press("prev");
        Assert.Equal(2, sim.scanC);
        Press("reset");
        Press("next");
        Assert.Equal(2, sim.scanC);
        // Dragging the Frame slider to 9 ends at frame 3, the last of the four files.
        GUI.Send(new PanelInput(InputKind.Drag, "Frame", 9));
        Assert.Equal(3, sim.frame);
        GUI.Send(new PanelInput(InputKind.Check, "Auto play"));
        Assert.True(sim.auto);
        GUI.Send(new PanelInput(InputKind.Check, "Auto play"));
        Assert.False(sim.auto);
        // The shared-memory payload holds the frame whose tick matches scanC.
        Assert.True(Camera3DWire.TryDeserialize(Shared.Latest(sim.Name)!, out var published));
        Assert.Equal(sim.scanC, published.Tick);
        GUI.Send(new PanelInput(InputKind.Close, ""));
        sim.CloseView();
    }

    [Fact]
    public void UtilitiesFilterRotateAndShiftThePoints()
    {
        var root = Folder();
        var sim = new SimulateCamera3D { Name = Shared.UniqueName("sim") };
        sim.OpenView();
        Press("init");
        GUI.Send(new PanelInput(InputKind.Pick, root));
        sim.CloseView();
        sim.reset();
        sim.next();
        Assert.Equal("camera-flu", sim.CaptureMetadata!.CoordinateFrame);
        Assert.Equal(24, sim.CaptureMetadata.ValidPointCount);

        // Point 3 (3,1,2) turns under yaw 90 to (-1,3,2), and the X bias of 10 moves it to
        // (9,3,2). Point 7, removed by SetX(5), is zeroed with depth 0 and then shifted to
        // (10,0,0).
        sim.SetX(5);
        sim.SetYawPitchRoll(90, 0, 0);
        sim.SetBias(10, 0, 0);
        sim.again();
        var p = sim.cachedPoints;
        Assert.Equal(9f, p[3].X, 4);
        Assert.Equal(3f, p[3].Y, 4);
        Assert.Equal(2f, p[3].Z, 4);
        Assert.Equal((10f, 0f, 0f, 0f), (p[7].X, p[7].Y, p[7].Z, p[7].depth));
        Assert.Equal(5, sim.CaptureMetadata!.ValidPointCount);
        Assert.Equal("replay-transformed", sim.CaptureMetadata.CoordinateFrame);
        Assert.Equal(5, Camera3DRecord.ReadMetadata(Shared.Latest(sim.Name))!.ValidPointCount);

        sim.prev();
        Assert.Equal(1, sim.scanC);
        sim.switch_auto_next();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (sim.scanC == 1 && watch.ElapsedMilliseconds < 2000) Thread.Sleep(10);
        sim.switch_auto_next();
        Assert.Equal(2, sim.scanC);

        // Auto play reports a file whose metadata no longer matches its frame and goes on.
        var z = File.ReadAllBytes(Path.Combine(root, "a/z.cam"));
        // Incrementing this one byte is enough for the check to reject z.cam.
        z[8]++;
        File.WriteAllBytes(Path.Combine(root, "a/z.cam"), z);
        var log = Shared.Console(() =>
        {
            sim.switch_auto_next();
            watch.Restart();
            while (sim.scanC != 1 && watch.ElapsedMilliseconds < 3000) Thread.Sleep(10);
            sim.switch_auto_next();
        });
        Assert.Equal(1, sim.scanC);
        Assert.Contains("cannot load " + Path.Combine(root, "a/z.cam"), log);
    }

    [Fact]
    public void AutoPlayAndNextTakeTurns()
    {
        var root = Path.Combine(Path.GetTempPath(), Shared.UniqueName("turns"));
        Directory.CreateDirectory(root);
        for (int i = 0; i < 4; i++)
            File.WriteAllBytes(Path.Combine(root, $"f{i}.cam"), Shared.Cam(i + 1, Shared.Points(20000), 200, 100,
                new CameraFrameMetadata { FrameSequence = i + 1, HasXyz = true }));
        var sim = new SimulateCamera3D { Name = Shared.UniqueName("sim") };
        sim.OpenView();
        Press("init");
        GUI.Send(new PanelInput(InputKind.Pick, root));
        sim.CloseView();

        // Loads that overlap mix one file's metadata with another's frame, which Output refuses.
        int failures = 0;
        var log = Shared.Console(() =>
        {
            sim.switch_auto_next();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // next runs in a tight loop while auto play runs; neither may throw or log a failed
            // load, so their loads never overlap.
            while (watch.ElapsedMilliseconds < 1500) { try { sim.next(); } catch (ArgumentException) { failures++; } }
            sim.switch_auto_next();
        });
        Assert.Equal(0, failures);
        Assert.DoesNotContain("cannot load", log);
    }
}
