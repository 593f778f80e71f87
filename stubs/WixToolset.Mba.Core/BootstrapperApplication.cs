// Stand-in for WiX Burn's WixToolset.Mba.Core: written from this project's callers.
namespace WixToolset.Mba.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Each enum holds only the members this project uses, while the real ones have more
    /// (LaunchAction also has Unknown, Help and Layout ahead of Install), so a member's numeric
    /// value here differs from the real one.
    /// </summary>
    public enum LaunchAction { Install, Modify, Repair, Uninstall }
    public enum Display { None, Passive, Full }
    public enum LogLevel { Standard }
    public enum PackageState { Absent, Present, Obsolete, Superseded }
    public enum RequestState { None, Absent, Present, Repair }
    public enum RelatedOperation { Downgrade, MajorUpgrade, MinorUpdate }
    public enum ApplyRestart { None }
    public enum Result { Error, Cancel }

    public interface IEngine
    {
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Log(LogLevel level, string message);
        void Quit(int exitCode);
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        string CommandLine { get; }
    }

    /// <summary>
    /// Empty in this stub; the real interface declares the callbacks through which the engine
    /// reports to the application.
    /// </summary>
    public interface IBootstrapperApplication
    {
    }

    /// <summary>Names the factory that the host instantiates to build the application.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BootstrapperApplicationFactoryAttribute : Attribute
    {
        public BootstrapperApplicationFactoryAttribute(Type factoryType)
        {
            FactoryType = factoryType;
        }

        public Type FactoryType { get; }
    }

    public abstract class BaseBootstrapperApplicationFactory
    {
        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand);

        internal IBootstrapperApplication CreateApplication(IEngine engine, IBootstrapperCommand command) => Create(engine, command);
    }

    /// <summary>The engine raises these events; each event's handlers are kept under its argument type.</summary>
    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();

        protected BootstrapperApplication(IEngine engine)
        {
        }

        public event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete { add => Add(value); remove => Remove(value); }
        public event EventHandler<DetectRelatedMsiPackageEventArgs> DetectRelatedMsiPackage { add => Add(value); remove => Remove(value); }
        public event EventHandler<DetectCompleteEventArgs> DetectComplete { add => Add(value); remove => Remove(value); }
        public event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin { add => Add(value); remove => Remove(value); }
        public event EventHandler<PlanCompleteEventArgs> PlanComplete { add => Add(value); remove => Remove(value); }
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete { add => Add(value); remove => Remove(value); }
        public event EventHandler<ProgressEventArgs> Progress { add => Add(value); remove => Remove(value); }
        public event EventHandler<CacheAcquireProgressEventArgs> CacheAcquireProgress { add => Add(value); remove => Remove(value); }
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress { add => Add(value); remove => Remove(value); }
        public event EventHandler<ErrorEventArgs> Error { add => Add(value); remove => Remove(value); }

        protected abstract void Run();

        internal void Start() => Run();

        internal T Raise<T>(T args)
        {
            Delegate? handlers;
            lock (_handlers)
            {
                _handlers.TryGetValue(typeof(T), out handlers);
            }
            (handlers as EventHandler<T>)?.Invoke(this, args);
            return args;
        }

        private void Add<T>(EventHandler<T> handler)
        {
            lock (_handlers)
            {
                _handlers[typeof(T)] = Delegate.Combine(_handlers.TryGetValue(typeof(T), out var old) ? old : null, handler);
            }
        }

        private void Remove<T>(EventHandler<T> handler)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(typeof(T), out var old))
                {
                    _handlers[typeof(T)] = Delegate.Remove(old, handler);
                }
            }
        }
    }

    public class CancellableEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class DetectPackageCompleteEventArgs(string packageId, int status, PackageState state) : EventArgs
    {
        public string PackageId { get; } = packageId;
        public int Status { get; } = status;
        public PackageState State { get; } = state;
    }

    public sealed class DetectRelatedMsiPackageEventArgs(string packageId, RelatedOperation operation) : CancellableEventArgs
    {
        public string PackageId { get; } = packageId;
        public RelatedOperation Operation { get; } = operation;
    }

    public sealed class DetectCompleteEventArgs(int status) : EventArgs
    {
        public int Status { get; } = status;
    }

    public sealed class PlanPackageBeginEventArgs(string packageId, RequestState state) : CancellableEventArgs
    {
        public string PackageId { get; } = packageId;
        public RequestState State { get; set; } = state;
    }

    public sealed class PlanCompleteEventArgs(int status) : EventArgs
    {
        public int Status { get; } = status;
    }

    public sealed class ApplyCompleteEventArgs(int status, ApplyRestart restart) : EventArgs
    {
        public int Status { get; } = status;
        public ApplyRestart Restart { get; } = restart;
    }

    public sealed class ProgressEventArgs(int overallPercentage) : CancellableEventArgs
    {
        public int OverallPercentage { get; } = overallPercentage;
    }

    /// <summary>
    /// Carries no data in this stub, as does ExecuteProgressEventArgs; the real arguments also
    /// report the package and its progress percentages.
    /// </summary>
    public sealed class CacheAcquireProgressEventArgs : CancellableEventArgs
    {
    }

    public sealed class ExecuteProgressEventArgs : CancellableEventArgs
    {
    }

    /// <summary>
    /// Only Result is kept; the real arguments also hold the error's type, package, code and
    /// message.
    /// </summary>
    public sealed class ErrorEventArgs(Result result) : EventArgs
    {
        public Result Result { get; set; } = result;
    }
}
