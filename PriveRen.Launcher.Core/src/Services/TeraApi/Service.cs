/*
 * Implements ITeraService against an API whose single account response carries the token, names,
 * ticket and ban reason. Login and token checks both hand a success response to
 * UpdateAccountDataAsync, which copies every field into the account data and saves. A 401 is the
 * only status handled specially. The static server-list parser also serves the PriveRen service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriveRen.Launcher.Core.Exceptions;

namespace PriveRen.Launcher.Core.Services.TeraApi
{
    internal class Service : ITeraService
    {
        /// <summary>
        /// Web defaults: camelCase names, read case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly TeraApiAccountData _accountData;
        private readonly HttpClient _httpClient;

        public Service(string apiBaseUrl, TeraApiAccountData accountData)
        {
            _accountData = accountData;
            // The routes below are relative and resolve against this base; a base without a
            // trailing slash loses its last path segment.
            _httpClient = new HttpClient { BaseAddress = new Uri(apiBaseUrl) };
        }

        public async Task<bool> IsTokenValidAsync()
        {
            if (_accountData.Token is null)
                return false;

            using var request = new HttpRequestMessage(HttpMethod.Get, "api/tera/account");
            // The token goes on this request only; the client has no default Authorization header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accountData.Token);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // A 401 means the stored token is no longer accepted; other failures throw in
            // UpdateAccountDataAsync.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return false;

            await UpdateAccountDataAsync(response).ConfigureAwait(false);
            return true;
        }

        public async Task LoginAsync(string username, string password, IProgress<LoginProgress> progress, CancellationToken cancellationToken)
        {
            // The anonymous object serializes as {"username":...,"password":...} under the
            // camelCase options.
            using var response = await _httpClient.PostAsJsonAsync("api/tera/login", new { username, password }, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var error = await response.Content.ReadFromJsonAsync<AccountResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
                // The error body uses the same response shape, and only Message is read from it; a
                // JSON null body gives a null message.
                throw new LoginException(error?.Message);
            }

            await UpdateAccountDataAsync(response).ConfigureAwait(false);
        }

        public async Task<List<ServerInfo>> GetServerListAsync()
        {
            await using var stream = await _httpClient.GetStreamAsync("api/tera/servers").ConfigureAwait(false);
            return DeserializeServerList(stream);
        }

        /// <summary>
        /// Reads the server list JSON: an array of servers with camelCase names.
        /// </summary>
        public static List<ServerInfo> DeserializeServerList(Stream stream) =>
            JsonSerializer.Deserialize<List<ServerInfo>>(stream, JsonOptions);

        private async Task UpdateAccountDataAsync(HttpResponseMessage response)
        {
            // Any non-2xx status other than the 401s the callers handle throws
            // HttpRequestException here.
            response.EnsureSuccessStatusCode();
            var account = await response.Content.ReadFromJsonAsync<AccountResponse>(JsonOptions).ConfigureAwait(false);
            // Every field is overwritten, so a missing ban reason clears an old one.
            _accountData.Token = account.Token;
            _accountData.DisplayName = account.DisplayName;
            _accountData.AccountName = account.AccountName;
            _accountData.Ticket = account.Ticket;
            _accountData.BanReason = account.BanReason;
            _accountData.Save();
        }

        /// <summary>
        /// One shape for both success and error bodies; Message is read only after a failed login.
        /// </summary>
        private class AccountResponse
        {
            public string Token { get; set; }
            public string DisplayName { get; set; }
            public string AccountName { get; set; }
            public string Ticket { get; set; }
            public string BanReason { get; set; }
            public string Message { get; set; }
        }
    }
}
