/*
 * Abstraction that runs a callback through a dispatcher asynchronously, observing a cancellation
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    internal interface IInstallerDispatcher
    {
        Task InvokeAsync(Action callback, CancellationToken cancellation);
    }
}
