/*
 * Docks a panel into fixed grid cells for the control and sensor viewport.
 */
using FairyView;
namespace Camera3D;
internal static class FairyViewLayout { public static Panel DockControl(Panel p) => p.DockAt(1,0,1,1); public static Panel DockSensorViewport(Panel p) => p.DockAt(0,1,2,1); }
