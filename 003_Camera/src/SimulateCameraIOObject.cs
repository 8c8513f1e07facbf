/*
 * Plays back a folder of images as a camera feed. Picking a folder in the panel sorts its .jpg,
 * .png and .bmp files by last write time and sizes the output from the first file. Each load then
 * advances a wrapping frame index and converts the image to packed RGB bytes. It writes a 28-byte
 * header plus the pixels into shared memory and, while visualizing, pushes a flipped RGBA copy to
 * the preview stream. Frames advance from the panel buttons or, with auto set, from a background
 * thread every 40 ms.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading;
using FairyView;
using Foundation;
using Medulla.Types;

namespace Camera
{
    internal class SimulateCameraIOObject : IOObject
    {
        /// <summary>
        /// Image paths, oldest first; while this is null or empty, LoadNextImage returns without
        /// doing anything.
        /// </summary>
        string[] fnlist;
        bool pickingFolder;
        Panel? control;
        public override bool ViewVisible => control != null;

        [IOObjectMonitor] public bool auto = false;
        [IOObjectMonitor] public string fname = "?";
        [IOObjectMonitor] public int inWidth { get; private set; }
        [IOObjectMonitor] public int inHeight { get; private set; }
        /// <summary>
        /// Scan counter written into each header; LoadNextImage post-increments it, so the first
        /// frame carries -1, the next 0, and so on.
        /// </summary>
        [IOObjectMonitor] public int scanC = -1;
        /// <summary>
        /// Index of the last shown file; LoadNextImage increments it before reading, so the button
        /// handlers shift it first to choose which file loads.
        /// </summary>
        int frame;
        bool isColor;
        bool _visualizing = true;
        ImageStream? _preview = null;
        IntPtr rawPtr;
        private SharedMemory? sharedObject;
        // Held around each load, folder change and preview removal, so auto play and the panel
        // take turns.
        readonly object imageLock = new object();

        public SimulateCameraIOObject()
        {
            // Auto-play thread
            new Thread(() =>
            {
                // As a background thread this loop does not keep the process alive; LoadNextImage
                // runs from this thread as well as from the panel, and a file that fails to load is
                // reported and skipped.
                while (true)
                {
                    try { if (auto) lock (imageLock) LoadNextImage(); }
                    catch (Exception e) { Console.WriteLine($"[SimulateCamera] {Name} cannot load {fname}: {e.Message}"); }
                    Thread.Sleep(40); // ~25 FPS
                }
            })
            { IsBackground = true }.Start();
        }

        [IOObjectUtility]
        public void OpenView()
        {
            // Only one panel exists at a time; a second call just raises it.
            if (control != null)
            {
                control.BringToFront();
                return;
            }
            control = GUI.PromptPanel(BuildView);
        }

        [IOObjectUtility]
        public void CloseView()
        {
            control?.Exit();
            control = null;
            // Stops LoadNextImage from building preview frames until a folder is loaded again,
            // while shared-memory writes continue as frames advance.
            lock (imageLock) { _preview?.Remove(); _preview = null; _visualizing = false; }
        }

        private void InitializeWithFirstImage()
        {
            // Update info about input size
            using (Image loaded = Image.FromFile(fnlist[0]))
            {
                // The first file's size is used for every later frame; LoadNextImage scales each
                // file to it.
                inWidth = loaded.Width;
                inHeight = loaded.Height;
                isColor = true;

                // Allocate shared memory (16 MB)
                sharedObject = new SharedMemory(Name, 16 * 1024 * 1024);

                _preview?.Remove();
                _preview = new ImageStream("rgb_" + Name, inWidth, inHeight) { Codec = ImageStream.CodecType.JPEG };
                _visualizing = true;

                // Publishes a frame at once; because the index increments first, a frame value of
                // 0 shows the second file, or the first when only one exists.
                LoadNextImage();
            }
        }

        private void LoadNextImage()
        {
            if (fnlist == null || fnlist.Length == 0)
                return;
            // Wraps both ways: going past the end returns to 0, and 'prev' driving the index below
            // zero lands on the last file.
            frame++;
            if (frame >= fnlist.Length)
                frame = 0;
            if (frame < 0)
                frame = fnlist.Length - 1;

            fname = fnlist[frame];

            using (Image loaded = Image.FromFile(fname))
            {
                using (Bitmap bitmap = new Bitmap(loaded, inWidth, inHeight))
                {
                    // Three bytes per pixel in R, G, B order, rows top to bottom; for 640x480, len
                    // is 921,600.
                    byte[] imageData = new byte[inWidth * inHeight * 3];
                    int len = imageData.Length;

                    // Obter os pixels da bitmap
                    for (int y = 0; y < inHeight; y++)
                    {
                        for (int x = 0; x < inWidth; x++)
                        {
                            Color pixel = bitmap.GetPixel(x, y);
                            int index = (y * inWidth + x) * 3;

                            imageData[index + 0] = pixel.R;
                            imageData[index + 1] = pixel.G;
                            imageData[index + 2] = pixel.B;
                        }
                    }

                    // Switch current scan
                    int curScan = scanC++;
                    long ticks = DateTime.Now.Ticks;
                    // isColor is set only in InitializeWithFirstImage, where it becomes true, so
                    // headers carry 3 channels.
                    int channels = isColor ? 3 : 1;

                    // Write the PTR to shared memory
                    unsafe
                    {
                        fixed (byte* pinned = imageData)
                        {
                            byte* srcPtr = pinned;
                            // Layout: width at 0, height at 4, channels at 8, scan at 12, 8-byte
                            // ticks at 16, pixel byte count at 24, pixels from 28; a 640x480 frame
                            // writes 921,628 bytes. srcPtr stays valid only while the fixed block
                            // pins imageData, so the callback must run before WritePointer
                            // returns.
                            sharedObject!.WritePointer(28 + len, (destIntPtr, cap) =>
                            {
                                byte* dest = (byte*)destIntPtr;
                                *(int*)(dest + 0) = inWidth;
                                *(int*)(dest + 4) = inHeight;
                                *(int*)(dest + 8) = channels;
                                *(int*)(dest + 12) = curScan;
                                *(long*)(dest + 16) = ticks;
                                *(int*)(dest + 24) = len;

                                // MemoryCopy throws when len exceeds cap - 28, so an oversize
                                // frame fails instead of writing past the block.
                                Buffer.MemoryCopy(srcPtr, dest + 28, cap - 28, len);
                                return 28 + len;
                            });
                        }
                    }

                    // Update visualization
                    if (_visualizing)
                        UpdateDisplay(imageData);
                }
            }
        }

        private void UpdateDisplay(byte[] imageData)
        {
            if (_preview == null) return;

            byte[] stream = new byte[inWidth * inHeight * 4];
            for (int y = 0; y < inHeight; y++)
            {
                for (int x = 0; x < inWidth; x++)
                {
                    int rgbIdx = (y * inWidth + x) * 3;
                    // Rows are stored bottom-up: with height 480, source row 0 lands in stream row
                    // 479; alpha is fixed at 255.
                    int streamIdx = ((inHeight - 1 - y) * inWidth + x) * 4;

                    stream[streamIdx + 0] = imageData[rgbIdx + 0];
                    stream[streamIdx + 1] = imageData[rgbIdx + 1];
                    stream[streamIdx + 2] = imageData[rgbIdx + 2];
                    stream[streamIdx + 3] = 255;
                }
            }
            _preview.Update(stream);
        }

        private void BuildView(PanelBuilder pb)
        {
            pb.Panel.ShowTitle("Camera Simulator - " + Name).DockAt(1, 0, 1, 1);
            if (pb.Closing())
            {
                // Clearing control makes ViewVisible false and lets OpenView build a fresh panel.
                control = null;
                return;
            }

            // Since LoadNextImage increments the index itself, 'again' subtracts one to reload the
            // same file, 'prev' subtracts two to load the one before, and 'reset' only sets the
            // index without loading.
            if (pb.ButtonGroup("", new[] { "init", "next", "again", "prev", "reset" }, out int click))
            {
                if (click == 0) pickingFolder = true;
                else if (click == 1) lock (imageLock) LoadNextImage();
                else if (click == 2) lock (imageLock) { frame--; LoadNextImage(); }
                else if (click == 3) lock (imageLock) { frame -= 2; LoadNextImage(); }
                else if (click == 4) { frame = 0; }
            }

            // pickingFolder keeps requesting the folder prompt on each BuildView call until a
            // folder is returned.
            if (pickingFolder && pb.SelectFolder("Select the folder containing images.", out string folder))
            {
                pickingFolder = false;

                // The suffix checks are case-sensitive, so names such as .JPG are skipped; OrderBy
                // is stable, so files with equal write times keep GetFiles order.
                var files = Directory.GetFiles(folder)
                    .Where(f => f.EndsWith(".jpg") || f.EndsWith(".png") || f.EndsWith(".bmp"))
                    .Select(fn => new { fn, d = File.GetLastWriteTime(fn) })
                    .OrderBy(p => p.d)
                    .Select(p => p.fn)
                    .ToArray();
                lock (imageLock)
                {
                    this.fnlist = files;

                    // An empty folder leaves the old shared memory and preview in place, but loading
                    // stops because LoadNextImage returns on an empty list.
                    if (fnlist.Length > 0)
                        InitializeWithFirstImage();
                }
            }

            pb.CheckBox("Auto play", ref auto);

            // The preview exists only after a folder with images has been loaded and until
            // CloseView runs.
            if (_preview != null)
                pb.Image("View", _preview);
        }
    }
}
