/*
 * Library entry object that logs a startup line when constructed, reports the running assembly's
 * version, and creates a new simulated camera on every initSimulator call.
 */
using System;
using FairyView;
using Foundation;
using Medulla.Types;

namespace Camera
{
    public class MainIOObject : IOObject
    {
        public string version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public MainIOObject()
        {
            Console.WriteLine("[Camera library] initialization (FairyView)");
        }

        public IOObject initSimulator()
        {
            return new SimulateCameraIOObject();
        }
    }
}
