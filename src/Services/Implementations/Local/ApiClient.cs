/*
 * Wraps UnityWebRequest for JSON calls to one base URL, attaching a bearer token from the platform
 * client to every request. Get, both Post overloads and Delete only say how to build the request.
 * They pass a factory to one of the two Send methods, which run inside UnityMainThread.Run, fetch
 * the token, send, and turn any failed result into an ApiException via BuildError. The generic
 * Send parses the response text as T with Json.NET. The non-generic Send ignores the response body
 * unless the call fails.
 */
using System;
using System.Threading.Tasks;
using Elbevo.Services.Exceptions;
using Elbevo.Services.Interfaces;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Elbevo.Services.Implementations.Local
{
    /// Duenne HTTPS-Huelle um UnityWebRequest. Haengt das Access Token aus dem
    /// PlatformApi als Bearer an jeden Aufruf.
    /// </summary>
    public class ApiClient : IApiClient
    {
        /// <summary>
        /// Only Message is read from an error body. BuildError uses it as the exception text when
        /// the server sends JSON such as {"Message":"..."}.
        /// </summary>
        private class ApiErrorDto
        {
            public string Message { get; set; }
        }

        private readonly string _baseUrl;
        private readonly IPlatformApiClient _platformApiClient;

        public ApiClient(string baseUrl, IPlatformApiClient platformApiClient)
        {
            _baseUrl = baseUrl;
            _platformApiClient = platformApiClient;
        }

        public Task<T> Get<T>(string path)
            => Send<T>(path, () => UnityWebRequest.Get(_baseUrl + path));

        public Task<T> Post<TBody, T>(string path, TBody body)
            => Send<T>(path, () => UnityWebRequest.Post(
                _baseUrl + path, JsonConvert.SerializeObject(body), "application/json"));

        /// <summary>
        /// Sends an empty anonymous object, so the body is the JSON text "{}" rather than no body
        /// at all.
        /// </summary>
        public Task<T> Post<T>(string path)
            => Post<object, T>(path, new { });

        public Task Delete(string path)
            => Send(path, () =>
            {
                var request = UnityWebRequest.Delete(_baseUrl + path);
                // The request gets a buffer download handler so that BuildError can still read an
                // error body through request.downloadHandler.text if the delete fails.
                request.downloadHandler = new DownloadHandlerBuffer();
                return request;
            });

        public Task Post<Body>(string path, Body body)
        {
            // Unlike Post<TBody, T>, the body is serialized here, before Send is entered. A
            // serialization error therefore surfaces from this call itself.
            var bodyJson = JsonConvert.SerializeObject(body);
            return Send(path, () => UnityWebRequest.Post(_baseUrl + path, bodyJson, "application/json"));
        }

        private Task<T> Send<T>(string path, Func<UnityWebRequest> create)
            => UnityMainThread.Run(async () =>
            {
                // The request is created inside the Run callback, so each call builds a fresh
                // request, and the using statement disposes it after the response is handled.
                using var request = create();
                // The token is requested again for every call, and the header is set before
                // SendWebRequest, since UnityWebRequest headers cannot be changed once sending has
                // begun.
                var accessToken = await _platformApiClient.GetAccessTokenAsync();
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);

                await request.SendWebRequest();

                // Any result other than Success fails the call, including connection errors and
                // HTTP error status codes.
                if (request.result != UnityWebRequest.Result.Success)
                    throw BuildError(request, path);

                return JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
            });

        private Task Send(string path, Func<UnityWebRequest> create)
            => UnityMainThread.Run(async () =>
            {
                using var request = create();
                var accessToken = await _platformApiClient.GetAccessTokenAsync();
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);

                await request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                    throw BuildError(request, path);
            });

        /// <summary>
        /// Prefers the server's Message from a JSON error body. When the body is empty, is not
        /// valid JSON (the JsonException is swallowed) or has no Message, it falls back to
        /// UnityWebRequest's own error text plus the path, such as "HTTP/1.1 404 Not Found
        /// (shop/purchase)". Both cases keep the response code and path.
        /// </summary>
        private static ApiException BuildError(UnityWebRequest request, string path)
        {
            var responseText = request.downloadHandler?.text;
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                try
                {
                    var error = JsonConvert.DeserializeObject<ApiErrorDto>(responseText);
                    if (!string.IsNullOrWhiteSpace(error?.Message))
                        return new ApiException(error.Message, request.responseCode, path);
                }
                catch (JsonException)
                {
                }
            }

            return new ApiException(request.error + " (" + path + ")", request.responseCode, path);
        }
    }
}
