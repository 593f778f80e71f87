/*
 * Re-checks, just before a plan runs, that no host process is running. For each host major the
 * plan newly adds, it also checks that there is still exactly one eligible installation and no
 * conflicting per-user plug-in registration. Detection, the running check and the registration
 * read are injected as delegates, and the parameterless constructor wires in host detection, a
 * process-name scan and PluginRegistrationReader.Read. Steps are reported through an optional
 * callback whose own exceptions are swallowed. Any other exception from the delegates becomes
 * DetectionFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>Rejects host and registration changes made after detection state is rendered.</summary>
    internal sealed class InstallerPreflight
    {
        private readonly Func<IReadOnlyList<RhinoHostInstallation>> _detect;
        private readonly Func<bool> _running;
        private readonly Func<int, PluginRegistrationState> _registration;

        public InstallerPreflight()
            : this(() => new HostDetection().Detect(), IsRhinoRunning,
                new PluginRegistrationReader().Read)
        {
        }

        public InstallerPreflight(
            Func<IReadOnlyList<RhinoHostInstallation>> detect,
            Func<bool> running,
            Func<int, PluginRegistrationState> registration)
        {
            _detect = detect;
            _running = running;
            _registration = registration;
        }

        public void Validate(InstallerPlan plan)
        {
            Validate(plan, null);
        }

        public void Validate(InstallerPlan plan, Action<InstallerDiagnostic>? diagnostic)
        {
            try
            {
                // The running check comes first, so it applies even to plans that add no host.
                if (_running())
                {
                    throw new InstallerFailure(InstallerDiagnostic.HostRunning);
                }
                // Plans that add no host, such as uninstall or repair plans, skip detection and
                // registration reads entirely.
                if (plan.NewHostMajors.Count == 0)
                {
                    return;
                }
                IReadOnlyList<RhinoHostInstallation> hosts = _detect();
                // Repeats the eligibility rule of InstallerWorkflow.CreatePlan against fresh
                // detection, so both zero and two eligible entries for a major fail.
                if (plan.NewHostMajors.Any(m => hosts.Count(h => h.Major == m && h.IsEligible) != 1))
                {
                    throw new InstallerFailure(InstallerDiagnostic.HostUnavailable);
                }
                foreach (int major in plan.NewHostMajors)
                {
                    // CreatePlan only adds majors 6–9, so the default arm only matters for plans
                    // built some other way.
                    InstallerDiagnostic stepCode = major switch
                    {
                        6 => InstallerDiagnostic.RegistrationCheckRhino6,
                        7 => InstallerDiagnostic.RegistrationCheckRhino7,
                        8 => InstallerDiagnostic.RegistrationCheckRhino8,
                        9 => InstallerDiagnostic.RegistrationCheckRhino9,
                        _ => InstallerDiagnostic.InvalidSelection
                    };
                    Report(diagnostic, stepCode);
                    PluginRegistrationState registration = _registration(major);
                    // The first conflicting major stops the loop. Its specific conflict code goes
                    // to the callback, while the thrown failure always carries the general
                    // RegistrationConflict.
                    if (registration.RequiresMigration)
                    {
                        Report(
                            diagnostic,
                            registration.ConflictCode
                            ?? InstallerDiagnostic.RegistrationConflict);
                        throw new InstallerFailure(InstallerDiagnostic.RegistrationConflict);
                    }
                    Report(diagnostic, InstallerDiagnostic.RegistrationClear);
                }
            }
            catch (InstallerFailure)
            {
                // Rethrowing keeps the specific code instead of letting the catch-all below turn
                // it into DetectionFailed.
                throw;
            }
            catch
            {
                throw new InstallerFailure(InstallerDiagnostic.DetectionFailed);
            }
        }

        /// <summary>
        /// Callback exceptions are discarded so that reporting can never change the validation
        /// result.
        /// </summary>
        private static void Report(Action<InstallerDiagnostic>? diagnostic,
                                    InstallerDiagnostic code)
        {
            try
            {
                diagnostic?.Invoke(code);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when a process with either listed name exists. Each Process array is
        /// disposed before moving on or returning, whether or not a match was found.
        /// </summary>
        private static bool IsRhinoRunning()
        {
            foreach (string name in new string[] { "Rhino", "RhinoWIP" })
            {
                Process[] processes = Process.GetProcessesByName(name);
                try
                {
                    if (processes.Length > 0)
                    {
                        return true;
                    }
                }
                finally
                {
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
            return false;
        }
    }
}
