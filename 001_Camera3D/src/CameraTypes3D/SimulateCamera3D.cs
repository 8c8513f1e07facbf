/*
 * Replays recorded 3D camera frames from a folder of .cam files as a camera output. Every load
 * goes through LoadNextFrame, which advances the shared frame index, deserializes the file, zeroes
 * points beyond filterX, rotates and shifts the rest, refreshes metadata and calls Output. The
 * utilities and panel buttons adjust frame before that call, and a background thread repeats it
 * every 100 ms while auto is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FairyView;
using Medulla.Types;
using MDCS.SensorProtocols;

namespace Camera3D.CameraTypes3D
{
    public class SimulateCamera3D : Camera3DIOObject
    {
        [IOObjectMonitor]
        public long cachedTick = 0;

        [IOObjectMonitor]
        public string fname = "?";
        public int    filterX = 999999;
        private string[] fnlist;
        private bool    pickingFolder;
        private Camera3DFrameData replay;
        // Held around each load with the frame change before it, so auto play and the buttons
        // take turns.
        private readonly object replayLock = new object();


        [IOObjectMonitor]
        public bool auto;

        public SimulateCamera3D()
        {
            // Runs an endless background loop that checks auto about every 100 ms, so automatic
            // playback advances at most about ten frames per second; a file that fails to load is
            // reported and skipped.
            var t = new Thread(() =>
            {
                while (true)
                {
                    if (auto)
                    {
                        try { lock (replayLock) LoadNextFrame(); }
                        catch (Exception e) { Console.WriteLine($"[SimulateCamera3D] {Name} cannot load {fname}: {e.Message}"); }
                    }

                    Thread.Sleep(100);
                }
            });

            t.IsBackground = true;
            t.Start();
        }


        [IOObjectUtility]
        public void next()
        {
            lock (replayLock) LoadNextFrame();
        }

        [IOObjectUtility]
        public void again()
        {
            // LoadNextFrame increments frame first, so stepping back one reloads the current file:
            // frame 5 becomes 4, then 5 again.
            lock (replayLock) { frame--; LoadNextFrame(); }
        }

        [IOObjectUtility]
        public void prev()
        {
            // Stepping back two nets one step back after the increment, so frame 5 loads 4; from
            // frame 0 it reaches -1 and clamps to 0.
            lock (replayLock) { frame -= 2; LoadNextFrame(); }
        }

        private FairyView.Panel control;

        public override void OpenView()
        {
            base.OpenView();

            if (control != null)
            {
                control.BringToFront();
                return;
            }

            control = GUI.PromptPanel(BuildView);
        }

        public override void CloseView()
        {
            base.CloseView();
            control?.Exit();
            control = null;
        }


        private void LoadNextFrame()
        {
            if (fnlist == null || fnlist.Length == 0)
            {
                return;
            }

            // frame always moves forward by one here, and callers pre-adjust it. Past the last
            // file it wraps to 0, so with 3 files frame 2 becomes 3 and index 0 is loaded.
            frame++;
            if (frame < 0)
            {
                frame = 0;
            }

            if (fnlist.Length <= frame)
            {
                frame = 0;
            }

            fname = fnlist[(int)frame];
            var bytes = File.ReadAllBytes(fnlist[(int)frame]);
            // On a bad file, fname and frame have already moved, but the previous points and
            // metadata stay as they were and Output is not called.
            if (!Camera3DWire.TryDeserialize(bytes, out replay))
            {
                Console.WriteLine($"[SimulateCamera3D] {Name} bad .cam file: {fname}");
                return;
            }

            CaptureMetadata = Camera3DRecord.ReadMetadata(bytes);
            scanC = replay.Tick;

            var points = new CameraPoint3D[replay.PointCount];
            for (var i = 0; i < points.Length; i++)
            {
                var recorded = replay.Points[i];
                // Points with X above filterX get depth 0 and zero coordinates; after the
                // transform they sit at (BiasX, BiasY, BiasZ), but their zero depth keeps them out
                // of ValidPointCount.
                if (recorded.X > filterX) { recorded.depth = 0; recorded.X = recorded.Y = recorded.Z = 0; }
                // Applies the row-major 3x3 RotationMatrix and then adds the bias. With an
                // identity matrix and BiasX 10, an X of 1 becomes 11.
                points[i] = new CameraPoint3D
                {
                    X = RotationMatrix[0] * recorded.X + RotationMatrix[1] * recorded.Y + RotationMatrix[2] * recorded.Z + BiasX,
                    Y = RotationMatrix[3] * recorded.X + RotationMatrix[4] * recorded.Y + RotationMatrix[5] * recorded.Z + BiasY,
                    Z = RotationMatrix[6] * recorded.X + RotationMatrix[7] * recorded.Y + RotationMatrix[8] * recorded.Z + BiasZ,
                    intensity = recorded.intensity, r = recorded.r, g = recorded.g, b = recorded.b, depth = recorded.depth
                };
            }

            // 快照多平面資料
            width       = replay.Width;
            height      = replay.Height;
            // Clone gives extraPlanes its own array object; an empty plane list becomes null.
            extraPlanes = replay.Planes.Length > 0 ? (Camera3DPlane[])replay.Planes.Clone() : null;

            cachedPoints = points;

            // 轉換後重新計算 XYZ 相關 metadata
            if (CaptureMetadata?.HasXyz == true)
            {
                // The coordinate frame label changes only when an angle or bias is nonzero or a
                // recorded point exceeds filterX; otherwise the recorded label is kept.
                bool transformed = Yaw != 0 || Pitch != 0 || Roll != 0 || BiasX != 0 || BiasY != 0 || BiasZ != 0 ||
                                   replay.Points.Any(p => p.X > filterX);
                CaptureMetadata = CaptureMetadata with
                {
                    ValidPointCount = points.Count(p => p.depth > 0 && float.IsFinite(p.X) &&
                                                               float.IsFinite(p.Y) && float.IsFinite(p.Z)),
                    CoordinateFrame = transformed ? "replay-transformed" : CaptureMetadata.CoordinateFrame
                };
            }

            Output();
        }

        [IOObjectUtility]
        public void switch_auto_next()
        {
            auto = !auto;
        }


        [IOObjectUtility]
        public void reset()
        {
            frame = 0;
        }

        public void SetX(int    x)
        {
            filterX = x;
        }


        private bool pick(CameraPoint3D p) => p.X > filterX;

        private void BuildView(PanelBuilder pb)
        {
            pb.Panel.ShowTitle("Camera3D Simulator - " + Name);
            FairyViewLayout.DockControl(pb.Panel);

            if (pb.Closing())
            {
                control = null;
                pb.Panel.Exit();
                return;
            }

            if (pb.ButtonGroup("", new[] { "init", "next", "again", "prev", "reset" }, out var click))
            {
                if (click == 0)
                {
                    pickingFolder = true;
                }
                else if (click == 1)
                {
                    lock (replayLock) LoadNextFrame();
                }
                else if (click == 2)
                {
                    lock (replayLock) { frame -= 1; LoadNextFrame(); }
                }
                else if (click == 3)
                {
                    lock (replayLock) { frame -= 2; LoadNextFrame(); }
                }
                else if (click == 4)
                {
                    frame = 0;
                }
            }


            // pickingFolder is cleared only when a folder is chosen, so the folder prompt keeps
            // being offered until then.
            if (pickingFolder && pb.SelectFolder("Select the folder containing Camera3D data.", out var folder))
            {
                pickingFolder = false;
                // Gathers .cam files from all subfolders and sorts them by last write time, oldest
                // first, which sets the playback order.
                var files = Directory.GetFiles(folder, "*.cam", SearchOption.AllDirectories)
                                   .Select(fn => new { fn, d = File.GetLastWriteTime(fn) })
                                   .OrderBy(p => p.d)
                                   .Select(p => p.fn)
                                   .ToArray();

                // Advances from the old frame value, so the file loaded need not be index 0.
                lock (replayLock) { fnlist = files; LoadNextFrame(); }
            }


            if (fnlist?.Length > 0)
            {
                // Dragging sets frame directly, so the next call to LoadNextFrame shows the file
                // after the selected one.
                pb.DragFloat("Frame", ref frame, 1, 0, fnlist.Length - 1);
            }


            pb.CheckBox("Auto play", ref auto);
        }

    }
}
