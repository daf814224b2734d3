/*
 * Sends JSON to the CMP API with a cached client-credentials token, the acting user and, when
 * UseHmacAuthentication is on, an HMAC-SHA256 signature. A failed status throws HttpRequestException.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EPiServer.Cms.CmpIntegration.CmpClient
{
    /// <summary>
    /// Every request and token fetch uses the factory's client named "CmpClient"; the token cache
    /// belongs to this instance and is shared by all calls made through it.
    /// </summary>
    internal sealed class CmpClient : ICmpClient
    {
        /// <summary>
        /// Web defaults plus CmpDateTimeConverter apply to both request bodies and responses, so
        /// dates are written and read the same way.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new CmpDateTimeConverter() } };

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ICmpOptionsFactory _optionsFactory;
        /// <summary>
        /// Keyed by token URL and client id, so option sets with different credentials get separate
        /// tokens; ExpiresAt is in UTC.
        /// </summary>
        private readonly ConcurrentDictionary<(Uri, string?), (string Token, DateTime ExpiresAt)> _tokens = new();

        public CmpClient(IHttpClientFactory httpClientFactory, ICmpOptionsFactory optionsFactory)
        {
            _httpClientFactory = httpClientFactory;
            _optionsFactory = optionsFactory;
        }

        /// <summary>
        /// Uses the factory's first option set and throws InvalidOperationException if none is
        /// configured.
        /// </summary>
        public async Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object? extraData)
            => await SendAsync<T>(await FirstOptionSetAsync(_optionsFactory), relativeUri, method, extraData);

        public Task<T> PostAsync<T>(string relativeUri, object? extraData) => SendAsync<T>(relativeUri, HttpMethod.Post, extraData);

        public async Task<T> SendAsync<T>(CmpClientOptions cmpClientOptions, string relativeUri, HttpMethod method, object? extraData, CancellationToken cancellationToken = default)
        {
            // A null extraData sends no content, and the signature then ends with an empty body
            // part.
            var body = extraData is null ? null : JsonSerializer.Serialize(extraData, JsonOptions);
            // Uri resolution replaces the last segment of a base path with no trailing slash: a
            // base ending in /api joined with "tasks" gives /tasks, while /api/ gives /api/tasks.
            using var request = new HttpRequestMessage(method, new Uri(cmpClientOptions.ApiUrl, relativeUri));
            if (body is not null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync(cmpClientOptions, cancellationToken));
            if (!string.IsNullOrEmpty(cmpClientOptions.UserId))
            {
                // The user header is added only when UserId is non-empty.
                request.Headers.Add("X-Cmp-User-Id", cmpClientOptions.UserId);
            }
            if (cmpClientOptions.UseHmacAuthentication)
            {
                // The signed text is the method, the path with its query and the exact body string
                // sent as content, joined by newlines; the body is therefore serialized once and
                // reused.
                var signed = $"{method.Method}\n{request.RequestUri!.PathAndQuery}\n{body}";
                // The HMAC key is the UTF-8 client secret; a null ClientSecret makes GetBytes
                // throw here.
                request.Headers.Add("X-Cmp-Signature", Convert.ToBase64String(
                    HMACSHA256.HashData(Encoding.UTF8.GetBytes(cmpClientOptions.ClientSecret!), Encoding.UTF8.GetBytes(signed))));
            }
            using var response = await _httpClientFactory.CreateClient(nameof(CmpClient)).SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException carrying the status code, which
            // GetTaskStatusAsync filters on to catch 404.
            response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty response body, as a delete may return, yields default(T), which is null for
            // reference types.
            return answer.Length == 0 ? default! : JsonSerializer.Deserialize<T>(answer, JsonOptions)!;
        }

        /// <summary>
        /// The option set that calls without one use; with none configured no call is made.
        /// </summary>
        internal static async Task<CmpClientOptions> FirstOptionSetAsync(ICmpOptionsFactory optionsFactory, CancellationToken cancellationToken = default)
            => (await optionsFactory.CreateAsync(cancellationToken)).FirstOrDefault()
                ?? throw new InvalidOperationException("CMP is not configured: ClientId and ClientSecret are required.");

        /// <summary>
        /// Returns the cached token while its expiry is still in the future; otherwise it posts a
        /// client-credentials form and caches the new answer.
        /// </summary>
        private async Task<string> GetTokenAsync(CmpClientOptions options, CancellationToken cancellationToken)
        {
            var key = (options.TokenUrl, options.ClientId);
            if (_tokens.TryGetValue(key, out var cached) && cached.ExpiresAt > DateTime.UtcNow)
            {
                return cached.Token;
            }
            using var response = await _httpClientFactory.CreateClient(nameof(CmpClient)).PostAsync(options.TokenUrl, new FormUrlEncodedContent(
                [new("grant_type", "client_credentials"), new("client_id", options.ClientId), new("client_secret", options.ClientSecret)]), cancellationToken);
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var token = answer.RootElement.GetProperty("access_token").GetString()!;
            // The expiry is now plus expires_in seconds; if access_token or expires_in is missing,
            // GetProperty throws KeyNotFoundException and nothing is cached.
            _tokens[key] = (token, DateTime.UtcNow.AddSeconds(answer.RootElement.GetProperty("expires_in").GetInt32()));
            return token;
        }
    }
}
