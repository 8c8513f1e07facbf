/*
 * Discovers camera driver classes in this assembly at construction and creates one by name on
 * request. The constructor fills two parallel arrays, type factories and type names, so that the
 * same index refers to the same type in both. init scans the names for a match and invokes a
 * constructor of the type at that index. It logs and returns null when no name matches or
 * construction throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using FundamentalLib.Utilities;
using Medulla.Types;

namespace Camera3D
{
    /// <summary>
    /// 主物件
    /// 只能有一個
    /// </summary>
    public class MainIOObject : IOObject
    {
        private readonly Func<Type>[] cameraTypes;
        private readonly string[]     availableCameraTypes;

        [Category("Version"), Description("Compile Version")]
        public string version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }


        public object init(string name, object[] args)
        {
            try
            {
                for (var i = 0; i < availableCameraTypes.Length; i++)
                {
                    // Matching is by substring, so the first listed type whose name contains the
                    // given name wins; for example "Simulate" selects SimulateCamera3D.
                    if (availableCameraTypes[i].Contains(name))
                    {
                        var type = cameraTypes[i]();
                        // Takes the first constructor whose parameter count equals args.Length; if
                        // there is none, indexing the empty array throws, and the catch below logs
                        // it and returns null.
                        return type.GetConstructors().Where(info => info.GetParameters().Length == args.Length).ToArray()[0]
                                   .Invoke(args);
                    }
                }

                Console.WriteLine("No such camera...");
            }
            catch (Exception e)
            {
                Console.WriteLine("Fail to use " + name + ":" + e.FormatEx());
            }

            return null;
        }

        private Dictionary<string, string> strMap = new();


        public MainIOObject()
        {
            Console.WriteLine("[3D Camera] initialization");
            var supports      = new List<Func<Type>>();
            var supportsTypes = new List<string>();
            var assembly      = Assembly.GetExecutingAssembly();

            // Types whose full names contain '+' are nested, so they are excluded and only
            // top-level classes are listed.
            var types = assembly.GetTypes().Where(t => (t.FullName.Contains("CameraTypes") ||
                                                        t.FullName.Contains("CameraTypes3D")) &&
                                                       !t.FullName.Contains("+"));


            // The factory and name arrays are built from the same filtered sequence in the same
            // order, which keeps index i in init pointing at the right type.
            cameraTypes = supports.Concat(types.Select<Type, Func<Type>>(e => () => e)).ToArray();

            availableCameraTypes = supportsTypes.Concat(types.Select(t => t.Name)).ToArray();

            Console.WriteLine("Support drivers:\r\n" + string.Join("\r\n", availableCameraTypes));
        }
    }
}
