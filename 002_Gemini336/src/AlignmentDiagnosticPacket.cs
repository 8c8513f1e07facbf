/*
 * One alignment diagnostic group: the files MainIOObject copies for it (raw, aligned and output
 * bytes, by file name) and the metadata object that AlignmentDiagnosticWriter saves as
 * metadata.json once the files are written.
 */
namespace Gemini336;
internal sealed class AlignmentDiagnosticPacket {
    public readonly Dictionary<string,byte[]> Files=new();
    public object Metadata;
}
