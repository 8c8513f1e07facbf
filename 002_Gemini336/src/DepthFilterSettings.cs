using System.Globalization;
namespace Gemini336;
enum NoiseRemovalMode { Preserve,On,Off }
internal sealed class DepthFilterSettings {
    public static readonly string[] ApplicationOrder={"FalsePositiveFilter","SpatialAdvancedFilter","TemporalFilter"};
    public static readonly string[] FalsePositiveSwitches={"fpEdgeBleedFilterEnable","fpTextureSparsityFilterEnable","fpPatternAmbiguityFilterEnable"};
    /// <summary>
    /// With no keys set, the mode is Preserve and every switch is off.
    /// </summary>
    public NoiseRemovalMode Noise=NoiseRemovalMode.Preserve;public bool FalsePositive,Spatial,Temporal;
    /// <summary>
    /// The outer key is the filter name and the inner key is the parameter name.
    /// </summary>
    public readonly Dictionary<string,Dictionary<string,double>> Parameters=new();
    public bool Enabled(string name)=>name switch{"FalsePositiveFilter"=>FalsePositive,"SpatialAdvancedFilter"=>Spatial,"TemporalFilter"=>Temporal,_=>false};
    public bool HasApplicationFilters=>FalsePositive||Spatial||Temporal;
    public static DepthFilterSettings Parse(IDictionary<string,string> values){
        // A missing switch reads as false, but any value other than true or false makes bool.Parse
        // throw. The mode is parsed case-insensitively. IsDefined rejects numeric strings such as
        // "7", which TryParse would otherwise accept.
        bool ReadBool(string key)=>values.TryGetValue(key,out string? v)&&bool.Parse(v);var s=new DepthFilterSettings();if(values.TryGetValue("DepthNoiseRemoval",out string? noise)&&(!Enum.TryParse<NoiseRemovalMode>(noise,true,out s.Noise)||!Enum.IsDefined(typeof(NoiseRemovalMode),s.Noise)))throw new FormatException("DepthNoiseRemoval must be Preserve, On or Off.");
        s.FalsePositive=ReadBool("DepthFalsePositive");s.Spatial=ReadBool("DepthSpatial");s.Temporal=ReadBool("DepthTemporal");
        if(s.FalsePositive&&s.Noise==NoiseRemovalMode.On)throw new ArgumentException("FalsePositive and NoiseRemoval=On are mutually exclusive.");
        // The prefix match ignores case, but the filter name does not:
        // "depthfilter.TemporalFilter.alpha" passes, while "DepthFilter.temporalFilter.alpha"
        // fails.
        foreach(var kv in values.Where(p=>p.Key.StartsWith("DepthFilter.",StringComparison.OrdinalIgnoreCase))){
            // The key must have exactly three dot-separated parts, so "DepthFilter.TemporalFilter"
            // fails.
            var p=kv.Key.Split('.');if(p.Length!=3||!(ApplicationOrder.Contains(p[1])||p[1]=="NoiseRemovalFilter"))throw new FormatException("Unknown depth filter parameter: "+kv.Key);
            // Invariant culture makes "0.5" parse the same in any locale; NaN and infinities are
            // rejected.
            if(!double.TryParse(kv.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out double number)||!double.IsFinite(number))throw new FormatException("Invalid depth filter number: "+kv.Key);
            if(p[1]=="NoiseRemovalFilter"&&p[2]!="min_diff"&&p[2]!="max_size")throw new FormatException("Unknown NoiseRemoval parameter: "+p[2]);
            // Keys that differ only in prefix case map to the same entry, and the last one read
            // wins.
            if(!s.Parameters.TryGetValue(p[1],out var f))s.Parameters[p[1]]=f=new Dictionary<string,double>();f[p[2]]=number;
        }
        if(s.FalsePositive){
            if(!s.Parameters.TryGetValue("FalsePositiveFilter",out var fp))s.Parameters["FalsePositiveFilter"]=fp=new Dictionary<string,double>();
            // Only missing switches are filled in: the first defaults to 1 and the others to 0.
            foreach(string key in FalsePositiveSwitches)if(!fp.ContainsKey(key))fp[key]=key==FalsePositiveSwitches[0]?1:0;
            // Each switch must be exactly 0 or 1, with at least one set to 1; all zeros or a value
            // of 0.5 fails.
            if(FalsePositiveSwitches.Any(key=>fp[key]!=0&&fp[key]!=1)||!FalsePositiveSwitches.Any(key=>fp[key]==1))throw new ArgumentException("FalsePositive needs at least one sub-filter enabled (0/1).");
        }return s;
    }
    public IEnumerable<string>Serialize(){
        yield return "DepthNoiseRemoval="+Noise;yield return "DepthFalsePositive="+FalsePositive.ToString().ToLowerInvariant();yield return "DepthSpatial="+Spatial.ToString().ToLowerInvariant();yield return "DepthTemporal="+Temporal.ToString().ToLowerInvariant();
        // "R" formatting keeps each value exact when it is parsed again.
        foreach(var filter in Parameters.OrderBy(p=>p.Key))foreach(var value in filter.Value.OrderBy(p=>p.Key))yield return "DepthFilter."+filter.Key+"."+value.Key+"="+value.Value.ToString("R",CultureInfo.InvariantCulture);
    }
}
