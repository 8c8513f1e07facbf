/*
 * Publishes each point-cloud frame and optionally saves it to disk, and shows it in a live viewer.
 * Output checks cachedPoints against width*height and packs the points, planes and scanC into a
 * reused frame. It serializes them with any CaptureMetadata, posts the bytes to shared memory
 * named after the object and, while capturing, writes the same bytes to a session folder. The
 * viewer adapter reads the same cachedPoints, width, height and scanC fields. SetYawPitchRoll
 * rebuilds the rotation matrix, and SetBias only stores its offsets.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.ComponentModel;
using System.Numerics;
using System.IO;
using System.Text.Json;
using Foundation;
using Medulla.Types;
using MDCS.SensorProtocols;
using FairyView.Sensors;
using FairyView;

namespace Camera3D {
	public class Camera3DIOObject : IOObject {

		[IOObjectMonitor]
		public string status = "initializing";

		[IOObjectMonitor]
		public bool capturing;

		public static object sync = new();

		/// <summary>
		/// Runs once per type before first use, so viewer log messages go to DiagLog.
		/// </summary>
		static Camera3DIOObject() {
			Camera3DViewer.Log = DiagLog;
		}

		[Category("Image Capture"), Description("saving folder")]
		public string fname { get; set; }

		/// <summary>
		/// Only sets the flag; each later Output call then also writes its frame to disk.
		/// </summary>
		[IOObjectUtility]
		public void start_capture() {
			capturing = true;
		}
		[IOObjectUtility]
		public void stop_capture() {
			capturing = false;
		}
		[Category("Image property"), Description("padding size")]
		public int padding { get; set; }

		/// <summary>
		/// Must hold exactly width*height points; Output and the viewer skip any other length.
		/// </summary>
		public CameraPoint3D[] cachedPoints;
		public float[] cachedDepth;

		/// <summary>
		/// May be null; Output sends an empty plane array instead.
		/// </summary>
		public Camera3DPlane[] extraPlanes;

		[IOObjectMonitor]
		public int width;
		[IOObjectMonitor]
		public int height;
		[IOObjectMonitor]
		public float frame;
		[IOObjectMonitor]
		public int scanC;
		[IOObjectMonitor]
		public double seconds;
		[IOObjectMonitor]
		public double periodMaxTime;
		[IOObjectMonitor]
		public float maxDepth = 3000f;
		public Camera3dCloudColorMode CloudColorMode = Camera3dCloudColorMode.Rgb;
		/// <summary>
		/// An open viewer is updated at once; otherwise GetOrCreateViewer applies the mode when it
		/// creates the viewer.
		/// </summary>
		public void SetCloudColorMode(int mode) {
			CloudColorMode = (Camera3dCloudColorMode)mode;
			if(viewer is not null) ApplyColorMode(viewer.Settings);
		}
		public enum Camera3dCloudColorMode { Rgb = 0, Depth = 1, Intensity = 2, Solid = 3 }
		SharedMemory? sharedObject;
		/// <summary>
		/// Reused for every Output call; all its fields are overwritten before each Serialize.
		/// </summary>
		readonly Camera3DFrameData wireFrame = new();
		public CameraFrameMetadata? CaptureMetadata { get; set; }

		public void Output() {
			if(string.IsNullOrWhiteSpace(Name)) return;
			var pts = cachedPoints;
			// 20 or fewer points count as no frame, so nothing is posted or saved.
			if(pts is null || pts.Length <= 20) { Console.WriteLine($"[Camera3D] {Name} have only {pts?.Length ?? 0} points?"); return; }
			// For example, 640x480 requires exactly 307200 points.
			if(pts.Length != width*height) { Console.WriteLine($"[Camera3D] {Name} cachedPoints.Length={pts.Length} != width*height={width}x{height}, skip frame"); return; }

			wireFrame.Width = width;
			wireFrame.Height = height;
			wireFrame.Tick = scanC;
			wireFrame.Points = pts;
			wireFrame.Planes = extraPlanes ?? Array.Empty<Camera3DPlane>();
			// Serialize throws if CaptureMetadata.FrameSequence differs from scanC, so metadata
			// must be updated before Output or nothing is published.
			var bytes = Camera3DRecord.Serialize(wireFrame, CaptureMetadata);

			// Shared memory is created on the first valid frame with a fixed 64 MiB capacity and
			// then reused.
			if(sharedObject is null) {
				Console.WriteLine("Create so named " + Name);
				sharedObject = new(Name, Camera3DRecord.SharedMemoryCapacity);
			}
			sharedObject.Post(bytes, false);

			// Saving runs after posting, so a missing folder throws only after the frame is
			// already published.
			if(capturing) {
				if(string.IsNullOrWhiteSpace(fname)) throw new InvalidOperationException("Set the capture folder before starting .cam capture.");
				// Frames without metadata go to a "legacy" session folder.
				string session = CaptureMetadata?.SessionId ?? "legacy";
				string sessionFolder=Path.Combine(fname, Name, session);
				Directory.CreateDirectory(sessionFolder);
				// scanC is padded to ten digits, so 42 gives Camera3D-0000000042.cam; a repeated
				// scanC overwrites the file.
				File.WriteAllBytes(Path.Combine(sessionFolder, $"Camera3D-{scanC:D10}.cam"), bytes);
			}
		}

		/// <summary>
		/// Angles are in degrees; nothing here applies the bias values.
		/// </summary>
		public float Yaw, Pitch, Roll, BiasX, BiasY, BiasZ;
		public float[] RotationMatrix = new float[] { 1,0,0, 0,1,0, 0,0,1 };
		public void SetYawPitchRoll(float y, float p, float r) { Yaw=y; Pitch=p; Roll=r; UpdateR(); }
		public void SetBias(float x, float y, float z) { BiasX=x; BiasY=y; BiasZ=z; }
		/// <summary>
		/// Builds a row-major Rz(yaw)·Ry(pitch)·Rx(roll) as a new array. Yaw 90 with zero pitch and
		/// roll gives [0,-1,0, 1,0,0, 0,0,1].
		/// </summary>
		void UpdateR() {
			float cy = (float)Math.Cos(Yaw/180f*Math.PI), sy = (float)Math.Sin(Yaw/180f*Math.PI);
			float cp = (float)Math.Cos(Pitch/180f*Math.PI), sp = (float)Math.Sin(Pitch/180f*Math.PI);
			float cr = (float)Math.Cos(Roll/180f*Math.PI), sr = (float)Math.Sin(Roll/180f*Math.PI);
			RotationMatrix = new float[] {
				cy*cp, cy*sp*sr - sy*cr, cy*sp*cr + sy*sr,
				sy*cp, sy*sp*sr + cy*cr, sy*sp*cr - cy*sr,
				-sp,   cp*sr,            cp*cr
			};
		}

	#region visualizer
		/// <summary>
		/// Feeds the object's latest frame to the viewer and reports no pose.
		/// </summary>
		private sealed class MedullaCamera3DSource : ICamera3DSource
		{
			private readonly Camera3DIOObject _camera;
			public MedullaCamera3DSource(Camera3DIOObject camera) { _camera = camera; }
			public string Name => _camera.Name;
			public (System.Numerics.Vector3 Position, System.Numerics.Quaternion Rotation)? Pose => null;

			CameraPoint3D[]? _lastPts;
			Camera3DFrameView? _view;
			readonly Camera3DFrameSplitter _split = new();
			int _lastTick = int.MinValue;

			public bool TryGetFrame(out Camera3DFrameView frame) {
				var pts = _camera.cachedPoints;
				int w = _camera.width, h = _camera.height, tick = _camera.scanC;
				if(pts is null || pts.Length == 0 || pts.Length != w*h) { frame = default; return false; }
				// Splits again only for a new array or tick, so a producer must replace the array
				// or advance scanC for the view to change.
				if(!ReferenceEquals(pts, _lastPts) || tick != _lastTick) {
					_view = _split.Split(pts, w, h, tick, _camera.extraPlanes, new object());
					_lastPts = pts; _lastTick = tick;
				}
				frame = _view!; return true;
			}
		}

		/// <summary>
		/// Writes to the console first; Chronicle failures are swallowed so logging never throws to
		/// the caller.
		/// </summary>
		private static void DiagLog(string msg) {
			Console.WriteLine(msg);
			try { Foundation.Chronicle.Log(msg, "camera3d"); } catch {}
		}

		Camera3DViewer? viewer;
		public override bool ViewVisible => viewer?.IsOpen ?? false;
		/// <summary>
		/// Depth sets only ColorMode, keeping the previous VisualStyle. Solid takes the default
		/// branch: Rgb, Realistic.
		/// </summary>
		private void ApplyColorMode(Camera3DViewerSettings s) {
			switch(CloudColorMode) {
				case Camera3dCloudColorMode.Depth:
					s.ColorMode = Camera3DColorMode.Depth; break;
				case Camera3dCloudColorMode.Intensity:
					s.ColorMode = Camera3DColorMode.Rgb;
					s.VisualStyle = Camera3DVisualStyle.Graphic; break;
				default:
					s.ColorMode = Camera3DColorMode.Rgb;
					s.VisualStyle = Camera3DVisualStyle.Realistic; break;
			}
		}
		/// <summary>
		/// One viewer per object, created on first use; a maxDepth of zero or below falls back to
		/// 3000 mm.
		/// </summary>
		private Camera3DViewer GetOrCreateViewer() {
			if(viewer is not null) return viewer;
			viewer = new Camera3DViewer(
				new MedullaCamera3DSource(this),
				FairyViewLayout.DockSensorViewport);
			viewer.Settings.MaxDepthMm = maxDepth > 0 ? maxDepth : 3000;
			ApplyColorMode(viewer.Settings);
			return viewer;
		}

		[IOObjectUtility]
		public virtual void OpenView() {
			GetOrCreateViewer().Open();
		}

		[IOObjectUtility]
		public virtual void CloseView() {
			// The viewer instance is kept, so OpenView reopens the same one.
			viewer?.Close();
		}

	#endregion
	}
}
