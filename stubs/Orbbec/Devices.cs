// Stand-in for the Orbbec device SDK's context, devices and pipeline (a device: plain stand-in).
// Connected devices are the serial numbers listed one a line in the file that the environment
// variable ORBBEC_STANDIN_DEVICES names (none when unset). Each device streams a computed scene.
namespace Orbbec
{
    public delegate void DeviceChangedCallback(DeviceList removed, DeviceList added);
    public delegate void DeviceStateChangedCallback(ulong state, string message);

    public sealed class Context
    {
        static volatile string[] connected = Array.Empty<string>();
        DeviceChangedCallback? callback;
        string[] known;

        public Context()
        {
            known = connected = ReadList();
            // A thread of its own, so a busy thread pool never delays the hotplug poll.
            new Thread(() => { while (true) { Thread.Sleep(1000); Poll(); } }) { IsBackground = true, Name = "Orbbec stand-in hotplug" }.Start();
        }

        internal static bool IsConnected(string serial) => connected.Contains(serial);

        static string[] ReadList()
        {
            var file = Environment.GetEnvironmentVariable("ORBBEC_STANDIN_DEVICES");
            try
            {
                return string.IsNullOrEmpty(file) || !File.Exists(file) ? Array.Empty<string>()
                    : File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToArray();
            }
            catch (IOException) { return connected; }
        }

        void Poll()
        {
            var before = known;
            var now = known = connected = ReadList();
            var removed = before.Except(now).ToArray();
            var added = now.Except(before).ToArray();
            if (removed.Length + added.Length > 0) callback?.Invoke(new DeviceList(removed), new DeviceList(added));
        }

        public DeviceList QueryDeviceList() => new(connected = ReadList());
        public void SetDeviceChangedCallback(DeviceChangedCallback cb) => callback = cb;
    }

    public sealed class DeviceList : IDisposable
    {
        readonly string[] serials;
        internal DeviceList(string[] serials) { this.serials = serials; }
        public uint DeviceCount() => (uint)serials.Length;
        public string SerialNumber(uint i) => serials[i];
        public string Uid(uint i) => Device.UidOf(serials[i]);
        public int Pid(uint i) => Device.PidOf(serials[i]);
        /// <summary>
        /// Always "USB3.2" here; the SDK reports the device's actual connection.
        /// </summary>
        public string ConnectionType(uint i) => "USB3.2";
        public Device GetDeviceBySN(string serial) =>
            serials.Contains(serial) ? new Device(serial) : throw new InvalidOperationException("No device with SN " + serial);
        public void Dispose() { }
    }

    public sealed class DeviceInfo : IDisposable
    {
        readonly string serial;
        internal DeviceInfo(string serial) { this.serial = serial; }
        public string Name() => "Gemini 336 (stand-in)";
        public string Uid() => Device.UidOf(serial);
        public string Pid() => "0x" + Device.PidOf(serial).ToString("X4");
        public string FirmwareVersion() => "stand-in";
        public string HardwareVersion() => "stand-in";
        public string AsicName() => "stand-in";
        public string ConnectionType() => "USB3.2";
        public void Dispose() { }
    }

    public sealed class Device : IDisposable
    {
        sealed class Property { public int Value, Min, Max; }
        static readonly Dictionary<string, Dictionary<PropertyId, Property>> stores = new();
        readonly Dictionary<PropertyId, Property> store;
        DeviceStateChangedCallback? stateCallback;

        internal Device(string serial)
        {
            Serial = serial;
            lock (stores)
                if (!stores.TryGetValue(serial, out store!))
                    stores[serial] = store = new()
                    {
                        [PropertyId.OB_PROP_DEPTH_SOFT_FILTER_BOOL] = new() { Value = 1, Max = 1 },
                        [PropertyId.OB_PROP_DEPTH_NOISE_REMOVAL_FILTER_MAX_DIFF_INT] = new() { Value = 64, Min = 1, Max = 255 },
                        [PropertyId.OB_PROP_DEPTH_NOISE_REMOVAL_FILTER_MAX_SPECKLE_SIZE_INT] = new() { Value = 480, Min = 1, Max = 4096 },
                        [PropertyId.OB_PROP_MIN_DEPTH_INT] = new() { Value = 100, Max = 65535 },
                        [PropertyId.OB_PROP_MAX_DEPTH_INT] = new() { Value = 10000, Max = 65535 },
                    };
        }

