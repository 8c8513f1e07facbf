/*
 * Turns the down camera's latest frame into a cached BGR-plus-depth snapshot and serialises it
 * into a binary layout. It also parses text detection output into QRDetectedPy records and
 * converts a record's pose into vehicle-body coordinates. ReadFrame attaches a capture time
 * through ReadCaptureTime, which reads one slot of the shared-memory ring with a retrying sequence
 * check and returns null rather than throw on missing or stale data. PackRgbdWorkerBinary requires
 * the frame size to equal the configured size. ToBodyObservation takes the mount angles and camera
 * position from the frame it is given.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClumsyCore;
using ClumsyDance.Sensors;

namespace MultiWheelC.Perception.AprilTag;

internal static class ApriltagCommons
{
    /// <summary>
    /// cached is both input and output: when every identity, timing, size and pose field matches,
    /// it is returned as-is and the per-pixel copy is skipped; otherwise a new frame replaces it.
    /// </summary>
    internal static DownCameraFrame ReadFrame(AprilTagPerceptionOptions options, ref DownCameraFrame? cached)
    {
        var cameraName = options.CameraName;
        var camera = ClumsyCore.Configuration.conf?.layout?.FindByName<Camera3D>(cameraName) ??
            throw new InvalidOperationException($"未找到Camera3D({cameraName})。");
        var status = (Camera3D.Camera3DStat)camera.getStatus() ??
            throw new InvalidOperationException("相机状态为空。");
        Camera3D.Camera3DFrame? frame;
        int width, height;
        // The frame reference, width and height are read together under the status lock, as one
        // snapshot for code that locks the same object.
        lock (status.notify)
        {
            frame = status.lastCapture;
            width = status.width;
            height = status.height;
        }
        if (frame == null) throw new InvalidOperationException("相机尚无图像帧。");
        var colors = frame.colors;
        var depths = frame.depths;
        // The long product cannot overflow. If the reported size does not fit the colour array,
        // the configured size is used instead, and the next check still rejects it if that does
        // not fit either. For example, a 0×0 status with 307200 colours falls back to a configured
        // 640×480.
        if (colors != null && (width <= 0 || height <= 0 || (long)width * height != colors.Length))
        {
            width = options.ImageWidth;
            height = options.ImageHeight;
        }
        // checked makes an overflowing width * height throw OverflowException instead of wrapping
        // to a size that might match.
        if (width <= 0 || height <= 0 || colors == null || colors.Length != checked(width * height) ||
            depths == null || depths.Length != colors.Length)
            throw new InvalidOperationException("相机RGB/Depth尺寸不匹配。");
        // A missing or stale capture time gives null here rather than failing the frame.
        var captureTime = ReadCaptureTime(cameraName, frame.counter, out var captureSession);
        // The mount position is scaled by 0.001 into the metre field, so x = 250 becomes 0.25.
        var position = new Vector3(camera.x, camera.y, camera.z) * 0.001f;
        var mount = new Vector3(camera.roll, camera.pitch, camera.th);
        // A cache hit needs the same frame object and every copied field equal, so a changed
        // capture time, size or mount still builds a fresh frame.
        if (cached?.SourceIdentity == frame && cached.Sequence == frame.counter &&
            cached.CaptureSession == captureSession && cached.CapturedAtUtc == captureTime &&
            cached.Width == width && cached.Height == height &&
            cached.CameraPositionMeters == position && cached.MountRollPitchYawDegrees == mount)
            return cached;
        // Colours arrive as r, g, b and are written as b, g, r bytes, so pixel (10, 20, 30)
        // becomes bytes 30, 20, 10.
        var bgr = new byte[checked(colors.Length * 3)];
        for (var i = 0; i < colors.Length; i++)
        {
            var (r, g, b) = colors[i];
            bgr[i * 3] = (byte)b; bgr[i * 3 + 1] = (byte)g; bgr[i * 3 + 2] = (byte)r;
        }
        // Depths are cloned, so later changes to the camera's array do not alter the cached frame.
        return cached = new DownCameraFrame
        {
            BgrBytes = bgr, Depths = (float[])depths.Clone(), Width = width, Height = height,
            Sequence = frame.counter, CaptureSession = captureSession, CapturedAtUtc = captureTime,
            SourceIdentity = frame, CameraPositionMeters = position, MountRollPitchYawDegrees = mount
        };
    }

    /// <summary>
    /// Layout: bytes 0–3 hold RGBD, byte 4 holds 1 and bytes 5–7 stay zero. Width, height, a
    /// constant 1 and the depth scale follow at offsets 8, 12, 16 and 20, then 3 BGR bytes and 4
    /// depth bytes per pixel. A 640×480 frame gives 24 + 307200 × 7 = 2150424 bytes.
    /// </summary>
    internal static byte[] PackRgbdWorkerBinary(DownCameraFrame frame, AprilTagPerceptionOptions options)
    {
        // The frame must match the configured size exactly, so a size taken from the camera status
        // that differs fails here.
        if (frame.Width != options.ImageWidth || frame.Height != options.ImageHeight)
            throw new InvalidDataException("实际图像尺寸与标定尺寸不一致。");
        var pixels = checked(frame.Width * frame.Height);
        if (frame.BgrBytes == null || frame.BgrBytes.Length != checked(pixels * 3) ||
            frame.Depths == null || frame.Depths.Length != pixels)
            throw new InvalidDataException("RGB-D帧长度无效。");
        var output = new byte[checked(24 + pixels * 7)];
        output[0] = (byte)'R'; output[1] = (byte)'G'; output[2] = (byte)'B'; output[3] = (byte)'D';
        output[4] = 1; // schema v1
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8), (uint)frame.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(12), (uint)frame.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(16), 1u);
        BinaryPrimitives.WriteSingleLittleEndian(output.AsSpan(20), options.DepthScaleToMeters);
        Buffer.BlockCopy(frame.BgrBytes, 0, output, 24, frame.BgrBytes.Length);
        // BlockCopy counts bytes, not floats, hence pixels * 4; the depth block starts right after
        // the 3 * pixels colour bytes.
        Buffer.BlockCopy(frame.Depths, 0, output, 24 + frame.BgrBytes.Length, pixels * sizeof(float));
        return output;
    }

    /// <summary>
    /// The tag position is scaled by 0.001, passed through the axis swap and mount rotation, then
    /// offset by the camera position. Orientation rotates each unit axis by the tag's Euler angles
    /// and maps it to the body. The three results become matrix rows, which System.Numerics treats
    /// as the images of X, Y and Z.
    /// </summary>
    internal static AprilTagObservation ToBodyObservation(QRDetectedPy tag, DownCameraFrame frame)
    {
        var mount = frame.MountRollPitchYawDegrees;
        Vector3 ToBody(Vector3 v) => CameraVectorToCar(v, mount.X, mount.Y, mount.Z);
        var position = frame.CameraPositionMeters + ToBody(new Vector3(tag.phy_x, tag.phy_y, tag.phy_z) * 0.001f);
        var x = ToBody(RotateEuler(Vector3.UnitX, tag.roll, tag.pitch, tag.yaw));
        var y = ToBody(RotateEuler(Vector3.UnitY, tag.roll, tag.pitch, tag.yaw));
        var z = ToBody(RotateEuler(Vector3.UnitZ, tag.roll, tag.pitch, tag.yaw));
        var orientation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(
            new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
        // A non-finite value, for example from NaN in the mount angles or in the parsed pose,
        // throws instead of producing an observation.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z) ||
            !float.IsFinite(orientation.X) || !float.IsFinite(orientation.Y) ||
            !float.IsFinite(orientation.Z) || !float.IsFinite(orientation.W))
            throw new InvalidDataException("Tag位姿或相机安装参数包含非有限数。");
        return new AprilTagObservation(tag.id, position, orientation, tag.pose_source);
    }

    /// <summary>
    /// Opens the mapping for one lookup and disposes it afterwards. The listed exception types, for
    /// example from a missing mapping or a wrongly sized file, give null with session 0.
    /// </summary>
    internal static DateTime? ReadCaptureTime(string cameraName, long frameSequence, out long sessionId)
    {
        sessionId = 0;
        if (frameSequence < 0) return null;
        try
        {
            using var map = CameraTiming.CaptureTimeMapping.OpenReader(cameraName);
            return ReadCaptureTime(map, frameSequence, out sessionId);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or
            ArgumentException or PlatformNotSupportedException) { }
        return null;
    }

    internal static DateTime? ReadCaptureTime(MemoryMappedFile map, long frameSequence, out long sessionId)
    {
        sessionId = 0;
        if (frameSequence < 0) return null;
        using var view = map.CreateViewAccessor(0, CameraTiming.CaptureTimeMapping.Capacity, MemoryMappedFileAccess.Read);
        // Both header fields must hold the expected constants, otherwise the region is not read as
        // timing data.
        if (view.ReadInt32(0) != 0x4D49_5443 || view.ReadInt32(4) != 1) return null;
        // Slots repeat every 128 frames: sequence 130 uses slot 2 at offset 32 + 2 × 64 = 160. The
        // sequence is non-negative here, so the uint cast keeps the remainder the same.
        var ring = 32 + (int)((uint)frameSequence % 128) * 64;
        // Up to four attempts. Each needs the slot's first word to be unchanged and even on both
        // sides of the field reads, and the generation to be unchanged; otherwise the read is
        // retried.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var generation = view.ReadInt64(8);
            var seqBefore = view.ReadInt64(ring);
            // A zero word is treated as a never-written slot and an odd word as a write in
            // progress.
            if (seqBefore == 0 || (seqBefore & 1) != 0) continue;
            // The barriers keep the field reads between the two reads of the slot word, so an
            // overlapping write shows up as a changed word.
            Thread.MemoryBarrier();
            var seq = view.ReadInt64(ring + 8);
            var captured = view.ReadInt64(ring + 32);
            var pulse = view.ReadInt64(ring + 40);
            var received = view.ReadInt64(ring + 48);
            var session = view.ReadInt64(ring + 56);
            Thread.MemoryBarrier();
            var seqAfter = view.ReadInt64(ring);
            // The generation at offset 8 must also equal the slot's session value, so a slot from
            // another generation is skipped.
            if (seqBefore != seqAfter || (seqAfter & 1) != 0 || generation != view.ReadInt64(8) ||
                session != generation) continue;
            // The header is checked again after a consistent read, so a header that changed
            // meanwhile still rejects the result.
            if (view.ReadInt32(0) != 0x4D49_5443 || view.ReadInt32(4) != 1) return null;
            var now = DateTime.UtcNow.Ticks;
            // The slot must hold this exact sequence, with pulse ≤ received, received at most 1 s
            // ahead of now and at most 3 s old. A receive time 2.5 s ago passes; 3.5 s ago returns
            // null.
            if (seq != frameSequence || session <= 0 || pulse <= 0 || pulse > received ||
                received > now + TimeSpan.TicksPerSecond || now - received > 3 * TimeSpan.TicksPerSecond)
                return null;
            // sessionId is set even when the capture time is then rejected below.
            sessionId = session;
            // The capture tick must be no earlier than year 2000 and no later than the pulse tick.
            return captured < new DateTime(2000, 1, 1).Ticks || captured > pulse ||
                captured > DateTime.MaxValue.Ticks
                ? null : new DateTime(captured, DateTimeKind.Utc);
        }
        return null;
    }

    /// <summary>
    /// 解析 pupil_apriltags 返回的所有 QR 信息
    /// 输出格式示例：
    /// QR 1 Corners:
    /// 538.992, 640.77
    /// 605.202, 410.326
    /// 880.804, 524.868
    /// 813.573, 753.772
    /// Position:
    /// -0.113338, -0.0148937, 0.529076
    /// Rotation:
    /// 3.16203, 0.141676, -2.42137 
    /// </summary>
    /// <param name="content">返回内容字符串</param>
    /// <param name="tags">所有解析出的 QRDetectedPy</param>
    public static bool TryParseAllQRInfo(string content, out List<QRDetectedPy> tags)
    {
        tags = new List<QRDetectedPy>();
        // Empty or blank input returns false with an empty list.
        if (string.IsNullOrWhiteSpace(content)) return false;

        try
        {
            // Splitting on all three line-ending forms parses text from any platform the same way.
            string[] lines = content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();

                // 在遍历lines的for循环内，先处理Average Position:防止把全局的Average Position 当作新的tag进行解析
                if (line.StartsWith("Average Position:", StringComparison.OrdinalIgnoreCase))
                    break;

                // 匹配类似 "QR 1 Corners:"
                // 同时新增poseSource的解析，poseSource可以有结构如:PoseSource: rgb
                Match headerMatch = Regex.Match(line, @"^QR\s+(\d+)\s+Corners:", RegexOptions.IgnoreCase);
                if (headerMatch.Success)
                {
                    // An id too large for int throws OverflowException, and the outer catch turns
                    // that into false.
                    int id = int.Parse(headerMatch.Groups[1].Value, NumberFormatInfo.InvariantInfo);

                    // Corners that are not found stay 0, so a block with fewer than four corner
                    // lines can still produce a tag.
                    float[,] corners = new float[4, 2];
                    int cornerIndex = 0;
                    int jumpIndex = i + 1;

                    // 读取并解析 4 行角点数据
                    while (jumpIndex < lines.Length && cornerIndex < 4)
                    {
                        var numLine = lines[jumpIndex].Trim();

                        if (string.IsNullOrWhiteSpace(numLine))
                        {
                            jumpIndex++;
                            continue;
                        }

                        if (numLine.StartsWith("Position:", StringComparison.OrdinalIgnoreCase) ||
                            numLine.StartsWith("QR ", StringComparison.OrdinalIgnoreCase) ||
                            numLine.StartsWith("Average ", StringComparison.OrdinalIgnoreCase))
                            break;

                        float[] values = ParseFloatNumbers(numLine);

                        // Lines with fewer than two numbers are consumed without filling a corner.
                        if (values.Length >= 2)
                        {
                            corners[cornerIndex, 0] = values[0];
                            corners[cornerIndex, 1] = values[1];
                            cornerIndex++;
                        }
                        jumpIndex++;
                    }

                    // 查找Position与Rotation(后续更新仅查找第一个pose)
                    int posIndex = Array.FindIndex(lines, jumpIndex, l => l.Trim().StartsWith("Position:", StringComparison.OrdinalIgnoreCase));
                    int rotIndex = Array.FindIndex(lines, jumpIndex, l => l.Trim().StartsWith("Rotation:", StringComparison.OrdinalIgnoreCase));

                    if (posIndex >= 0 && rotIndex >= 0 && posIndex + 1 < lines.Length && rotIndex + 1 < lines.Length)
                    {
                        // 解析位置
                        float[] position = ParseFloatNumbers(lines[posIndex + 1]);

                        // 解析旋转角度
                        float[] rotation = ParseFloatNumbers(lines[rotIndex + 1]);

                        // Position and rotation each need at least three numbers; otherwise this
                        // header gives no tag and scanning goes on from the next line.
                        if (position.Length >= 3 && rotation.Length >= 3)
                        {
                            //解析poseSource
                            AprilTagPoseSource poseSource =
                                ((rotIndex + 2 < lines.Length
                                    ? lines[rotIndex + 2].Trim()
                                    : string.Empty)
                                    .Equals("PoseSource: rgb",
                                        StringComparison.OrdinalIgnoreCase))
                                    ? AprilTagPoseSource.Rgb
                                    : AprilTagPoseSource.OpenCv;

                            // 创建 QRDetectedPy
                            QRDetectedPy tag = new QRDetectedPy
                            {
                                id = id,
                                pose_source = poseSource,
                                x1 = corners[0, 0],
                                y1 = corners[0, 1],
                                x2 = corners[1, 0],
                                y2 = corners[1, 1],
                                x3 = corners[2, 0],
                                y3 = corners[2, 1],
                                x4 = corners[3, 0],
                                y4 = corners[3, 1],
                                phy_x = position[0],
                                phy_y = position[1],
                                phy_z = position[2],
                                roll = rotation[0],
                                pitch = rotation[1],
                                yaw = rotation[2],
                            };
                            tags.Add(tag);
                            // With the loop's increment, scanning resumes two lines after the
                            // Rotation label, which is the PoseSource line when present.
                            i = rotIndex + 1; // 最后移动指针至Rotation数值之后
                        }
                    }
                }
            }

            // True only when at least one tag was added.
            return tags.Count > 0;
        }
        catch (Exception ex)
        {
            // tags keeps any tags added before the exception, although false is returned.
            Console.WriteLine("Error parsing all QR info: " + ex.Message);
            return false;
        }
    }

    private static float[] ParseFloatNumbers(string line)
    {
        // Matches signed decimals with an optional exponent, so "-0.113338, -0.0148937, 0.529076"
        // gives three values and the commas are ignored.
        var matches = Regex.Matches(line, @"[-+]?\d*\.?\d+(?:[eE][-+]?\d+)?");
        var result = new List<float>(matches.Count);

        foreach (Match m in matches)
        {
            if (float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                result.Add(value);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Camera (x, y, z) maps to body (z, −x, −y) before the mount rotation, so camera +Z becomes
    /// body +X when all mount angles are 0.
    /// </summary>
    private static Vector3 CameraVectorToCar(Vector3 cameraVector, float rollDeg, float pitchDeg, float yawDeg)
    {
        var toBody = new Vector3(cameraVector.Z, -cameraVector.X, -cameraVector.Y);
        return RotateEuler(toBody, rollDeg, pitchDeg, yawDeg);
    }

    /// <summary>
    /// Applies roll about X, then pitch about Y, then yaw about Z, with angles in degrees; changing
    /// the order changes the result. Yaw 90 turns (1, 0, 0) into about (0, 1, 0).
    /// </summary>
    private static Vector3 RotateEuler(Vector3 value, float rollDeg, float pitchDeg, float yawDeg)
    {
        var roll = rollDeg * (MathF.PI / 180f);
        var pitch = pitchDeg * (MathF.PI / 180f);
        var yaw = yawDeg * (MathF.PI / 180f);

        var cos = (float)Math.Cos(roll);
        var sin = (float)Math.Sin(roll);
        value = new Vector3(value.X, value.Y * cos - value.Z * sin, value.Y * sin + value.Z * cos);

        cos = (float)Math.Cos(pitch);
        sin = (float)Math.Sin(pitch);
        value = new Vector3(value.X * cos + value.Z * sin, value.Y, -value.X * sin + value.Z * cos);

        cos = (float)Math.Cos(yaw);
        sin = (float)Math.Sin(yaw);
        return new Vector3(value.X * cos - value.Y * sin, value.X * sin + value.Y * cos, value.Z);
    }

}
