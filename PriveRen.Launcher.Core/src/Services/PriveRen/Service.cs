/*
 * Implements ITeraService against the portal Client. The access token lives in the account data
 * and in the HttpClient's default Authorization header. Every success path fetches the user with
 * MeAsync, copies name, id, ticket and ban reason into the account data, and saves it.
 * IsTokenValidAsync refreshes an expired access token once. LoginAsync tries the credentials first
 * and falls back to a browser login when the portal asks for a captcha.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using PriveRen.Launcher.Core.Account;
using PriveRen.Launcher.Core.ClientLauncher;
using PriveRen.Launcher.Core.Exceptions;
using PriveRen.Launcher.Core.Services.TeraApi;

namespace PriveRen.Launcher.Core.Services.PriveRen
{
    internal class Service : ITeraService
    {
        private readonly PriveRenAccountData _accountData;
        private readonly HttpClient _httpClient;
        private readonly Client _client;

        public Service(string baseUrl, PriveRenAccountData accountData)
        {
            _accountData = accountData;
            _httpClient = new HttpClient();
            _client = new Client(baseUrl, _httpClient);
            // Sends a saved access token, if there is one, from the first request on.
            SetAccessToken();
        }

        public async Task<bool> IsTokenValidAsync()
        {
            // No access token means not logged in, and no request is made.
            if (_accountData.AccessToken is null)
                return false;

            UserDTOResponse userDtoResponse;
            try
            {
                userDtoResponse = await _client.MeAsync().ConfigureAwait(false);
            }
            catch (ApiException<BaseResponse> ex)
            {
                if (ex.StatusCode != 403)
                    throw;

                // Only an expired token is recovered from; any other 403 or status propagates to
                // the caller.
                if (ex.Result.Code != "TokenExpired")
                    throw;

                // Cleared first so that the refresh request goes out without the expired bearer
                // header.
                _accountData.AccessToken = null;
                SetAccessToken();

                TokenDTOResponse tokenResponse;
                try
                {
                    // Uses the stored refresh token. The refresh answer carries only a new access
                    // token, so RefreshToken stays as it was.
                    tokenResponse = await _client.RefreshAsync(_accountData.RefreshToken.Token).ConfigureAwait(false);
                }
                catch (ApiException<BaseResponse> apiEx)
                {
                    if (apiEx.StatusCode != 403)
                        throw;

                    // An invalid refresh token means the user must log in again, so it is reported
                    // as not logged in.
                    if (apiEx.Result.Code != "InvalidToken")
                        throw;

                    return false;
                }

                _accountData.AccessToken = tokenResponse.Result;
                SetAccessToken();
                // Retried once with the new token; a second failure throws.
                userDtoResponse = await _client.MeAsync().ConfigureAwait(false);
            }

            UpdateAccountData(userDtoResponse.Result);
            _accountData.Save();
            return true;
        }

        public async Task LoginAsync(string username, string password, IProgress<LoginProgress> progress, CancellationToken cancellationToken)
        {
            TokenDTOListResponse tokens = null;
            try
            {
                tokens = await _client.LoginAsync(new UserCredentialDTO {Email = username, Password = password}).ConfigureAwait(false);
            }
            catch (ApiException<BaseResponse> ex)
            {
                switch (ex.StatusCode)
                {
                    // A 400 and a 403 with InvalidCredentials both surface the portal's message as
                    // a LoginException.
                    case 400:
                        throw new LoginException(ex.Result.Message);
                    case 403 when ex.Result.Code == "CaptchaRequired":
                        // Leaves tokens null, which switches to the browser login below.
                        break;
                    case 403 when ex.Result.Code == "InvalidCredentials":
                        throw new LoginException(ex.Result.Message);
                    default:
                        throw;
                }
            }

            if (tokens is null)
            {
                progress?.Report(LoginProgress.BrowserAuthRequired);

                string code;
                try
                {
                    var response = await _client.GenerateAsync().ConfigureAwait(false);
                    code = response.Result;
                }
                catch (ApiException ex)
                {
                    // Rate limiting at this step becomes a user-facing message; other failures
                    // propagate.
                    if (ex.StatusCode == 429)
                        throw new LoginException("Please wait before trying to log in again");
                    throw;
                }

                // Opens the login page for this code in the default browser through the shell.
                Process.Start(new ProcessStartInfo($"{_client.BaseUrl}Login/Launcher/{code}") {UseShellExecute = true});

                for (;;)
                {
                    try
                    {
                        // Succeeds once the user has finished in the browser; the loop checks
                        // every 4 seconds.
                        tokens = await _client.CodeAsync(code).ConfigureAwait(false);
                        break;
                    }
                    catch (ApiException ex)
                    {
                        switch (ex.StatusCode)
                        {
                            // 404 means the code is not confirmed yet and 429 means polling too
                            // often; both wait and retry.
                            case 404:
                            case 429:
                                break;
                            default:
                                throw;
                        }
                    }

                    try
                    {
                        await Task.Delay(4000, cancellationToken).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException ex)
                    {
                        // Cancelling during the wait ends the login quietly with nothing stored.
                        // The HTTP calls get no token, so cancellation takes effect only here.
                        if (ex.CancellationToken == cancellationToken)
                            return;

                        throw;
                    }
                }
            }

            TokenDTO accessToken = null;
            TokenDTO refreshToken = null;
            // If a grant type appears more than once, the last one wins.
            foreach (var token in tokens.Result)
            {
                switch (token.GrantType)
                {
                    case GrantType.AccessToken:
                        accessToken = token;
                        break;
                    case GrantType.RefreshToken:
                        refreshToken = token;
                        break;
                }
            }

            // Without an access token, the stored tokens and the header stay as they were, and
            // MeAsync below runs with them.
            if (accessToken != null)
            {
                _accountData.AccessToken = accessToken;
                _accountData.RefreshToken = refreshToken;

                SetAccessToken();
            }

            var userDtoResponse = await _client.MeAsync().ConfigureAwait(false);
            UpdateAccountData(userDtoResponse.Result);
            _accountData.Save();
        }

        public async Task<List<ServerInfo>> GetServerListAsync()
        {
            var json = await _client.SlsAsync().ConfigureAwait(false);
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
            // Same JSON shape as the TeraApi server list, so the text is re-encoded as UTF-8 and
            // handed to that parser.
            return TeraApi.Service.DeserializeServerList(stream);
        }

        private void SetAccessToken()
        {
            if (_accountData.AccessToken is null)
                _httpClient.DefaultRequestHeaders.Authorization = null;
            else
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accountData.AccessToken.Token);
        }

        private void UpdateAccountData(UserDTO userDto)
        {
            _accountData.DisplayName = userDto.UserName;
            // The numeric user id as text; for example, 42 becomes "42".
            _accountData.AccountName = userDto.Id.ToString();
            _accountData.Ticket = userDto.AuthToken;
            // Cleared for any status other than Banned, so an unbanned account loses its old
            // reason on the next check.
            _accountData.BanReason = userDto.Status == UserStatus.Banned ? userDto.Ban.Description : null;
        }
    }
}
