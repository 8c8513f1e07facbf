/*
 * Runs a depth frame through a chain of filters and packs the result together with the color frame
 * into a new native frameset, which the caller must dispose. Filtering works on a copy of the
 * depth frame. Each filter's output must stay a depth frame with the same size, format and units.
 * The original frame info and stream profile are then restored on it. If any filter returns null,
 * the method returns null.
 */
using Orbbec;
namespace Gemini336;
internal static class DepthFilterFrames {
    /// <summary>Applies ordered depth-only filters and returns a new owned frameset.</summary>
    public static Frameset? Apply(Frameset source,DepthFrame depth,ColorFrame color,IEnumerable<Filter> filters){
        // Never pin the depth already owned by the native frameset.
        Frame current=depth.CreateFrameFromOtherFrame<Frame>(true);
        try {
            using var profile=depth.GetStreamProfile();current.SetStreamProfile(profile);
            // When a filter returns a new frame, the previous one is released here, so only one
            // intermediate frame is held at a time.
            foreach(var filter in filters){Frame? next=filter.Process(current);if(next==null)return null;if(!ReferenceEquals(next,current))current.Dispose();current=next;
                if(current.GetFrameType()!=FrameType.OB_FRAME_DEPTH)throw new InvalidDataException("Depth filter returned a non-depth frame.");
                using var typed=current.As<DepthFrame>();if(typed.GetWidth()!=depth.GetWidth()||typed.GetHeight()!=depth.GetHeight()||typed.GetFormat()!=depth.GetFormat()||typed.GetDataSize()!=depth.GetDataSize()||typed.GetValueScale()!=depth.GetValueScale())throw new InvalidDataException("Depth filter changed dimensions, format or units.");
                // Filters certify only unchanged dimensions and units. Copy the
                // original frame info to the result.
                depth.CopyInfo(current);current.SetStreamProfile(profile);
            }
            // HandleError turns a native creation error into an exception before the handle is
            // used.
            nint error=System.IntPtr.Zero;var nativeResult=obNative.ob_create_frameset(ref error);NativeException.HandleError(error);
            // If copying info or pushing a frame fails, the partly built frameset is disposed
            // before the exception is rethrown.
            var result=new Frameset(nativeResult);try{source.CopyInfo(result);result.PushFrame(color);result.PushFrame(current);return result;}catch{result.Dispose();throw;}
        }
        finally { current?.Dispose(); }
    }
}
