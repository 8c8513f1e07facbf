/*
 * Saves alignment diagnostic packets to disk on one long-running background task, fed through a
 * bounded queue that holds two packets. Producers check HasCapacity and call Enqueue under a
 * shared lock. Once the frame limit of packets has been accepted, the queue stops taking new ones,
 * and the worker drains what remains, writing each packet into its own numbered subfolder. When
 * the loop ends, whether it finished, was stopped or failed, it writes summary.json with the
 * counters and logs one finish line. Wait blocks until that worker has ended.
 */
using System.Collections.Concurrent;
using System.Text.Json;
namespace Gemini336;
internal sealed class AlignmentDiagnosticWriter{
/// <summary>
/// A full queue never blocks a producer: the attempt is counted as skipped and rejected. writeBytes
/// defaults to File.WriteAllBytes and can be replaced through the constructor.
/// </summary>
readonly BlockingCollection<AlignmentDiagnosticPacket>queue=new(2);readonly object gate=new();readonly Action<string> log;readonly Action<string,byte[]> writeBytes=System.IO.File.WriteAllBytes;readonly int limit;readonly Task worker;
internal AlignmentDiagnosticWriter(string root,string name,string sn,Action<string> logger,int frameLimit=20,Action<string,byte[]>? writer=null){
// Each run gets its own folder, root/name_sn/UTC-timestamp_guid, so repeated runs never share a
// folder. The worker starts only after the folder exists.
if(frameLimit<=0)throw new ArgumentOutOfRangeException(nameof(frameLimit));limit=frameLimit;log=logger;if(writer!=null)writeBytes=writer;DirectoryPath=Path.Combine(Path.GetFullPath(root),Safe(name)+"_"+Safe(sn),DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(DirectoryPath);worker=Task.Factory.StartNew(WriteLoop,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);}
internal string DirectoryPath{get;}int accepted,saved,skipped;volatile string? error;
internal static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true,IncludeFields=true};
/// <summary>
/// Blank identities are rejected; invalid file-name characters and dots become '_', for example
/// "cam.1" becomes "cam_1".
/// </summary>
static string Safe(string? s){if(string.IsNullOrWhiteSpace(s))throw new ArgumentException("Camera identity is required");foreach(char c in Path.GetInvalidFileNameChars())s=s.Replace(c,'_');return s.Replace('.', '_');}
/// <summary>
/// A full queue counts as a skip, while a closed queue returns false without counting one.
/// </summary>
internal bool HasCapacity(){lock(gate){if(queue.IsAddingCompleted)return false;if(queue.Count<queue.BoundedCapacity)return true;Interlocked.Increment(ref skipped);return false;}}
/// <summary>
/// With limit 20, the 20th accepted packet closes the queue, so later calls return false without
/// counting a skip.
/// </summary>
internal bool Enqueue(AlignmentDiagnosticPacket packet){lock(gate){if(queue.IsAddingCompleted||!queue.TryAdd(packet)){if(!queue.IsAddingCompleted)Interlocked.Increment(ref skipped);return false;}accepted++;if(accepted>=limit)queue.CompleteAdding();return true;}}
internal void Stop(){lock(gate)if(!queue.IsAddingCompleted)queue.CompleteAdding();}
internal bool Accepting{get{lock(gate)return !queue.IsAddingCompleted;}}internal void Fail(Exception ex){error=ex.ToString();Stop();}internal bool IsCompleted=>worker.IsCompleted;internal string Status=>$"queued={Volatile.Read(ref accepted)} saved={Volatile.Read(ref saved)} skipped={Volatile.Read(ref skipped)} completed={IsCompleted} error={error??"none"}";internal void Wait()=>worker.GetAwaiter().GetResult();
/// <summary>
/// Subfolders are numbered by the saved count, as 0000, 0001 and so on. metadata.json appears
/// through a move from a .tmp file, so it only ever exists in full. The first packet also logs its
/// raw, aligned and output groups. A missing group throws and ends the loop. The finally block
/// discards leftover packets and appends any summary write failure to the error.
/// </summary>
void WriteLoop(){try{foreach(var p in queue.GetConsumingEnumerable()){string dir=Path.Combine(DirectoryPath,saved.ToString("D4"));Directory.CreateDirectory(dir);foreach(var f in p.Files)writeBytes(Path.Combine(dir,f.Key),f.Value);string json=JsonSerializer.Serialize(p.Metadata,JsonOptions),tmp=Path.Combine(dir,"metadata.json.tmp");File.WriteAllText(tmp,json);File.Move(tmp,Path.Combine(dir,"metadata.json"));if(saved==0){using var doc=JsonDocument.Parse(json);foreach(string group in new[]{"raw","aligned","output"})log("ALIGNMENT DIAGNOSTIC ["+group.ToUpperInvariant()+"] "+DirectoryPath+"\n"+doc.RootElement.GetProperty(group).ToString());}Interlocked.Increment(ref saved);}}catch(Exception ex){error=ex.ToString();Stop();}finally{Stop();while(queue.TryTake(out AlignmentDiagnosticPacket? _)){}try{File.WriteAllText(Path.Combine(DirectoryPath,"summary.json"),JsonSerializer.Serialize(new{accepted,saved,skipped,error,endedUtc=DateTime.UtcNow},JsonOptions));}catch(Exception ex){error=error+" Summary: "+ex.Message;}log($"ALIGNMENT DIAGNOSTIC finished: {DirectoryPath} queued={accepted} saved={saved} skipped={skipped} error={error??"none"}");}}
}
