/*
 * Wraps the sign-in endpoints so that callers get an ApiResult instead of exceptions. Each call
 * creates the named client from the factory and sends its request. A success body is deserialized;
 * otherwise the status and raw body go to Failure, which picks the error title and message.
 * LoginAsync first tries to keep the server's refusal DTO on a 401. MeAsync goes through
 * SendAsync, but LogoutAsync neither catches transport errors nor checks the status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using POS.Shared.Dtos;

namespace POS.Shared.Services
{
    /// <summary>
    /// Calls the sign-in endpoints (api/auth) through the "POS.Api" HTTP client.
    /// </summary>
    public class AuthApiClient
    {
        /// <summary>
        /// The relative paths below resolve against the base address configured for the client
        /// registered under this name.
        /// </summary>
        public const string ClientName = "POS.Api";

        private readonly IHttpClientFactory _httpClientFactory;

        public AuthApiClient(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// A refused login still carries the server's LoginResultDto when it sent one, so its
        /// message reaches the user.
        /// </summary>
        public async Task<ApiResult<LoginResultDto>> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default)
        {
            try
            {
                // Disposing a factory-created client is expected; the factory pools the underlying
                // handler, so it is not torn down here.
                using var client = _httpClientFactory.CreateClient(ClientName);
                using var response = await client.PostAsJsonAsync("api/auth/login", request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return ApiResult<LoginResultDto>.Success(await response.Content.ReadFromJsonAsync<LoginResultDto>(cancellationToken));
                }

                // The body is read once as text so that both the refused-login parse and Failure
                // can use it.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // On a 401 with an empty or non-JSON body, TryDeserialize gives null, so control
                // falls through to Failure and its generic 401 message.
                if (response.StatusCode == HttpStatusCode.Unauthorized && TryDeserialize<LoginResultDto>(body) is { } refused)
                {
                    return new ApiResult<LoginResultDto>
                    {
                        Data = refused,
                        ErrorTitle = "Unauthorized",
                        ErrorMessage = string.IsNullOrWhiteSpace(refused.Message) ? "Login failed." : refused.Message
                    };
                }

                return Failure<LoginResultDto>(response, body);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException covers HttpClient timeouts and also cancellation by the
                // caller's token, so both are reported as an unavailable service.
                return ApiResult<LoginResultDto>.Unavailable("The sign-in service is not reachable. Check the connection and try again.", "Service unavailable");
            }
        }

        public Task<ApiResult<AuthUserDto>> MeAsync(string sessionToken, CancellationToken cancellationToken = default) =>
            SendAsync<AuthUserDto>(HttpMethod.Get, "api/auth/me", sessionToken, cancellationToken);

        public async Task LogoutAsync(string sessionToken, CancellationToken cancellationToken = default)
        {
            using var client = _httpClientFactory.CreateClient(ClientName);
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            // The response is only disposed. Any status, including 401, completes normally, and
            // only transport errors or cancellation reach the caller.
            using var response = await client.SendAsync(message, cancellationToken);
        }

        /// <summary>
        /// Sends a bearer-authenticated request and reads a JSON reply.
        /// </summary>
        public async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string? sessionToken, CancellationToken cancellationToken = default)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient(ClientName);
                using var message = new HttpRequestMessage(method, path);
                // With a blank token the request goes out without an Authorization header, and the
                // server decides how to answer.
                if (!string.IsNullOrWhiteSpace(sessionToken))
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                }

                using var response = await client.SendAsync(message, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return ApiResult<T>.Success(await response.Content.ReadFromJsonAsync<T>(cancellationToken));
                }

                return Failure<T>(response, await response.Content.ReadAsStringAsync(cancellationToken));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return ApiResult<T>.Unavailable("The service is not reachable. Check the connection and try again.", "Service unavailable");
            }
        }

        /// <summary>
        /// 401 is reported with the title "Unauthorized"; other errors take the problem's title and
        /// detail (or message) when the body is JSON, else the status text.
        /// </summary>
        private static ApiResult<T> Failure<T>(HttpResponseMessage response, string body)
        {
            // A 401 ignores the body entirely, so the user is always told to sign in again.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return ApiResult<T>.Failure("401 Unauthorized: sign in again.", "Unauthorized");
            }

            string? title = null;
            string? detail = null;
            try
            {
                // An empty body makes Parse throw JsonException, which is swallowed so that the
                // status line is used instead.
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    title = ReadString(document.RootElement, "title");
                    // Property lookup is case-sensitive, and non-string values such as numbers or
                    // objects count as missing. "detail" wins over "message".
                    detail = ReadString(document.RootElement, "detail") ?? ReadString(document.RootElement, "message");
                }
            }
            catch (JsonException)
            {
            }

            // For example, a 404 with reason phrase "Not Found" and a plain-text body gives
            // message "404 Not Found" and title "Not Found".
            return ApiResult<T>.Failure(
                detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                title ?? response.ReasonPhrase);
        }

        private static string? ReadString(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static T? TryDeserialize<T>(string body) where T : class
        {
            try
            {
                // Web defaults match property names case-insensitively, so a camelCase "message"
                // fills Message.
                return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException)
            {
                // A body that is literally JSON null also yields null, from Deserialize itself
                // rather than from this catch.
                return null;
            }
        }
    }
}
