/*
 * A running game client that callers can await until it exits, then dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Core.ClientLauncher
{
    public interface IClientLauncher : IDisposable
    {
        Task WaitExitAsync(CancellationToken cancellationToken);
    }
}
