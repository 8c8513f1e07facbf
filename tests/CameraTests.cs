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
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1).AddMinutes(-i));
        }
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
        Assert.Equal(new[] { 4, 3, 3, -1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(shm, i * 4)));
        Assert.Equal(36, BitConverter.ToInt32(shm, 24));
        Assert.Equal(new byte[] { 180, 200, 0 }, shm.AsSpan(28 + (2 * 4 + 3) * 3, 3).ToArray());

        var preview = (ImageStream)typeof(SimulateCameraIOObject).GetField("_preview", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sim)!;
        Assert.Equal(new byte[] { 180, 200, 0, 255 }, preview.Latest.AsSpan(3 * 4, 4).ToArray());

        GUI.Send(new PanelInput(InputKind.Press, "next"));
        Assert.Equal(Path.Combine(folder, "img1.png"), sim.fname);
        Assert.Equal(new byte[] { 180, 200, 200 }, Shared.Latest(sim.Name).AsSpan(28 + 11 * 3, 3).ToArray());
        GUI.Send(new PanelInput(InputKind.Press, "again"));
        Assert.Equal(Path.Combine(folder, "img1.png"), sim.fname);
        GUI.Send(new PanelInput(InputKind.Press, "prev"));
        Assert.Equal(Path.Combine(folder, "img0.png"), sim.fname);
        Assert.Equal(2, BitConverter.ToInt32(Shared.Latest(sim.Name), 12));
        sim.CloseView();
        Assert.False(sim.ViewVisible);
    }
}
