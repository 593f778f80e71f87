// Stand-in for WiX Burn's WixToolset.Mba.Core: written from this project's callers.
namespace WixToolset.Mba.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    public sealed class BootstrapperCommand(LaunchAction action, Display display, string commandLine) : IBootstrapperCommand
    {
        public LaunchAction Action { get; } = action;
        public Display Display { get; } = display;
        public string CommandLine { get; } = commandLine;
    }

    /// <summary>
    /// Plays Burn's part for a host: the package states live in a state file of "PackageId=State"
    /// lines, where State is a PackageState or, for an older related product, a RelatedOperation.
    /// A package without a line is absent.
    /// </summary>
    public sealed class StateFileEngine : IEngine
    {
        // HRESULT of ERROR_INSTALL_USEREXIT (1602), Burn's status after a cancel.
        private const int UserExit = unchecked((int)0x80070642);
        private readonly string _stateFile;
        private readonly string[] _packages;
        private readonly Dictionary<string, RequestState> _requests = new Dictionary<string, RequestState>();
        private BootstrapperApplication? _application;

        public StateFileEngine(string stateFile, params string[] packages)
        {
            _stateFile = stateFile;
            _packages = packages;
        }

        public List<string> Messages { get; } = new List<string>();
        public int? ExitCode { get; private set; }

        /// <summary>Builds the application through the factory that the assembly names.</summary>
        public BootstrapperApplication Create(Assembly assembly, IBootstrapperCommand command)
        {
            var attribute = assembly.GetCustomAttribute<BootstrapperApplicationFactoryAttribute>()
                ?? throw new InvalidOperationException("No BootstrapperApplicationFactory attribute in " + assembly.FullName);
            var factory = (BaseBootstrapperApplicationFactory)Activator.CreateInstance(attribute.FactoryType);
            return _application = (BootstrapperApplication)factory.CreateApplication(this, command);
        }

        /// <summary>Runs the application on a thread of its own and returns the code it quit with.</summary>
        public int Run()
        {
            var thread = new Thread(_application!.Start);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return ExitCode ?? throw new InvalidOperationException("The application returned without Quit.");
        }

        public void Detect()
        {
            var states = ReadStates();
            var cancelled = false;
            foreach (var id in _packages)
            {
                var state = states.TryGetValue(id, out var value) ? value : nameof(PackageState.Absent);
                if (Enum.TryParse(state, out RelatedOperation operation))
                {
                    cancelled |= Raise(new DetectRelatedMsiPackageEventArgs(id, operation)).Cancel;
                    state = nameof(PackageState.Absent);
                }
                Raise(new DetectPackageCompleteEventArgs(id, 0, (PackageState)Enum.Parse(typeof(PackageState), state)));
            }
            Raise(new DetectCompleteEventArgs(cancelled ? UserExit : 0));
        }

        /// <summary>Each package is offered the action's default state and keeps what the application sets.</summary>
        public void Plan(LaunchAction action)
        {
            var cancelled = false;
            _requests.Clear();
            foreach (var id in _packages)
            {
                var planning = Raise(new PlanPackageBeginEventArgs(id, action switch
                {
                    LaunchAction.Uninstall => RequestState.Absent,
                    LaunchAction.Repair => RequestState.Repair,
                    _ => RequestState.Present,
                }));
                cancelled |= planning.Cancel;
                _requests[id] = planning.State;
            }
            Raise(new PlanCompleteEventArgs(cancelled ? UserExit : 0));
        }

        /// <summary>
        /// Applies the requests one package at a time with progress; a cancel leaves the state
        /// file as it was. Repair and None keep a package's state.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            var states = ReadStates();
            var status = 0;
            var done = 0;
            foreach (var request in _requests)
            {
                if (Raise(new CacheAcquireProgressEventArgs()).Cancel | Raise(new ExecuteProgressEventArgs()).Cancel
                    | Raise(new ProgressEventArgs(++done * 100 / _requests.Count)).Cancel)
                {
                    status = UserExit;
                    break;
                }
                if (request.Value == RequestState.Present)
                {
                    states[request.Key] = nameof(PackageState.Present);
                }
                else if (request.Value == RequestState.Absent)
                {
                    states.Remove(request.Key);
                }
            }
            try
            {
                if (status == 0)
                {
                    File.WriteAllLines(_stateFile, states.Select(p => p.Key + "=" + p.Value));
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                status = Raise(new ErrorEventArgs(Result.Error)).Result == Result.Cancel ? UserExit : error.HResult;
            }
            Raise(new ApplyCompleteEventArgs(status, ApplyRestart.None));
        }

        public void Log(LogLevel level, string message)
        {
            lock (Messages)
            {
                Messages.Add(message);
            }
        }

        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
        }

        private T Raise<T>(T args) => _application!.Raise(args);

        private Dictionary<string, string> ReadStates()
        {
            return File.Exists(_stateFile)
                ? File.ReadAllLines(_stateFile).Select(l => l.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim())
                : new Dictionary<string, string>();
        }
    }
}
