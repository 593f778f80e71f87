/*
 * Defines the failure exception, the snapshot and selection inputs, the immutable plan, and
 * CreatePlan, which turns them into one request per package with no native side effect. CreatePlan
 * first validates the action, the four package snapshots and the major selection. It then works
 * out which majors are newly added and enforces licence acceptance and host eligibility for them.
 * Finally it assigns each package a PackageRequest from the action, the selection and whether the
 * package is present. InstallerPreflight later re-checks the plan's NewHostMajors against fresh
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal sealed class InstallerFailure : Exception
    {
        /// <summary>
        /// The message embeds the enum member name, for example "RHINO-INSTALL: HostRunning".
        /// </summary>
        public InstallerFailure(InstallerDiagnostic code)
            : base("RHINO-INSTALL: " + code)
        {
            Code = code;
        }

        public InstallerDiagnostic Code { get; }
    }

    internal sealed class InstallerPackageSnapshot
    {
        public InstallerPackageSnapshot(int major, PackagePresence presence,
            bool isRelatedUpgrade = false)
        {
            Major = major;
            Presence = presence;
            IsRelatedUpgrade = isRelatedUpgrade;
        }
        public int Major { get; }
        public PackagePresence Presence { get; }
        public bool IsRelatedUpgrade { get; }
    }

    internal sealed class InstallerSelection
    {
        public InstallerSelection(
            IEnumerable<int>? majors,
            IReadOnlyList<RhinoHostInstallation> hosts,
            bool licenseAccepted)
        {
            // ToArray copies the majors, so later changes to the source sequence do not affect the
            // selection; null stays null, meaning no selection was given.
            Majors = majors?.ToArray();
            Hosts = hosts;
            LicenseAccepted = licenseAccepted;
        }
        public IReadOnlyList<int>? Majors { get; }
        public IReadOnlyList<RhinoHostInstallation> Hosts { get; }
        public bool LicenseAccepted { get; }
    }

    internal sealed class InstallerPlan
    {
        private readonly IReadOnlyDictionary<string, PackageRequest> _requests;

        public InstallerPlan(InstallerAction action,
            IDictionary<string, PackageRequest> requests, IEnumerable<int> additions)
        {
            Action = action;
            // Copies the requests into a new ordinal dictionary wrapped read-only, so later
            // changes to the caller's dictionary have no effect.
            _requests = new System.Collections.ObjectModel.ReadOnlyDictionary<string, PackageRequest>(
                new Dictionary<string, PackageRequest>(requests, StringComparer.Ordinal));
            NewHostMajors = Array.AsReadOnly(additions.ToArray());
        }
        public InstallerAction Action { get; }
        public IReadOnlyList<int> NewHostMajors { get; }
        /// <summary>
        /// Packages without an entry in the plan fall back to the caller's recommended request.
        /// </summary>
        public PackageRequest DecisionFor(string packageId, PackageRequest recommended)
        {
            return _requests.TryGetValue(packageId, out PackageRequest request)
                ? request
                : recommended;
        }
    }

    /// <summary>Maps native state and validated intent without any native side effect.</summary>
    internal static class InstallerWorkflow
    {
        public static InstallerPlan CreatePlan(InstallerAction action,
            InstallerSelection selection, IReadOnlyList<InstallerPackageSnapshot> packages)
        {
            if (!Enum.IsDefined(typeof(InstallerAction), action))
            {
                throw new InstallerFailure(InstallerDiagnostic.InvalidAction);
            }
            // Requires exactly one snapshot for each of majors 6–9, none with Unknown presence or
            // a value outside the enum.
            if (packages.Count != 4 ||
                packages.Select(p => p.Major).Distinct().Count() != 4 ||
                packages.Any(p => p.Major < 6 || p.Major > 9 ||
                    p.Presence == PackagePresence.Unknown ||
                    !Enum.IsDefined(typeof(PackagePresence), p.Presence)))
            {
                throw new InstallerFailure(InstallerDiagnostic.DetectionFailed);
            }
            bool selecting = action == InstallerAction.Install ||
                action == InstallerAction.Modify;
            IReadOnlyList<int>? desired = selection.Majors;
            // Install and Modify must name a non-empty, duplicate-free set of majors 6–9, while
            // Repair, Upgrade and Uninstall must name none; && binds tighter than ||, giving these
            // two alternatives.
            if (selecting && (desired == null || desired.Count == 0 ||
                desired.Distinct().Count() != desired.Count ||
                desired.Any(m => m < 6 || m > 9)) ||
                !selecting && desired != null)
            {
                throw new InstallerFailure(InstallerDiagnostic.InvalidSelection);
            }
            // A fresh install is refused once any package is already present.
            if (action == InstallerAction.Install &&
                packages.Any(p => p.Presence == PackagePresence.Present))
            {
                throw new InstallerFailure(InstallerDiagnostic.MaintenanceRequired);
            }
            // Additions are the selected majors whose package is absent, in snapshot order.
            // Example: selecting 7 and 8 with 7 present and 8 absent gives additions [8].
            int[] additions = packages.Where(p => selecting &&
                desired!.Contains(p.Major) && p.Presence == PackagePresence.Absent)
                .Select(p => p.Major).ToArray();
            // Install always needs the licence, but Modify needs it only when it adds a host, so a
            // Modify that only removes packages proceeds without it.
            if ((action == InstallerAction.Install || additions.Length > 0) &&
                !selection.LicenseAccepted)
            {
                throw new InstallerFailure(InstallerDiagnostic.LicenseRequired);
            }
            // Each added major must have exactly one eligible host in the selection.
            if (additions.Any(m => selection.Hosts.Count(h => h.Major == m && h.IsEligible) != 1))
            {
                throw new InstallerFailure(InstallerDiagnostic.HostUnavailable);
            }
            Dictionary<string, PackageRequest> requests =
                new Dictionary<string, PackageRequest>(StringComparer.Ordinal);
            foreach (InstallerPackageSnapshot package in packages)
            {
                bool present = package.Presence == PackagePresence.Present;
                // Example: Modify selecting {8} with 7 present and 6 and 9 absent gives 8 Present,
                // 7 Remove, and 6 and 9 Absent. Without a selection, absent packages get Absent,
                // and present ones get Remove for Uninstall, Repair for Repair and Present for
                // Upgrade.
                PackageRequest request = selecting
                    ? (desired!.Contains(package.Major)
                        ? PackageRequest.Present
                        : action == InstallerAction.Modify && present
                            ? PackageRequest.Remove
                            : PackageRequest.Absent)
                    : !present
                        ? PackageRequest.Absent
                        : action == InstallerAction.Uninstall
                            ? PackageRequest.Remove
                            : action == InstallerAction.Repair
                                ? PackageRequest.Repair
                                : PackageRequest.Present;
                // Keys follow the pattern "Rhino" + major + "Package", for example Rhino8Package.
                requests.Add("Rhino" + package.Major + "Package", request);
            }
            return new InstallerPlan(action, requests, additions);
        }
    }
}
