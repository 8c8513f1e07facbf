/*
 * Drives the image-folder simulator of the 2D camera module with panel inputs sent through
 * GUI.Send, as a user would: pressing "init" and picking a folder loads images, "next", "again"
 * and "prev" step through them, and a check box toggles auto play. The assertions read the
 * published frame through Shared.Latest, which is a header of ints followed by 3-byte pixels in
 * red, green, blue order. They also read the private _preview stream, reached by reflection, which
 * holds 4 bytes per pixel.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Camera;
using FairyView;
using Xunit;

public class CameraTests
{
    [Fact]
    public void ImageFolderIsPublishedWithHeaderAndFlippedPreview()
    {
        var folder = Path.Combine(Path.GetTempPath(), Shared.UniqueName("images"));
        Directory.CreateDirectory(folder);
        for (int i = 0; i < 2; i++)
        {
            using var bmp = new Bitmap(4, 3);
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 4; x++) bmp.SetPixel(x, y, Color.FromArgb(x * 60, y * 100, i * 200));
            var path = Path.Combine(folder, $"img{i}.png");
            bmp.Save(path, ImageFormat.Png);
            // Each image's write time is i minutes earlier, so img1 is a minute older than img0.
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1).AddMinutes(-i));
        }
        // A non-image file in the folder; it never becomes fname in the steps below.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "skipped");

        var main = new Camera.MainIOObject { Name = "camera" };
        Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", main.version);
        var sim = (SimulateCameraIOObject)main.initSimulator();
        sim.Name = Shared.UniqueName("img");
        sim.OpenView();
        GUI.Send(new PanelInput(InputKind.Press, "init"));
        GUI.Send(new PanelInput(InputKind.Pick, folder));

        // img1 is older, so it is first; the first load shows the second file, img0.
        Assert.Equal(Path.Combine(folder, "img0.png"), sim.fname);
        var shm = Shared.Latest(sim.Name)!;
        // The first three ints match the 4 × 3 image and the 3 bytes per pixel. The int at byte 24
        // is the pixel byte count, 4 × 3 × 3 = 36, and the pixels start at byte 28.
        Assert.Equal(new[] { 4, 3, 3, -1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(shm, i * 4)));
        Assert.Equal(36, BitConverter.ToInt32(shm, 24));
        // Pixel index 2*4+3 = 11 is x 3, y 2, so the published rows keep the image's top-down
        // order.
        Assert.Equal(new byte[] { 180, 200, 0 }, shm.AsSpan(28 + (2 * 4 + 3) * 3, 3).ToArray());

        ImageStream Preview() => (ImageStream)typeof(SimulateCameraIOObject).GetField("_preview", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sim)!;
        // In the preview, that same pixel sits at index 3 in the first row, so the preview's rows
        // are flipped, and each pixel gets an alpha of 255.
        Assert.Equal(new byte[] { 180, 200, 0, 255 }, Preview().Latest.AsSpan(3 * 4, 4).ToArray());

        GUI.Send(new PanelInput(InputKind.Press, "next"));
        Assert.Equal(Path.Combine(folder, "img1.png"), sim.fname);
        Assert.Equal(new byte[] { 180, 200, 200 }, Shared.Latest(sim.Name).AsSpan(28 + 11 * 3, 3).ToArray());
        // "again" reloads the current file instead of advancing.
        GUI.Send(new PanelInput(InputKind.Press, "again"));
        Assert.Equal(Path.Combine(folder, "img1.png"), sim.fname);
        GUI.Send(new PanelInput(InputKind.Press, "prev"));
        Assert.Equal(Path.Combine(folder, "img0.png"), sim.fname);
        Assert.Equal(2, BitConverter.ToInt32(Shared.Latest(sim.Name), 12));
        sim.CloseView();
        Assert.False(sim.ViewVisible);

        // A newer, smaller image is scaled to the first image's size, and a reopened panel's
        // preview shows frames again.
        using (var small = new Bitmap(2, 2))
        {
            // A uniform 2 × 2 image, saved last, so it is the newest file in the folder.
            for (int i = 0; i < 4; i++) small.SetPixel(i % 2, i / 2, Color.FromArgb(10, 20, 30));
            small.Save(Path.Combine(folder, "small.png"), ImageFormat.Png);
        }
        sim.OpenView();
        GUI.Send(new PanelInput(InputKind.Press, "init"));
        GUI.Send(new PanelInput(InputKind.Pick, folder));
        Assert.Equal(Path.Combine(folder, "small.png"), sim.fname);
        shm = Shared.Latest(sim.Name)!;
        // The header still reads 4 × 3, so the small image was scaled to the first image's size.
        Assert.Equal(new[] { 4, 3, 3, 3 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(shm, i * 4)));
        // Because the small image is uniform, any pixel of the scaled frame, here index 5, has its
        // colour.
        Assert.Equal(new byte[] { 10, 20, 30 }, shm.AsSpan(28 + 5 * 3, 3).ToArray());
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, Preview().Latest.AsSpan(5 * 4, 4).ToArray());
        sim.CloseView();
    }

    [Fact]
    public void AutoPlayAndFolderChangesTakeTurns()
    {
        // Two folders, one of 400 × 300 and one of 200 × 150 blank bitmaps, two files each, so
        // that switching folders also changes the frame size.
        var folders = new[] { 400, 200 }.Select(width =>
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Shared.UniqueName("images"))).FullName;
            using var bmp = new Bitmap(width, width * 3 / 4);
            for (int i = 0; i < 2; i++) bmp.Save(Path.Combine(folder, $"img{i}.bmp"), ImageFormat.Bmp);
            return folder;
        }).ToArray();
        var sim = new SimulateCameraIOObject { Name = Shared.UniqueName("img") };
        sim.OpenView();
        var log = Shared.Console(() =>
        {
            // The first check turns auto play on, and the second check, after the loop, turns it
            // off.
            GUI.Send(new PanelInput(InputKind.Check, "Auto play"));
            // The loop switches between the two folders 40 times while auto play runs; the log
            // must never contain "cannot load".
            for (int i = 0; i < 40; i++)
            {
                GUI.Send(new PanelInput(InputKind.Press, "init"));
                GUI.Send(new PanelInput(InputKind.Pick, folders[i % 2]));
            }
            GUI.Send(new PanelInput(InputKind.Check, "Auto play"));
        });
        sim.CloseView();
        Assert.DoesNotContain("cannot load", log);
    }
}