        internal string Serial { get; }
        internal static string UidOf(string serial) => "usb-" + serial;
        internal static int PidOf(string serial) => 0x0800 | serial.Sum(c => c) & 0xFF;

        Property Get(PropertyId id) => store.TryGetValue(id, out var p) ? p : throw new NotSupportedException(id + " is not supported.");
        /// <summary>
        /// The permission argument is ignored here; the SDK checks support for that permission.
        /// </summary>
        public bool IsPropertySupported(PropertyId id, PermissionType permission) => store.ContainsKey(id);
        public bool GetBoolProperty(PropertyId id) { lock (store) return Get(id).Value != 0; }
        public int GetIntProperty(PropertyId id) { lock (store) return Get(id).Value; }
        public void SetBoolProperty(PropertyId id, bool value) => SetIntProperty(id, value ? 1 : 0);
        public void SetIntProperty(PropertyId id, int value)
        {
            lock (store)
            {
                var p = Get(id);
                if (value < p.Min || value > p.Max) throw new ArgumentOutOfRangeException(id.ToString());
                p.Value = value;
            }
        }
        public IntPropertyRange GetIntPropertyRange(PropertyId id) { lock (store) { var p = Get(id); return new() { min = p.Min, max = p.Max, step = 1, cur = p.Value }; } }
        /// <summary>
        /// Leaves data untouched and, since only the five depth properties are stored, throws
        /// NotSupportedException for any other id; the SDK fills the structure from the device.
        /// </summary>
        public void GetStructuredData(PropertyId id, ref DeviceTemperature data) => Get(id);
        public bool IsSupportedGlobalTimestamp() => true;
        /// <summary>
        /// Does nothing here; the SDK switches the device's global timestamp on or off.
        /// </summary>
        public void EnableGlobalTimestamp(bool enable) { }
        public DeviceInfo GetDeviceInfo() => new(Serial);
        /// <summary>
        /// Always 0 here, and the stored state callback is never called, whereas the SDK reports
        /// and signals the device's actual state.
        /// </summary>
        public ulong GetDeviceState() => 0;
        public void SetDeviceStateChangedCallback(DeviceStateChangedCallback callback) => stateCallback = callback;
        public Sensor GetSensor(SensorType type) => new();
        public void Dispose() { }
    }

    public sealed class Sensor : IDisposable
    {
        public List<Filter> CreateRecommendedFilters() => new() { new FalsePositiveFilter(), new SpatialAdvancedFilter(), new TemporalFilter() };
        public void Dispose() { }
    }

    public class StreamProfile : IDisposable
    {
        public T As<T>() where T : StreamProfile => this as T;
        public void Dispose() { }
    }

    public sealed class VideoStreamProfile : StreamProfile
    {
        readonly uint width, height, fps;
        readonly Format format;
        internal VideoStreamProfile(uint width, uint height, Format format, uint fps) { this.width = width; this.height = height; this.format = format; this.fps = fps; }
        public uint GetWidth() => width;
        public uint GetHeight() => height;
        public uint GetFPS() => fps;
        public Format GetFormat() => format;
        /// <summary>From the size: principal point at the centre, focal length 0.75 of the width.</summary>
        public CameraIntrinsic GetIntrinsic() =>
            new() { fx = width * 0.75f, fy = width * 0.75f, cx = width / 2f, cy = height / 2f, width = (short)width, height = (short)height };
        /// <summary>
        /// All-zero coefficients here, unlike the SDK, which returns the stream's calibrated
        /// distortion.
        /// </summary>
        public CameraDistortion GetDistortion() => new();
        /// <summary>
        /// Identity rotation and zero translation for any target here, where the SDK gives the
        /// calibrated extrinsic between the two streams.
        /// </summary>
        public Extrinsic GetExtrinsicTo(StreamProfile target) => new() { rot = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, trans = new float[3] };
    }

