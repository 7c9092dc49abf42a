/*
 * A thin HTTP wrapper over the portal's auth, account and server-list routes. Every call goes
 * through one SendAsync, which returns the body text on a 2xx status and otherwise throws
 * ApiException. Typed calls then deserialize that text with the shared options. Authentication is
 * not handled here: Service sets the bearer header on the shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PriveRen.Launcher.Core.Services.PriveRen
{
    /// <summary>
    /// The game portal's API: JSON in camelCase with enums as strings, under BaseUrl.
    /// </summary>
    internal class Client
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading. The converter reads and
        /// writes enums such as GrantType by name.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly HttpClient _httpClient;

        public string BaseUrl { get; }

        public Client(string baseUrl, HttpClient httpClient)
        {
            // Made to end in a slash, so BaseUrl + route and the browser link built from BaseUrl
            // join cleanly; a base of /x becomes /x/.
            BaseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns the access and refresh tokens as a list, told apart by GrantType.
        /// </summary>
        public Task<TokenDTOListResponse> LoginAsync(UserCredentialDTO credentials) =>
            SendAsync<TokenDTOListResponse>(HttpMethod.Post, "api/auth/login", credentials);

        /// <summary>
        /// The body is an object with a single token property.
        /// </summary>
        public Task<TokenDTOResponse> RefreshAsync(string refreshToken) =>
            SendAsync<TokenDTOResponse>(HttpMethod.Post, "api/auth/refresh", new { token = refreshToken });

        public Task<UserDTOResponse> MeAsync() =>
            SendAsync<UserDTOResponse>(HttpMethod.Get, "api/account/me");

        /// <summary>
        /// Asks for a one-time code for the browser login; Service then polls CodeAsync with it.
        /// </summary>
        public Task<StringResponse> GenerateAsync() =>
            SendAsync<StringResponse>(HttpMethod.Post, "api/auth/code");

        /// <summary>
        /// The code is escaped because it becomes a path segment of the route.
        /// </summary>
        public Task<TokenDTOListResponse> CodeAsync(string code) =>
            SendAsync<TokenDTOListResponse>(HttpMethod.Get, "api/auth/code/" + Uri.EscapeDataString(code));

        /// <summary>
        /// Returns raw text, not deserialized here; Service passes it to the shared server-list
        /// parser.
        /// </summary>
        public Task<string> SlsAsync() => SendAsync(HttpMethod.Get, "api/sls", null);

        private async Task<T> SendAsync<T>(HttpMethod method, string route, object body = null) =>
            JsonSerializer.Deserialize<T>(await SendAsync(method, route, body).ConfigureAwait(false), JsonOptions);

        // A non-2xx answer throws ApiException<BaseResponse> when its body is a BaseResponse, else ApiException.
        private async Task<string> SendAsync(HttpMethod method, string route, object body)
        {
            using var request = new HttpRequestMessage(method, BaseUrl + route);
            // Without a body no content is sent at all, as for the GET routes.
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // Read before the status check so that error bodies can be parsed below.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return text;

            var statusCode = (int) response.StatusCode;
            // For example: POST api/auth/login answered 403.
            var message = $"{method} {route} answered {statusCode}";
            BaseResponse result = null;
            try
            {
                result = JsonSerializer.Deserialize<BaseResponse>(text, JsonOptions);
            }
            catch (JsonException) { }

            // A body such as {"code":"TokenExpired"} yields ApiException<BaseResponse>. An HTML
            // page, or a body with neither field, yields the untyped ApiException.
            if (result?.Code is null && result?.Message is null)
                throw new ApiException(message, statusCode, text);
            throw new ApiException<BaseResponse>(message, statusCode, text, result);
        }
    }

    internal class ApiException : Exception
    {
        public int StatusCode { get; }
        /// <summary>
        /// The raw body text of the failed response.
        /// </summary>
        public string Response { get; }

        public ApiException(string message, int statusCode, string response) : base(message)
        {
            StatusCode = statusCode;
            Response = response;
        }
    }

    internal class ApiException<TResult> : ApiException
    {
        public TResult Result { get; }

        public ApiException(string message, int statusCode, string response, TResult result) : base(message, statusCode, response)
        {
            Result = result;
        }
    }

    /// <summary>
    /// The envelope fields every response shares. On errors, Code is the reason string the services
    /// match on.
    /// </summary>
    internal class BaseResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    internal class TokenDTOResponse : BaseResponse
    {
        public TokenDTO Result { get; set; }
    }

    internal class TokenDTOListResponse : BaseResponse
    {
        public List<TokenDTO> Result { get; set; }
    }

    internal class UserDTOResponse : BaseResponse
    {
        public UserDTO Result { get; set; }
    }

    internal class StringResponse : BaseResponse
    {
        public string Result { get; set; }
    }

    internal class UserCredentialDTO
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    internal enum GrantType
    {
        AccessToken,
        RefreshToken
    }

    internal class TokenDTO
    {
        public string Token { get; set; }
        public GrantType GrantType { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    internal enum UserStatus
    {
        Active,
        Banned
    }

    /// <summary>
    /// A Status of Banned is what makes Service copy Ban.Description into the ban reason.
    /// </summary>
    internal class UserDTO
    {
        public long Id { get; set; }
        public string UserName { get; set; }
        public string AuthToken { get; set; }
        public UserStatus Status { get; set; }
        public BanDTO Ban { get; set; }
    }

    internal class BanDTO
    {
        public string Description { get; set; }
    }
}
