// Stand-in for the host framework's IO object types (Medulla.Types), its exception formatter
// (FundamentalLib.Utilities) and its log (Foundation.Chronicle): only what the plug-ins call.
using System.Text;

namespace Medulla.Types
{
    /// <summary>An object the host names, monitors and draws.</summary>
    public class IOObject
    {
        public string Name { get; set; }
        public virtual bool ViewVisible => false;
    }

    /// <summary>A field or property the host shows as a live value.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class IOObjectMonitorAttribute : Attribute { }

    /// <summary>A method the host offers as a utility.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class IOObjectUtilityAttribute : Attribute { }
}

namespace FundamentalLib.Utilities
{
    public static class ExceptionExtensions
    {
        /// <summary>Type, message and inner exceptions, then the stack.</summary>
        public static string FormatEx(this Exception e)
        {
            var sb = new StringBuilder();
            for (var x = e; x != null; x = x.InnerException)
                sb.Append(x == e ? "" : " ---> ").Append(x.GetType().FullName).Append(": ").Append(x.Message);
            return sb.Append(Environment.NewLine).Append(e.StackTrace).ToString();
        }
    }
}

namespace Foundation
{
    public static class Chronicle
    {
        static readonly object gate = new();
        /// <summary>Appends the line to Chronicle.log beside the executable.</summary>
        public static void Log(string message, string category)
        {
            lock (gate)
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Chronicle.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}");
        }
    }
}
