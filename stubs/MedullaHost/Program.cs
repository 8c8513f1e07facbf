// Stand-in for the host program that loads the camera plug-ins: a console that reads one command
// a line from standard input ('#' starts a comment), prints each result or error and goes on.
//   load <plugin.dll> <name>            create that assembly's MainIOObject, Name = <name>
//   make <name> <obj> <method> [args]   call a factory on <obj>, keep the IOObject it returns
//   call <obj> <method> [args]          a public method, args converted to its parameter types
//   set <obj> <property> <value>        a property (or field), converted to its type
//   show <obj>                          every [IOObjectMonitor] member and every property
//   press <button> | pick <folder> | check <label> | drag <label> <value> | close
//                                       input for the open panels' next pass
//   sleep <ms> | quit
using System.Globalization;
using System.Reflection;
using FairyView;
using Medulla.Types;

AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
var objects = new Dictionary<string, IOObject>();
string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', words));
    try
    {
        switch (words[0])
        {
            case "quit": Environment.Exit(0); break;
            case "load":
                var type = Assembly.LoadFrom(Path.GetFullPath(words[1])).GetTypes()
                    .Single(t => t.Name == "MainIOObject" && typeof(IOObject).IsAssignableFrom(t));
                Keep(words[2], (IOObject)Activator.CreateInstance(type)!);
                break;
            case "make":
                var made = Call(objects[words[2]], words[3], words[4..]) as IOObject
                    ?? throw new InvalidOperationException(words[3] + " gave no IOObject.");
                Keep(words[1], made);
                break;
            case "call":
                var result = Call(objects[words[1]], words[2], words[3..]);
                Console.WriteLine(result == null ? "ok" : result.ToString());
                break;
            case "set": Set(objects[words[1]], words[2], words[3]); Console.WriteLine("ok"); break;
            case "show": Show(objects[words[1]]); break;
            case "press": GUI.Send(new PanelInput(InputKind.Press, words[1])); break;
            case "pick": GUI.Send(new PanelInput(InputKind.Pick, Path.GetFullPath(string.Join(' ', words[1..])))); break;
            case "check": GUI.Send(new PanelInput(InputKind.Check, string.Join(' ', words[1..]))); break;
            case "drag": GUI.Send(new PanelInput(InputKind.Drag, string.Join(' ', words[1..^1]), float.Parse(words[^1], CultureInfo.InvariantCulture))); break;
            case "close": GUI.Send(new PanelInput(InputKind.Close, "")); break;
            case "sleep": Thread.Sleep(int.Parse(words[1])); break;
            default: Console.WriteLine("error: unknown command " + words[0]); break;
        }
    }
    catch (Exception ex)
    {
        var inner = ex is TargetInvocationException { InnerException: not null } t ? t.InnerException : ex;
        Console.WriteLine($"error: {inner.GetType().Name}: {inner.Message}");
    }
}
Environment.Exit(0);

void Keep(string name, IOObject o)
{
    o.Name = name;
    objects[name] = o;
    Console.WriteLine($"{name}: {o.GetType().FullName}");
}

static object? Call(object target, string method, string[] args)
{
    var m = target.GetType().GetMethods().FirstOrDefault(x => x.Name == method && Fits(x.GetParameters(), args.Length))
        ?? throw new MissingMethodException(target.GetType().Name, method);
    var ps = m.GetParameters();
    var values = new object?[ps.Length];
    for (int i = 0; i < ps.Length; i++)
        values[i] = ps[i].ParameterType == typeof(object[]) ? args[i..].Cast<object>().ToArray() : Convert(args[i], ps[i].ParameterType);
    return m.Invoke(target, values);
}

static bool Fits(ParameterInfo[] ps, int count) =>
    ps.Length == count || ps.Length > 0 && ps[^1].ParameterType == typeof(object[]) && count >= ps.Length - 1;

static object? Convert(string text, Type type) =>
    type.IsEnum ? Enum.Parse(type, text, true) : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

static void Set(object target, string member, string value)
{
    var p = target.GetType().GetProperty(member);
    if (p != null) { p.SetValue(target, Convert(value, p.PropertyType)); return; }
    var f = target.GetType().GetField(member) ?? throw new MissingMemberException(target.GetType().Name, member);
    f.SetValue(target, Convert(value, f.FieldType));
}

static void Show(object target)
{
    var members = target.GetType().GetFields().Where(f => f.IsDefined(typeof(IOObjectMonitorAttribute)))
        .Cast<MemberInfo>().Concat(target.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0));
    foreach (var m in members)
    {
        string text;
        try { text = (m is FieldInfo f ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target))?.ToString() ?? "null"; }
        catch (Exception ex) { text = "<" + (ex.InnerException ?? ex).Message + ">"; }
        Console.WriteLine($"  {m.Name} = {text}");
    }
}
