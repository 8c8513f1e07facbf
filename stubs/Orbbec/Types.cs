// Stand-in for the Orbbec device SDK's enums and plain structs: the members the Gemini336 driver
// uses. A device is not rebuilt here; see Devices.cs, Frames.cs and Filters.cs.
namespace Orbbec
{
    public enum PropertyId
    {
        OB_PROP_COLOR_AUTO_EXPOSURE_BOOL, OB_PROP_COLOR_EXPOSURE_INT, OB_PROP_COLOR_GAIN_INT, OB_PROP_COLOR_BRIGHTNESS_INT,
        OB_PROP_COLOR_CONTRAST_INT, OB_PROP_COLOR_GAMMA_INT, OB_PROP_COLOR_SHARPNESS_INT, OB_PROP_COLOR_SATURATION_INT,
        OB_PROP_MIN_DEPTH_INT, OB_PROP_MAX_DEPTH_INT, OB_PROP_DEPTH_SOFT_FILTER_BOOL,
        OB_PROP_DEPTH_NOISE_REMOVAL_FILTER_MAX_DIFF_INT, OB_PROP_DEPTH_NOISE_REMOVAL_FILTER_MAX_SPECKLE_SIZE_INT,
        OB_PROP_USB_POWER_STATE_INT, OB_PROP_DC_POWER_STATE_INT, OB_PROP_LASER_OVERCURRENT_PROTECTION_STATUS_BOOL,
        OB_PROP_LASER_HIGH_TEMPERATURE_PROTECT_BOOL, OB_PROP_LDP_STATUS_BOOL, OB_STRUCT_DEVICE_TEMPERATURE
    }
    public enum PermissionType { OB_PERMISSION_READ, OB_PERMISSION_WRITE, OB_PERMISSION_READ_WRITE }
    public enum SensorType { OB_SENSOR_COLOR, OB_SENSOR_DEPTH }
    public enum StreamType { OB_STREAM_COLOR, OB_STREAM_DEPTH }
    public enum Format { OB_FORMAT_BGR, OB_FORMAT_Y16, OB_FORMAT_POINT }
    public enum FrameType { OB_FRAME_COLOR, OB_FRAME_DEPTH, OB_FRAME_POINTS, OB_FRAME_SET }
    public enum AlignMode { ALIGN_DISABLE, ALIGN_D2C_SW_MODE }
    public enum FrameAggregateOutputMode { OB_FRAME_AGGREGATE_OUTPUT_ANY_SITUATION }
    public enum CoordinateSystemType { OB_RIGHT_HAND_COORDINATE_SYSTEM }
    public enum CameraDistortionModel { OB_DISTORTION_NONE }

    public struct CameraIntrinsic { public float fx, fy, cx, cy; public short width, height; }
    public struct CameraDistortion { public float k1, k2, k3, k4, k5, k6, p1, p2; public CameraDistortionModel model; }
    public struct Extrinsic { public float[] rot, trans; }
    public struct CameraParam
    {
        public CameraIntrinsic depthIntrinsic, rgbIntrinsic;
        public CameraDistortion depthDistortion, rgbDistortion;
        public Extrinsic transform;
    }
    public struct Point { public float x, y, z; }
    public struct IntPropertyRange { public int min, max, step, def, cur; }
    public struct DeviceTemperature { public float cpuTemp, irTemp, ldmTemp, mainBoardTemp, rgbTemp, chipTopTemp, chipBottomTemp; }
    public struct FilterConfigSchemaItem { public IntPtr name; public double min, max, step, def; }

    public static class Version
    {
        /// <summary>
        /// These numbers are fixed in this stub; the SDK reports the version of the native library
        /// it has loaded.
        /// </summary>
        public static int GetMajorVersion() => 0;
        public static int GetMinorVersion() => 1;
        public static int GetPatchVersion() => 0;
        public static int GetVersion() => GetMajorVersion() * 10000 + GetMinorVersion() * 100 + GetPatchVersion();
    }

    public sealed class NativeException : Exception
    {
        NativeException(string message) : base(message) { }
        /// <summary>
        /// Any nonzero error gives the same fixed message here; the SDK's wrapper reads the message
        /// out of the native error before throwing.
        /// </summary>
        public static void HandleError(IntPtr error) { if (error != IntPtr.Zero) throw new NativeException("native error"); }
    }

    public static class obNative
    {
        static long handles;
        /// <summary>A new frameset handle; this stand-in keeps no native state behind it.</summary>
        public static IntPtr ob_create_frameset(ref IntPtr error) { error = IntPtr.Zero; return (IntPtr)Interlocked.Increment(ref handles); }
    }
}
