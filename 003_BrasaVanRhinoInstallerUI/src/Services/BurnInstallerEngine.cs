/*
 * Wraps a WiX Burn bootstrapper application's event-driven detect, plan and apply cycle as three
 * awaitable calls that must run in that order: DetectAsync from Idle, PlanAsync from Detected,
 * ApplyAsync from Planned. Each call stores a TaskCompletionSource, starts the native step through
 * an injected delegate and returns the task. The matching completion event, or a throw from the
 * delegate, then settles that task. One lock guards the stage, the per-package results and the
 * sources, and handlers ignore events that arrive outside their stage. Cancel only sets a flag
 * that later event handlers copy into each event's Cancel or Result field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WixToolset.Mba.Core;
namespace BrasaVan.Rhino.Installer.UI.Services {
 internal sealed class BurnInstallerEngine : IInstallerEngine, IDisposable {
  /// <summary>
  /// Raised only while applying, with values clamped to 0–100 by Publish.
  /// </summary>
  public event Action<int> Progress;
  enum Stage { Idle,Detecting,Detected,Planning,Planned,Applying,Complete }
  /// <summary>
  /// _gate guards _stage, _states, _upgrades, _newerProduct, _plan and the three completion
  /// sources.
  /// </summary>
  readonly InstallerAction _requestedAction; readonly Action _detect;readonly Action<LaunchAction> _planNative;readonly Action<IntPtr> _apply;readonly object _gate=new object();readonly InstallerSubscriptions _subscriptions;
  readonly Action<InstallerDiagnostic> _log;
  /// <summary>
  /// Both are keyed by major version 6 to 9. _upgrades holds majors for which a related MSI package
  /// reported a major upgrade or minor update.
  /// </summary>
  readonly Dictionary<int,PackagePresence> _states= new Dictionary<int,PackagePresence>();readonly HashSet<int> _upgrades=new HashSet<int>();
  /// <summary>
  /// _cancelled and _disposed are ints holding 0 or 1 so that Interlocked.Exchange can set them.
  /// _cancellation holds the token registration of the call in flight and is released when that
  /// stage completes.
  /// </summary>
  Stage _stage=Stage.Idle;int _cancelled,_disposed;CancellationTokenRegistration _cancellation;
  TaskCompletionSource<IReadOnlyList<InstallerPackageSnapshot>> _detection;TaskCompletionSource<bool> _planning;TaskCompletionSource<InstallerOutcome> _applying;
  bool _newerProduct;InstallerPlan _plan;
  /// <summary>
  /// Each Burn event is handed to _subscriptions as a pair of attach and detach lambdas, with Log
  /// for its diagnostics.
  /// </summary>
  public BurnInstallerEngine(BootstrapperApplication app,Action detect,Action<LaunchAction> plan,Action<IntPtr> apply,Action<InstallerDiagnostic> log,InstallerAction requestedAction){_requestedAction=requestedAction;_detect=detect;_planNative=plan;_apply=apply;_log=log;_subscriptions=new InstallerSubscriptions(Log);
   _subscriptions.Add(()=>app.DetectPackageComplete += PackageDetected,()=>app.DetectPackageComplete -= PackageDetected);
   _subscriptions.Add(()=>app.DetectRelatedMsiPackage += RelatedDetected,()=>app.DetectRelatedMsiPackage -= RelatedDetected);
   _subscriptions.Add(()=>app.DetectComplete += DetectionComplete,()=>app.DetectComplete -= DetectionComplete);
   _subscriptions.Add(()=>app.PlanPackageBegin += PackagePlanning,()=>app.PlanPackageBegin -= PackagePlanning);
   _subscriptions.Add(()=>app.PlanComplete += PlanComplete,()=>app.PlanComplete -= PlanComplete);
   _subscriptions.Add(()=>app.ApplyComplete += ApplyComplete,()=>app.ApplyComplete -= ApplyComplete);
   _subscriptions.Add(()=>app.Progress += OnProgress,()=>app.Progress -= OnProgress);
   _subscriptions.Add(()=>app.CacheAcquireProgress += OnCacheProgress,()=>app.CacheAcquireProgress -= OnCacheProgress);
   _subscriptions.Add(()=>app.ExecuteProgress += OnExecuteProgress,()=>app.ExecuteProgress -= OnExecuteProgress);
   _subscriptions.Add(()=>app.Error += OnError,()=>app.Error -= OnError);}
  public Task<IReadOnlyList<InstallerPackageSnapshot>> DetectAsync(CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();Task<IReadOnlyList<InstallerPackageSnapshot>> result;
   // Require and the stage change share one lock, so two concurrent calls cannot both leave Idle.
   // RunContinuationsAsynchronously keeps awaiting code from running inline when the completion
   // methods settle the task while holding _gate.
   lock(_gate){Require(Stage.Idle);_stage=Stage.Detecting;_detection=new TaskCompletionSource<IReadOnlyList<InstallerPackageSnapshot>>(TaskCreationOptions.RunContinuationsAsynchronously);result=_detection.Task;}
   _cancellation=cancellationToken.Register(Cancel);
   // A synchronous throw fails detection at once. Because the stage is then Detected, a later
   // DetectComplete event is ignored.
   try{_detect();}catch{CompleteDetection(new InstallerFailure(InstallerDiagnostic.DetectionFailed));}
   return result;}
  public Task PlanAsync(InstallerPlan plan,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();Task result;
   lock(_gate){Require(Stage.Detected);_stage=Stage.Planning;_plan=plan;_planning=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);result=_planning.Task;}
   _cancellation=cancellationToken.Register(Cancel);
   // Any action other than Uninstall, Repair or Modify is planned as Install.
   var nativeAction=plan.Action==InstallerAction.Uninstall ? LaunchAction.Uninstall : plan.Action==InstallerAction.Repair ? LaunchAction.Repair : plan.Action==InstallerAction.Modify ? LaunchAction.Modify : LaunchAction.Install;
   try{_planNative(nativeAction);}catch{CompletePlan(new InstallerFailure(InstallerDiagnostic.PlanningFailed));}
   return result;}
  public Task<InstallerOutcome> ApplyAsync(IntPtr window,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();Task<InstallerOutcome> result;
   lock(_gate){Require(Stage.Planned);_stage=Stage.Applying;_applying=new TaskCompletionSource<InstallerOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);result=_applying.Task;}
   _cancellation=cancellationToken.Register(Cancel);
   // A throw from the apply delegate yields the Failed outcome rather than a faulted task.
   try{_apply(window);}catch{CompleteApply(InstallerOutcome.Failed);}
   return result;}
  /// <summary>
  /// Only sets the flag and settles no pending task. It takes effect through the Cancel or Result
  /// answers the handlers give to later Burn events.
  /// </summary>
  public void Cancel(){Interlocked.Exchange(ref _cancelled,1);}
  /// <summary>
  /// Throws InvalidAction for calls out of order or after disposal, for example PlanAsync before
  /// detection has completed, or a second DetectAsync.
  /// </summary>
  void Require(Stage expected){if(_disposed!=0 || _stage!=expected)throw new InstallerFailure(InstallerDiagnostic.InvalidAction);}
  /// <summary>
  /// Ids other than the four Rhino package ids are ignored. A negative status gives Unknown, and
  /// Superseded counts as Absent only for an uninstall. Any other unlisted state is Unknown and
  /// later fails detection. A repeated report for the same major overwrites the earlier one.
  /// </summary>
  void PackageDetected(object sender,DetectPackageCompleteEventArgs e){int major=Major(e.PackageId);if(major==0)return;lock(_gate){if(_stage!=Stage.Detecting)return;_states[major]=e.Status<0?PackagePresence.Unknown:e.State==PackageState.Present?PackagePresence.Present:e.State==PackageState.Absent || e.State==PackageState.Obsolete || (_requestedAction==InstallerAction.Uninstall && e.State==PackageState.Superseded)?PackagePresence.Absent:PackagePresence.Unknown;}}
  /// <summary>
  /// The cancel flag is applied before filtering. During an uninstall, related packages are not
  /// recorded at all, so they can neither flag a newer product nor mark an upgrade. A Downgrade
  /// sets _newerProduct, which fails detection.
  /// </summary>
  void RelatedDetected(object sender,DetectRelatedMsiPackageEventArgs e){e.Cancel|=_cancelled!=0;int major=Major(e.PackageId);if(major==0 || _requestedAction==InstallerAction.Uninstall)return;lock(_gate){if(_stage!=Stage.Detecting)return;if(e.Operation==RelatedOperation.Downgrade)_newerProduct=true;else if(e.Operation==RelatedOperation.MajorUpgrade || e.Operation==RelatedOperation.MinorUpdate)_upgrades.Add(major);}}
  void DetectionComplete(object sender,DetectCompleteEventArgs e){CompleteDetection(e.Status<0?new InstallerFailure(InstallerDiagnostic.DetectionFailed):null);}
  /// <summary>
  /// The snapshot always holds majors 6 to 9, and an upgrade overrides the detected state with
  /// Present. For example, if only 7 and 8 were reported, 6 and 9 stay Unknown and detection
  /// faults.
  /// </summary>
  void CompleteDetection(InstallerFailure error){CancellationTokenRegistration registration;lock(_gate){if(_stage!=Stage.Detecting)return;_stage=Stage.Detected;registration=_cancellation;_cancellation=default(CancellationTokenRegistration);var snapshots=new[]{6,7,8,9}.Select(major=>new InstallerPackageSnapshot(major,_upgrades.Contains(major)?PackagePresence.Present:_states.TryGetValue(major,out var state)?state:PackagePresence.Unknown,_upgrades.Contains(major))).ToArray();
   // Failure is tested before cancellation, so a cancelled run with an Unknown package still
   // faults, and a Burn error takes priority over the generic DetectionFailed. The registration is
   // disposed after leaving the lock, and subscriptions are released here if Dispose ran during
   // this stage.
   if(error!=null || _newerProduct || snapshots.Any(p=>p.Presence==PackagePresence.Unknown))_detection.TrySetException(error??new InstallerFailure(InstallerDiagnostic.DetectionFailed));
   else if(_cancelled!=0)_detection.TrySetCanceled();else _detection.TrySetResult(snapshots);}registration.Dispose();if(_disposed!=0)_subscriptions.Dispose();}
  /// <summary>
  /// PackageRequest.None is the fallback passed to DecisionFor. Present maps to Present, Absent or
  /// Remove to Absent, and Repair to Repair. Anything else requests None for that package.
  /// </summary>
  void PackagePlanning(object sender,PlanPackageBeginEventArgs e){e.Cancel|=_cancelled!=0;lock(_gate){if(_stage!=Stage.Planning||_plan==null||Major(e.PackageId)==0)return;var decision=_plan.DecisionFor(e.PackageId,PackageRequest.None);e.State=decision==PackageRequest.Present?RequestState.Present:decision==PackageRequest.Absent||decision==PackageRequest.Remove?RequestState.Absent:decision==PackageRequest.Repair?RequestState.Repair:RequestState.None;}}
  void PlanComplete(object sender,PlanCompleteEventArgs e){CompletePlan(e.Status<0?new InstallerFailure(InstallerDiagnostic.PlanningFailed):null);}
  /// <summary>
  /// Unlike detection, cancellation is tested before the error here, so a cancelled plan gives a
  /// cancelled task even if planning failed.
  /// </summary>
  void CompletePlan(InstallerFailure error){CancellationTokenRegistration registration;lock(_gate){if(_stage!=Stage.Planning)return;_stage=Stage.Planned;registration=_cancellation;_cancellation=default(CancellationTokenRegistration);if(_cancelled!=0)_planning.TrySetCanceled();else if(error!=null)_planning.TrySetException(error);else _planning.TrySetResult(true);}registration.Dispose();if(_disposed!=0)_subscriptions.Dispose();}
  /// <summary>
  /// Only the status decides the outcome, not the cancel flag. For example, 0x80070642 is negative
  /// and its low 16 bits are 0x642, which is 1602, so it maps to Cancelled. A non-negative status
  /// with any restart value gives RebootRequired, and any other negative status gives Failed.
  /// </summary>
  void ApplyComplete(object sender,ApplyCompleteEventArgs e){var outcome=e.Status==1223 || e.Status==unchecked((int)0x800704C7) || (e.Status<0 && (e.Status&0xffff)==1602)?InstallerOutcome.Cancelled:e.Status>=0?(e.Restart!=ApplyRestart.None?InstallerOutcome.RebootRequired:InstallerOutcome.Success):InstallerOutcome.Failed;CompleteApply(outcome);}
  /// <summary>
  /// The apply task only ever receives a result, never an exception or cancellation.
  /// </summary>
  void CompleteApply(InstallerOutcome outcome){CancellationTokenRegistration registration;lock(_gate){if(_stage!=Stage.Applying)return;_stage=Stage.Complete;registration=_cancellation;_cancellation=default(CancellationTokenRegistration);_applying.TrySetResult(outcome);}registration.Dispose();if(_disposed!=0)_subscriptions.Dispose();}
  void OnProgress(object sender,ProgressEventArgs e){e.Cancel|=_cancelled!=0;Publish(e.OverallPercentage);}
  void OnCacheProgress(object sender,CacheAcquireProgressEventArgs e){e.Cancel|=_cancelled!=0;}
  void OnExecuteProgress(object sender,ExecuteProgressEventArgs e){e.Cancel|=_cancelled!=0;}
  /// <summary>
  /// Every Burn error is answered with Cancel after cancellation and with Error otherwise.
  /// </summary>
  void OnError(object sender,ErrorEventArgs e){e.Result=_cancelled!=0?Result.Cancel:Result.Error;}
  /// <summary>
  /// The stage is checked under the lock, but observers are called outside it. Each invocation-list
  /// entry is called separately, so one throwing observer is logged and the rest still receive the
  /// value. For example, 120 is sent as 100 and -5 as 0.
  /// </summary>
  void Publish(int value){lock(_gate){if(_stage!=Stage.Applying||_disposed!=0)return;}var observers=Progress;if(observers==null)return;foreach(Action<int> observer in observers.GetInvocationList())try{observer(Math.Max(0,Math.Min(100,value)));}catch{Log(InstallerDiagnostic.ObserverFailed);}}
  /// <summary>
  /// Returns 0 for any other id, which the handlers treat as not a Rhino package.
  /// </summary>
  static int Major(string id)=>id=="Rhino6Package"?6:id=="Rhino7Package"?7:id=="Rhino8Package"?8:id=="Rhino9Package"?9:0;
  /// <summary>
  /// Exceptions from the log sink are swallowed so that logging cannot break a Burn callback.
  /// </summary>
  void Log(InstallerDiagnostic code){try{_log(code);}catch{}}void ReleaseRegistration(){_cancellation.Dispose();if(_disposed!=0)_subscriptions.Dispose();}
  /// <summary>
  /// The Exchange makes disposal run once. If a stage is still running, releasing the registration
  /// and subscriptions is left to that stage's completion method, which checks _disposed.
  /// </summary>
  public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)!=0)return;Cancel();bool active;lock(_gate)active=_stage==Stage.Detecting || _stage==Stage.Planning || _stage==Stage.Applying;if(!active)ReleaseRegistration();}
 }
}
