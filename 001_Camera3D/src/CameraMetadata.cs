/*
 * Lays out each saved or shared frame as the wire frame, then optional UTF-8 JSON metadata, then a
 * 12-byte footer. The footer is the JSON length as a little-endian int32 followed by an 8-byte
 * marker. Serialize writes this layout and ReadMetadata validates it and reads it back. Without
 * metadata the output is the bare wire frame. Both sides require Version 1 and a FrameSequence
 * that matches the frame's tick.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MDCS.SensorProtocols;

namespace Camera3D {
	/// <summary>Acquisition identity/timing saved after the exact Medulla 3D wire frame.</summary>
	public sealed record CameraFrameMetadata
	{
		public int      Version              { get; init; } = 1;
		public string   SessionId            { get; init; } = "";
		public string   CameraName           { get; init; } = "";
		public string   DeviceSerialNumber   { get; init; } = "";
		public int      FrameSequence        { get; init; }
		public ulong    DeviceFrameIndex     { get; init; }
		public ulong    DepthCaptureUs       { get; init; }
		public ulong    ColorCaptureUs       { get; init; }
		public ulong    DepthGlobalUs        { get; init; }
		public string   GlobalClockDomain    { get; init; } = "sdk-host-unspecified";
		public long     HostReadUtcTicks     { get; init; }
		public string   Mode                 { get; init; } = "";
		public bool     HasXyz               { get; init; }
		public string   CoordinateFrame      { get; init; } = "camera-flu";
		public string   LengthUnit           { get; init; } = "mm";
		public int      SourceWidth          { get; init; }
		public int      SourceHeight         { get; init; }
		public int      CropX                { get; init; }
		public int      CropY                { get; init; }
		public int      ValidPointCount      { get; init; }
		public float    DepthScaleMm         { get; init; }
		public float    Fx                   { get; init; }
		public float    Fy                   { get; init; }
		public float    Cx                   { get; init; }
		public float    Cy                   { get; init; }
	}

	public static class Camera3DRecord {
		/// <summary>
		/// 4-byte JSON length plus the 8-byte marker.
		/// </summary>
		public const int FooterSize = 12;
		/// <summary>
		/// 64 &lt;&lt; 20 = 67,108,864 bytes.
		/// </summary>
		public const int SharedMemoryCapacity = 64 << 20;
		static ReadOnlySpan<byte> Magic => "C3DTIME1"u8;

		public static byte[] Serialize(Camera3DFrameData frame, CameraFrameMetadata? metadata) {
			if(metadata is not null && (metadata.Version != 1 || metadata.FrameSequence != frame.Tick))
				throw new ArgumentException("Capture metadata must identify this exact frame.", nameof(metadata));
			byte[] json = metadata is null ? [] : JsonSerializer.SerializeToUtf8Bytes(metadata);
			int frameLength = Camera3DWire.Measure(frame.PointCount, frame.Planes);
			// The checked sum throws on overflow instead of wrapping. A 1000-byte frame with 300
			// bytes of JSON gives 1312 bytes.
			var output = new byte[checked(frameLength + (metadata is null ? 0 : json.Length + FooterSize))];
			var span = output.AsSpan(0, frameLength);
			var header = frame.Header;
			Camera3DWire.Write(span, ref header, frame.Points.AsSpan(0, frame.PointCount), frame.Planes);
			if(metadata is not null) {
				json.CopyTo(output.AsSpan(frameLength));
				// The length sits at output.Length-12 and the marker fills the last 8 bytes.
				BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(output.Length - FooterSize), json.Length);
				Magic.CopyTo(output.AsSpan(output.Length - Magic.Length));
			}
			return output;
		}

		public static CameraFrameMetadata? ReadMetadata(ReadOnlySpan<byte> bytes) {
			// Returns null for buffers with no marker, such as frames saved without metadata.
			if(bytes.Length < FooterSize || !bytes.Slice(bytes.Length - Magic.Length, Magic.Length).SequenceEqual(Magic)) return null;
			// Reads only the first 4 of the 8 sliced bytes.
			int len = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(bytes.Length - FooterSize, 8));
			// With 1312 bytes total and len 300, the frame is 1000 bytes.
			int frameLen = bytes.Length - FooterSize - len;
			// The wire frame must report exactly frameLen, so a length that misses the frame
			// boundary is rejected.
			if(len <= 0 || frameLen < 12 || Camera3DWire.ReadFrameLength(bytes[..frameLen]) != frameLen)
				throw new InvalidDataException("Invalid Camera3D acquisition metadata length.");
			var m = JsonSerializer.Deserialize<CameraFrameMetadata>(bytes.Slice(frameLen, len)) ?? throw new InvalidDataException("Invalid Camera3D acquisition metadata version or frame sequence.");
			// The int32 at byte offset 8 of the frame is compared with FrameSequence, matching the
			// tick check in Serialize.
			if(m.Version != 1 || m.FrameSequence != BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(8, 4)))
				throw new InvalidDataException("Invalid Camera3D acquisition metadata version or frame sequence.");
			return m;
		}
	}
}
