/*
 * Splits a byte stream into content-defined chunks, keeps SHA-256 digests only for chunks with
 * varied content, and compares two such fingerprints by how many bytes their chunks share in the
 * same order. CreateAsync pumps the input through RepresentationFingerprintSink, which must
 * receive exactly the declared size before its single Complete call. Compare then pairs chunks
 * that occur once on each side and requires enough matched bytes spread across both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace DORSANOR.Application;
internal sealed record RepresentationChunk(string Digest,int Length,int Index,long Offset); internal sealed record RepresentationComparison(bool IsPossible,long MatchedBytes,double Coverage);
internal sealed class RepresentationFingerprint{public long Size{get;} public IReadOnlyList<RepresentationChunk>Chunks{get;} public long MeaningfulBytes{get;}
/// <summary>
/// Each side needs at least 8192 kept bytes in at least four kept chunks; otherwise Compare reports
/// not possible with zero bytes.
/// </summary>
public bool CanCompare=>MeaningfulBytes>=4096*2 && Chunks.Count>=4;
public RepresentationFingerprint(long size,IReadOnlyList<RepresentationChunk>chunks,long meaningfulBytes){Size=size;Chunks=chunks;MeaningfulBytes=meaningfulBytes;}
/// <summary>
/// Reads 64 KiB blocks until ReadAsync returns 0; Complete throws if the total read differs from
/// size.
/// </summary>
public static async Task<RepresentationFingerprint>CreateAsync(Stream input,long size,CancellationToken ct){var sink=new RepresentationFingerprintSink(size);var buffer=new byte[64*1024];for(;;){var n=await input.ReadAsync(buffer,ct);if(n==0)break;sink.Write(buffer,0,n);}return sink.Complete();}
/// <summary>
/// Chunks whose digest and length repeat within one fingerprint are dropped, since they cannot be
/// paired unambiguously.
/// </summary>
public static RepresentationComparison Compare(RepresentationFingerprint opened,RepresentationFingerprint stored){if(!opened.CanCompare||!stored.CanCompare)return new(false,0,0);var openedUnique=opened.Chunks.GroupBy(x=>(x.Digest,x.Length)).Where(x=>x.Count()==1).Select(x=>x.Single()).ToArray();var storedUnique=stored.Chunks.GroupBy(x=>(x.Digest,x.Length)).Where(x=>x.Count()==1).ToDictionary(x=>x.Key,x=>x.Single());var pairs=openedUnique.Where(x=>storedUnique.ContainsKey((x.Digest,x.Length))).Select(x=>(Left:x,Right:storedUnique[(x.Digest,x.Length)])).OrderBy(x=>x.Left.Index).ToArray();long meaningful=0;var lastRight=-1;
int matches=0;var openedQuarter=new HashSet<int>();var storedQuarter=new HashSet<int>();
// A pair counts only if its stored index exceeds the last accepted one, so crossing matches are
// skipped. Quarter is index*4/count capped at 3; index 5 of 12 chunks gives 20/12 = 1.
foreach(var pair in pairs) if(pair.Right.Index>lastRight){lastRight=pair.Right.Index;meaningful+=pair.Left.Length;matches++;openedQuarter.Add(Math.Min(3,pair.Left.Index*4/Math.Max(1,opened.Chunks.Count)));storedQuarter.Add(Math.Min(3,pair.Right.Index*4/Math.Max(1,stored.Chunks.Count)));}
var denominator=Math.Min(opened.MeaningfulBytes,stored.MeaningfulBytes);var coverage=denominator==0?0:meaningful/(double)denominator;
// A fifth of the smaller side's kept bytes, clamped to 8 KiB..64 KiB; 100000 bytes gives 20000.
var minimumMatched=Math.Min(64*1024,Math.Max(8192,denominator/5));
var breadth=openedQuarter.Count>=2 && storedQuarter.Count>=2;
var confidentRun=meaningful>=256*1024 && coverage>=0.8;
// Breadth means matches fall in at least two quarters of both files; a 256 KiB match at 80%
// coverage stands in for it.
var possible=matches>=4 && meaningful>=minimumMatched && coverage>=0.45 && (breadth || confidentRun);
return new(possible,meaningful,Math.Min(1,coverage));}
}
internal sealed class RepresentationFingerprintSink:Stream{private static readonly ulong[] Gear=BuildGear();private readonly byte[]chunk=new byte[8192];private readonly int[]histogram=new int[256];private readonly List<RepresentationChunk>chunks=[];private int chunkLength;private ulong rolling;private long received;private long expected;private long meaningfulBytes;private bool completed;
 /// <summary>
 /// Flushes the trailing partial chunk before checking the byte count; a second call throws.
 /// </summary>
 public RepresentationFingerprintSink(long expectedSize)=>expected=expectedSize;public RepresentationFingerprint Complete(){if(completed)throw new InvalidOperationException();completed=true;FlushChunk();if(received!=expected)throw new OperationFailure(ErrorCode.VaultFailure);return new(expected,chunks,meaningfulBytes);}
 public override void Write(byte[]buffer,int offset,int count)=>Process(buffer.AsSpan(offset,count));public override void Write(ReadOnlySpan<byte>buffer)=>Process(buffer);public override ValueTask WriteAsync(ReadOnlyMemory<byte>buffer,CancellationToken ct=default){ct.ThrowIfCancellationRequested();Process(buffer.Span);return ValueTask.CompletedTask;}
 private void Process(ReadOnlySpan<byte>data){if(completed)throw new InvalidOperationException();foreach(var value in data){chunk[chunkLength++]=value;histogram[value]++;received++;rolling=(rolling<<1)+Gear[value];
  // Cuts once the chunk holds at least 1024 bytes and the low 12 hash bits are zero, or at 8192
  // bytes so the buffer never overflows.
  if(chunkLength>=1024 && ((rolling&4095)==0 || chunkLength==8192))FlushChunk();}}
 private void FlushChunk(){if(chunkLength==0)return;var meaningful=0;var largest=0;foreach(var count in histogram){if(count>0)meaningful++;largest=Math.Max(largest,count);}
  // Keeps chunks of at least 512 bytes with 8 or more distinct values and no value at 90% or more;
  // 922 equal bytes in 1024 gives 9220 ≥ 9216, dropped. Offset subtracts the length because
  // received already counts this chunk.
  if(chunkLength>=512 && meaningful>=8 && largest*10<chunkLength*9){var digest=Convert.ToHexString(SHA256.HashData(chunk.AsSpan(0,chunkLength)));chunks.Add(new(digest,chunkLength,chunks.Count,received-chunkLength));meaningfulBytes+=chunkLength;}
  // Resetting the hash makes each boundary depend only on the current chunk's bytes.
  chunkLength=0;Array.Clear(histogram);rolling=0;}
 /// <summary>
 /// Deterministic table, so identical content cuts at the same places in every run.
 /// </summary>
 private static ulong[] BuildGear(){var result=new ulong[256];var value=0x9e3779b97f4a7c15UL;for(var i=0;i<result.Length;i++){value+=0x9e3779b97f4a7c15UL;var mixed=value;mixed=(mixed^(mixed>>30))*0xbf58476d1ce4e5b9UL;mixed=(mixed^(mixed>>27))*0x94d049bb133111ebUL;result[i]=mixed^(mixed>>31);}return result;}
 /// <summary>
 /// Write-only sink; Length and Position report bytes received.
 /// </summary>
 public override bool CanRead=>false;public override bool CanSeek=>false;public override bool CanWrite=>true;public override long Length=>received;public override long Position{get=>received;set=>throw new NotSupportedException();}public override void Flush(){}public override Task FlushAsync(CancellationToken ct)=>Task.CompletedTask;public override int Read(byte[]buffer,int offset,int count)=>throw new NotSupportedException();public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();
}