    public sealed class StreamProfileList : IDisposable
    {
        readonly List<VideoStreamProfile> profiles;
        internal StreamProfileList(IEnumerable<VideoStreamProfile> profiles) { this.profiles = profiles.ToList(); }
        internal static StreamProfileList Of(Format format, Func<uint, bool> widths) => new(
            from size in new[] { (1280u, 720u), (640u, 480u) } where widths(size.Item1)
            from fps in new uint[] { 5, 10, 15, 30 } select new VideoStreamProfile(size.Item1, size.Item2, format, fps));
        public uint ProfileCount() => (uint)profiles.Count;
        public VideoStreamProfile GetVideoStreamProfile(int index) => profiles[index];
        public VideoStreamProfile GetVideoStreamProfile(int width, int height, Format format, int fps) =>
            profiles.FirstOrDefault(p => p.GetWidth() == width && p.GetHeight() == height && p.GetFormat() == format && p.GetFPS() == fps)
            ?? throw new InvalidOperationException($"No {format} profile {width}x{height}@{fps}.");
        public void Dispose() { }
    }

    public sealed class Config : IDisposable
    {
        internal VideoStreamProfile? Color, Depth;
        public void EnableStream(StreamProfile profile)
        {
            var video = (VideoStreamProfile)profile;
            if (video.GetFormat() == Format.OB_FORMAT_BGR) Color = video; else Depth = video;
        }
        /// <summary>
        /// Both methods ignore their argument here; the SDK applies the alignment mode and the
        /// frame aggregate output mode to the pipeline.
        /// </summary>
        public void SetAlignMode(AlignMode mode) { }
        public void SetFrameAggregateOutputMode(FrameAggregateOutputMode mode) { }
        public void Dispose() { }
    }

    /// <summary>Streams one colour and one depth frame at the configured rate while the device is connected.</summary>
    public sealed class Pipeline : IDisposable
    {
        readonly Device device;
        VideoStreamProfile? color, depth;
        long nextDue;
        ulong index;

        public Pipeline(Device device) { this.device = device; }
        public Device GetDevice() => device;
        public StreamProfileList GetStreamProfileList(SensorType type) =>
            StreamProfileList.Of(type == SensorType.OB_SENSOR_COLOR ? Format.OB_FORMAT_BGR : Format.OB_FORMAT_Y16, _ => true);
        public StreamProfileList GetD2CDepthProfileList(VideoStreamProfile color, AlignMode mode) =>
            StreamProfileList.Of(Format.OB_FORMAT_Y16, w => w == color.GetWidth());
        /// <summary>
        /// Does nothing here; the SDK turns on frame synchronization between the streams.
        /// </summary>
        public void EnableFrameSync() { }
        public void Start(Config config)
        {
            color = config.Color ?? throw new InvalidOperationException("No colour stream enabled.");
            depth = config.Depth ?? throw new InvalidOperationException("No depth stream enabled.");
            nextDue = Environment.TickCount64;
        }
        public void Stop() { color = depth = null; }
        public CameraParam GetCameraParam() => new()
        {
            depthIntrinsic = depth!.GetIntrinsic(), rgbIntrinsic = color!.GetIntrinsic(),
            transform = depth.GetExtrinsicTo(color)
        };

        public Frameset WaitForFrames(uint timeoutMs)
        {
            var (c, d) = (color, depth);
            long now = Environment.TickCount64;
            if (c == null || d == null || !Context.IsConnected(device.Serial) || nextDue - now > timeoutMs)
            {
                Thread.Sleep((int)timeoutMs);
                return null;
            }
            if (nextDue > now) Thread.Sleep((int)(nextDue - now));
            nextDue = Math.Max(nextDue, now) + 1000 / c.GetFPS();
            return Scene.Render(c, d, ++index);
        }

        public void Dispose() => Stop();
    }
}
