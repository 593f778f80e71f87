/*
 * Disposable installer engine contract that exposes package detection, planning from an
 * InstallerPlan, and applying against a window handle. It reports integer progress through an
 * event and offers explicit cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal interface IInstallerEngine : IDisposable
    {
        event Action<int>? Progress;
        Task<IReadOnlyList<InstallerPackageSnapshot>> DetectAsync(CancellationToken cancellation);
        Task PlanAsync(InstallerPlan plan, CancellationToken cancellation);
        Task<InstallerOutcome> ApplyAsync(IntPtr window, CancellationToken cancellation);
        void Cancel();
    }
}
