/*
 * Receives a reverse-sync delta in ordered chunks, verifies it, and applies it at most once
 * through a supplied writer, keeping short-lived receipts of finished requests. A request goes
 * through Begin, one Append per chunk, Complete to check the SHA-256 digest and parse the batch,
 * then ApplyAsync, which runs the writer in the background. GetStatus and Cancel take the request
 * id and payload digest at any time. One lock guards all shared state, but hashing, parsing and
 * the writer run outside it, so each later lock rechecks that the stage, execution and binding
 * objects are unchanged. Invalidate or a recovery-required outcome turns the operation off for
 * good.
 */
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.ReverseSync;

namespace RhinoIfcViewer;

internal sealed class ReverseSyncOperation(
    ReverseBinding binding,
    Func<bool> current,
    Func<ReverseDeltaBatch,ReverseCommitGuard,Task<ReverseWriteOutcome>> writer,
    Func<DateTimeOffset>? now=null) : IDisposable
{
    internal static readonly TimeSpan ReceiptLifetime=TimeSpan.FromMinutes(10);
    private readonly Func<bool> _current=current;private readonly Func<ReverseDeltaBatch,ReverseCommitGuard,Task<ReverseWriteOutcome>> _writer=writer;private readonly Func<DateTimeOffset> _now=now??(()=>DateTimeOffset.UtcNow);
    /// <summary>
    /// Copies the sources into a read-only array, so later changes to the caller's collection do
    /// not reach this binding.
    /// </summary>
    private ReverseBinding _binding=binding with{Sources=Array.AsReadOnly(binding.Sources.ToArray())};
    private readonly object _gate=new();private Stage? _stage;private Execution? _execution;private readonly Dictionary<string,(string Digest,ReverseApplyResult Result,DateTimeOffset Expires)> _receipts=
new(StringComparer.Ordinal);private bool _valid=true;
    internal bool IsApplying{get{lock(_gate)return _execution!=null;}}
    /// <summary>
    /// Returns -1 until Complete has produced a verified batch.
    /// </summary>
    internal int StagedChunkCount{get{lock(_gate)return _stage?.Batch==null?-1:_stage.Header.ChunkCount;}}
    internal bool Begin(ReverseRequestHeader header)
    {
        bool current=Current();DateTimeOffset now=_now();
        // The chunk count must be the ceiling of length over chunk size: with a chunk size of 4, a
        // 10-byte payload needs (10+3)/4 = 3 chunks.
        if(header.ByteLength is<1 or>ReverseDeltaProtocol.BatchBytes||
header.ChunkCount is<1 or>ReverseDeltaProtocol.Chunks||
header.ChunkCount!=(header.ByteLength+ReverseSyncProtocol.ChunkBytes-1)/ReverseSyncProtocol.ChunkBytes||
header.RequestId.Length is<1 or>80||!Hex(header.PayloadDigest))return false;
        lock(_gate){ExpireLocked(now);if(!_valid||!current||_execution!=null||_receipts.ContainsKey(header.RequestId))return false;
            // Only one request can be staged at a time, and an unfinished stage is dropped two
            // minutes after Begin.
            if(_stage!=null)return false;_stage=new(header,new byte[header.ByteLength],now+TimeSpan.FromMinutes(2));return true;}
    }
    internal bool Append(string requestId,string digest,int index,ReadOnlySpan<byte> bytes)
    {
        lock(_gate){ExpireLocked(_now());if(!_valid||_stage==null||_execution!=null||_stage.Header.RequestId!=requestId||_stage.Header.PayloadDigest!=digest)return false;
            // A chunk that is out of order or the wrong length discards the whole stage; every
            // chunk must be full size except the last, which holds the remainder. A wrong id or
            // digest only returns false.
            if(_stage.Batch!=null||_stage.Checking||index!=_stage.Index||bytes.Length!=Math.Min(ReverseSyncProtocol.ChunkBytes,_stage.Buffer.Length-_stage.Offset)||bytes.IsEmpty){_stage=null;return false;}
            bytes.CopyTo(_stage.Buffer.AsSpan(_stage.Offset));_stage.Offset+=bytes.Length;_stage.Index++;return true;}
    }
    internal bool Complete(string requestId,string digest)
    {
        DateTimeOffset now=_now();bool current=Current();Stage stage;ReverseBinding binding;
        bool valid=false;ReverseDeltaBatch? batch=null;
        lock(_gate)
        {
            ExpireLocked(now);
            if(!_valid||!current||_stage is not{} staged||_execution!=null||staged.Checking||staged.Batch!=null||staged.Header.RequestId!=requestId||staged.Header.PayloadDigest!=digest)
                return false;
            if(staged.Index!=staged.Header.ChunkCount||staged.Offset!=staged.Buffer.Length){_stage=null;return false;}
            // Checking blocks further appends and a second Complete while the hash and parse run
            // outside the lock.
            stage=staged;binding=_binding;stage.Checking=true;
        }
        valid=CryptographyCompatibility.Sha256Hex(stage.Buffer).Equals(digest,StringComparison.OrdinalIgnoreCase)&&
ReverseDeltaProtocol.TryRead(stage.Buffer,binding,out batch)&&batch.RequestId==requestId;

        current=Current();
        lock(_gate)
        {
            // If Cancel, Invalidate or another request replaced the stage during verification, the
            // result is dropped. The payload buffer is freed either way.
            if(!ReferenceEquals(_stage,stage))return false;stage.Buffer=[];
            // A binding changed by a finished apply makes the parsed batch stale.
            if(!valid||!_valid||!current||!ReferenceEquals(binding,_binding)){_stage=null;return false;}
            stage.Batch=batch;stage.Checking=false;
            return true;
        }
    }
    internal Task<ReverseApplyResult?> ApplyAsync(string requestId,string digest,CancellationToken token=default)
    {
        ReverseRequestStatus status=GetStatus(requestId,digest);
        // A request that already has a receipt returns the stored result instead of running again.
        if(status.Result!=null)return Task.FromResult<ReverseApplyResult?>(status.Result);
        bool current=Current();DateTimeOffset now=_now();Execution execution;
        lock(_gate)
        {
            ExpireLocked(now);
            // A repeated call for the running request joins the same task; any other request gets
            // null.
            if(_execution is{} existing)return existing.Stage.Header.RequestId==requestId&&existing.Stage.Header.PayloadDigest==digest
                    ?existing.Done.Task:Task.FromResult<ReverseApplyResult?>(null);
            if(!_valid||!current||_receipts.ContainsKey(requestId)||_stage is not{} stage||stage.Batch is not{} batch||
stage.Header.RequestId!=requestId||stage.Header.PayloadDigest!=digest||!ReferenceEquals(batch.Binding,_binding))
                return Task.FromResult<ReverseApplyResult?>(null);
            execution=new(stage);_execution=execution;
        }
        // If the token is already cancelled, the registration cancels at once, so TryCommit will
        // refuse before any write commits.
        execution.Registration=token.Register(()=>CancelBeforeCommit(execution));RunAsync(execution);return execution.Done.Task;
    }
    internal ReverseRequestStatus GetStatus(string requestId,string digest)
    {
        bool current=Current();DateTimeOffset now=_now();
        lock(_gate)
        {
            ExpireLocked(now);
            if(_execution is{} execution&&execution.Stage.Header.RequestId==requestId&&
execution.Stage.Header.PayloadDigest==digest)return new("pending",null,_valid&&current);
            // An unknown id and a known id with a different digest both report unknown.
            if(!_receipts.TryGetValue(requestId,out var receipt)||receipt.Digest!=digest)return new("unknown",null,false);
            // Host currency is computed again, so a receipt stops being current once a later apply
            // changes the host stamp.
            bool currentHost=_valid&&current&&receipt.Result.HostStamp==_binding.HostStamp;
            return new("known",receipt.Result with{HostCurrent=currentHost},currentHost);
        }
    }
    internal void Cancel(string requestId,string digest)
    {
        Execution? execution=null;
        lock(_gate)
        {
            if(_stage?.Header.RequestId!=requestId||_stage.Header.PayloadDigest!=digest)return;
            // A staged request that is not running is dropped at once; a running one can only be
            // cancelled before it commits.
            if(_execution==null)_stage=null;
            else execution=_execution;
        }
        if(execution!=null)CancelBeforeCommit(execution);
    }
    internal void Invalidate()
    {
        Execution? execution;
        lock(_gate)
        {
            _valid=false;
            _stage=null;
            execution=_execution;
        }
        if(execution != null)
            CancelBeforeCommit(execution);
    }
    public void Dispose()=>Invalidate();
    private async Task RunAsync(Execution execution)
    {
        ReverseDeltaBatch batch=execution.Stage.Batch!;
        ReverseCommitGuard guard=new(execution.Cancellation.Token,()=>TryCommit(execution));
        ReverseWriteOutcome outcome;
        try
        {
            // A metadata-only batch skips the writer and commits directly. An exception becomes
            // recovery-required if the commit had already happened, otherwise rejected.
            outcome=batch.MetadataOnly?
new(TryCommit(execution)?"applied":"rejected",[],batch.Binding.HostStamp):
await _writer(batch,guard);
        }
        catch{outcome=new(execution.Committed?"recovery-required":"rejected",[],batch.Binding.HostStamp);}
        if(outcome?.AppliedGlobalIds==null)outcome=new("recovery-required",[],batch.Binding.HostStamp);
        HashSet<string> expected=batch.Occurrences.Select(row=>row.GlobalId).ToHashSet(StringComparer.Ordinal);
        HashSet<string> actual=outcome.AppliedGlobalIds.ToHashSet(StringComparer.Ordinal);
        // An applied outcome must come after a commit and list exactly the batch's GlobalIds, with
        // no duplicates. Other outcomes must list none, and rejected is not accepted once a commit
        // has happened. Anything else becomes recovery-required.
        bool outcomeValid=Hex(outcome.HostStamp)&&(outcome.Status=="applied"?
execution.Committed&&actual.Count==outcome.AppliedGlobalIds.Count&&expected.SetEquals(actual):
outcome.AppliedGlobalIds.Count==0&&
(outcome.Status is "rejected" or "rolled-back" or "recovery-required")&&
(!execution.Committed||outcome.Status!="rejected"));
        if(!outcomeValid)outcome=new("recovery-required",[],batch.Binding.HostStamp);
        Task? cancelled;
        lock(_gate)
        {
            // Settling stops new cancellations; any cancellation already running is awaited before
            // the token source is disposed under it.
            execution.Settling=true;
            cancelled=execution.CancelledCompletion?.Task;
        }
        if(cancelled!=null)await cancelled;
        execution.Registration.Dispose();execution.Cancellation.Dispose();
        bool current=Current();DateTimeOffset now=_now();
        ReverseApplyResult result;
        lock(_gate)
        {
            if(outcome.Status=="recovery-required")_valid=false;
            // The host stamp is always taken from the outcome, but the acknowledged revision
            // advances only on applied.
            if(_valid&&current)
                _binding=_binding with{HostStamp=outcome.HostStamp,AcknowledgedRevision=
outcome.Status=="applied"?batch.ThroughRevision:_binding.AcknowledgedRevision};
            result=new(1,batch.RequestId,batch.Binding.BindingId,
batch.Binding.ExportId,batch.Binding.SourceDigest,batch.Binding.SessionId,
batch.Binding.SourceGeneration,execution.Stage.Header.PayloadDigest,batch.ThroughRevision,
outcome.Status,Array.AsReadOnly(outcome.AppliedGlobalIds.ToArray()),outcome.HostStamp,_valid&&current);
            // With 16 receipts kept, the one expiring first (the oldest) is evicted.
            if(_receipts.Count==16)_receipts.Remove(
_receipts.OrderBy(pair=>pair.Value.Expires).First().Key);
            _receipts[batch.RequestId]=(execution.Stage.Header.PayloadDigest,result,now+ReceiptLifetime);
            _execution=null;_stage=null;
        }
        // Set outside the lock; the completion source runs continuations asynchronously, so
        // awaiting callers do not run inline here.
        execution.Done.TrySetResult(result);
    }
    private bool TryCommit(Execution execution)
    {
        bool current=Current();
        lock(_gate)
        {
            // The commit is granted at most once, and never after cancellation, invalidation, or
            // once another execution has replaced this one.
            if(!_valid||!current||!ReferenceEquals(_execution,execution)||
execution.Cancelled||execution.Committed)return false;
            execution.Committed=true;return true;
        }
    }
    private void CancelBeforeCommit(Execution execution)
    {
        TaskCompletionSource<bool> completion;
        lock(_gate){
            // Does nothing after a commit, after an earlier cancellation, or once RunAsync is
            // settling.
            if(!ReferenceEquals(_execution,execution)||execution.Committed||
execution.Cancelled||execution.Settling)return;
            execution.Cancelled=true;completion=new(TaskCreationOptions.RunContinuationsAsynchronously);execution.CancelledCompletion=completion;}
        _=CancelAsync(execution,completion);
    }
    private static async Task CancelAsync(Execution execution,TaskCompletionSource<bool> completion)
    {
        // AggregateException is swallowed, and the completion is always set, so RunAsync never
        // waits forever on it.
        try{await TaskCompatibility.CancelAsync(execution.Cancellation);}
        catch(AggregateException){}
        finally{completion.TrySetResult(true);}
    }
    private bool Current()
    {
        // If the currency callback throws, the operation is treated as not current.
        try { return _current(); }
        catch { return false; }
    }
    private void ExpireLocked(DateTimeOffset now)
    {
        // A running request keeps its stage past the expiry time.
        if(_execution==null&&_stage is{} stage&&stage.Expires<=now)_stage=null;
        foreach(string key in _receipts.Where(pair=>pair.Value.Expires<=now).Select(pair=>pair.Key).ToArray())
            _receipts.Remove(key);
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the length of a SHA-256 hex digest.
    /// </summary>
    private static bool Hex(string? value)=>value?.Length==64&&value.All(character=>character is (>='0'and<='9')or (>='a'and<='f'));
    private sealed class Stage(ReverseRequestHeader header,byte[] buffer,DateTimeOffset expires)
    {
        internal readonly ReverseRequestHeader Header=header;internal byte[] Buffer=buffer;internal readonly DateTimeOffset Expires=expires;
        /// <summary>
        /// Offset is the number of bytes written, Index is the next expected chunk, and Batch is
        /// set only after verification succeeds.
        /// </summary>
        internal int Offset;internal int Index;internal bool Checking;internal ReverseDeltaBatch? Batch;
    }
    private sealed class Execution(Stage stage)
    {
        internal readonly Stage Stage=stage;internal readonly CancellationTokenSource Cancellation=new();
        internal readonly TaskCompletionSource<ReverseApplyResult?> Done=new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Committed, Cancelled and Settling are read and written only under the lock.
        /// </summary>
        internal CancellationTokenRegistration Registration;internal bool Committed;internal bool Cancelled;internal bool Settling;
        internal TaskCompletionSource<bool>? CancelledCompletion;
    }
}
