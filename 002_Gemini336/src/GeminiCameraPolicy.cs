/*
 * Holds the camera identity and data rules: name validation and config file naming, serial-number
 * selection, choosing a consistent pair of timestamps, and converting points into the system's
 * axes.
 */
using MDCS.SensorProtocols;
namespace Gemini336;
internal static class GeminiCameraPolicy {
    /// <summary>
    /// For example, "cam-1" is accepted, while "cam.1" and a 33-character name are rejected.
    /// </summary>
    public static void ValidateName(string name){if(string.IsNullOrEmpty(name)||name.Length>32||name.Any(c=>!(c>='A'&&c<='Z'||c>='a'&&c<='z'||c>='0'&&c<='9'||c=='_'||c=='-')))throw new ArgumentException("Use a unique camera IO name of 1..32 ASCII letters, digits, _ or -.");}
    public static string ConfigFileName(string name){ValidateName(name);return "Gemini336."+name+".ini";}
    public static string SelectSerialNumber(string? requested,string?[] available){
        // Values beginning with "FILL_" are unfilled placeholders and are rejected.
        if(string.IsNullOrWhiteSpace(requested)||requested!.StartsWith("FILL_",StringComparison.Ordinal))throw new ArgumentException("Set the actual device SN; use ListDevices first.");
        if(requested=="AUTO"){if(available.Length!=1||string.IsNullOrWhiteSpace(available[0]))throw new InvalidOperationException("AUTO requires exactly one connected Orbbec device; found "+available.Length+".");return available[0]!;}
        // Matching is ordinal, so serial numbers are compared case-sensitively.
        if(!available.Contains(requested,StringComparer.Ordinal))throw new InvalidOperationException("Configured SN is absent: "+requested+"; available: "+string.Join(", ",available));return requested;
    }
    /// <summary>
    /// Device timestamps are preferred when both are nonzero, then global ones; the two sources are
    /// never mixed, and zero counts as absent.
    /// </summary>
    public static bool TrySelectPairTime(ulong colorDeviceUs,ulong depthDeviceUs,ulong colorGlobalUs,ulong depthGlobalUs,out ulong colorUs,out ulong depthUs){
        if(colorDeviceUs!=0 && depthDeviceUs!=0){colorUs=colorDeviceUs;depthUs=depthDeviceUs;return true;}
        if(colorGlobalUs!=0 && depthGlobalUs!=0){colorUs=colorGlobalUs;depthUs=depthGlobalUs;return true;}
        colorUs=depthUs=0;return false;
    }
    public static CameraPoint3D ConvertPoint(float x,float y,float z,float mmPerUnit){
        // Output X is depth and Y and Z are the negated x and y. For example, x=10, y=5, z=1000 at
        // 1 mm per unit gives X=1000, Y=-10, Z=-5.
        const float RightPositiveX=-1.0f,UpPositiveY=-1.0f;
        float depth=z*mmPerUnit;
        float right=x*mmPerUnit*RightPositiveX;
        float up=y*mmPerUnit*UpPositiveY;
        // The checks run after scaling, so products that overflow to infinity are caught too;
        // non-positive depth or scale returns default.
        if(!float.IsFinite(depth)||!float.IsFinite(right)||!float.IsFinite(up)||depth<=0f||!float.IsFinite(mmPerUnit)||mmPerUnit<=0f)return default;
        return new CameraPoint3D{X=depth,Y=right,Z=up,depth=depth,intensity=255};
    }
}
