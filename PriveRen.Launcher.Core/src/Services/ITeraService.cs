/*
 * The back-end contract both services implement: check or refresh the stored token, log in with
 * optional progress and cancellation, and fetch the server list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Core.Services
{
    internal enum LoginProgress
    {
        BrowserAuthRequired
    }

    internal interface ITeraService
    {
        Task<bool> IsTokenValidAsync();

        Task LoginAsync(string username, string password, IProgress<LoginProgress> progress, CancellationToken cancellationToken);

        Task<List<ServerInfo>> GetServerListAsync();
    }
}
