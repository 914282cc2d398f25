/*
 * Activates, validates and deactivates a license key for one installation against the Lemon
 * Squeezy license API, and turns each reply into a LicenseOperationResult. Each public operation
 * checks its inputs and posts form fields through SendAsync. It then checks the parsed reply's
 * flags, the key's status and the store, product and variant ids before reporting success with a
 * plan kind. SendAsync owns the HTTP exchange: one shared HttpClient, a deadline, a size-capped
 * body read, and a mapping of status codes and exceptions onto statuses with user-facing messages.
 * An activation that lands on a non-matching product or an inactive key is rolled back by
 * deactivating the new instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using torviria.Util;

namespace torviria.Licensing
{
    /// <summary>
    /// Result of one Lemon Squeezy license operation.
    /// </summary>
    internal sealed class LicenseOperationResult
    {
        /// <summary>
        /// Immutable outcome handed back to callers. A null message becomes empty, and the instance
        /// id, plan and variant default to null, Unknown and 0 for results that carry no license
        /// data.
        /// </summary>
        public LicenseOperationResult(
            LicenseOperationStatus status,
            string message,
            string? instanceId = null,
            LicensePlanKind planKind = LicensePlanKind.Unknown,
            long variantId = 0)
        {
            Status = status;
            Message = message ?? string.Empty;
            InstanceId = instanceId;
            PlanKind = planKind;
            VariantId = variantId;
        }

        public LicenseOperationStatus Status { get; }
        public string Message { get; }
        public string? InstanceId { get; }
        public LicensePlanKind PlanKind { get; }
        public long VariantId { get; }
        public bool IsSuccess => Status == LicenseOperationStatus.Success;
    }

    internal static class LicenseService
    {
        /// <summary>
        /// The ids that a reply's meta must carry for a key to count. GetPlan needs the store and
        /// product to match and then maps the variant to a plan.
        /// </summary>
        private const long ExpectedStoreId = 100000;
        private const long ExpectedProductId = 200000;
        private const long MonthlyVariantId = 300001;
        private const long YearlyVariantId = 300002;
        private const long LifetimeVariantId = 300003;
        /// <summary>
        /// Cap on a reply body, 64 × 1024 = 65536 bytes. ReadBodyAsync enforces it both from the
        /// Content-Length header and while streaming.
        /// </summary>
        private const int MaxResponseBytes = 64 * 1024;

        private const string ActivateUrl =
            "https://api.lemonsqueezy.com/v1/licenses/activate";
        private const string ValidateUrl =
            "https://api.lemonsqueezy.com/v1/licenses/validate";
        private const string DeactivateUrl =
            "https://api.lemonsqueezy.com/v1/licenses/deactivate";
        /// <summary>
        /// One client shared by all calls. Its ten-second Timeout is also reused as the
        /// whole-exchange deadline in SendAsync.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        /// <summary>
        /// Each public operation checks this first and returns the Misconfigured result when it is
        /// false.
        /// </summary>
        public static bool IsConfigured => true;

        public static async Task<LicenseOperationResult> ActivateAsync(
            string licenseKey,
            string instanceName)
        {
            if (!IsConfigured)
            {
                return Misconfigured();
            }
            // Length is checked before trimming, so a key of up to 256 characters that includes
            // surrounding spaces passes and is then trimmed.
            if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length > 256)
            {
                return new LicenseOperationResult(
                    LicenseOperationStatus.Invalid,
                    "Enter a valid license key.");
            }

            var fields = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey.Trim(),
                ["instance_name"] = instanceName
            };
            // A failed exchange already carries its status and message, so it is handed back
            // unchanged.
            var response = await SendAsync(ActivateUrl, fields).ConfigureAwait(false);
            if (!response.Result.IsSuccess)
            {
                return response.Result;
            }

            // A successful ServiceResponse always has a body here, because only the deactivation
            // call enables the not-found path that returns none.
            var body = response.Body!;
            // The provider must report activated and return a non-empty instance id of at most 256
            // characters. That is the same limit ValidateAsync and DeactivateAsync put on a stored
            // id, so the id can later be passed back.
            if (body.Activated != true || body.Instance == null
                || string.IsNullOrWhiteSpace(body.Instance.Id)
                || body.Instance.Id.Length > 256)
            {
                return Invalid(body.Error, "The license key could not be activated.");
            }

            // The activation is undone on the server when the reply names another store, product
            // or variant, or when the key is not active, so the seat is not left in use. The
            // deactivation result is ignored, and the caller sees Invalid either way.
            if (!TryGetPlan(body.Meta, out var planKind) || !IsActive(body.LicenseKey))
            {
                await DeactivateAsync(licenseKey.Trim(), body.Instance.Id)
                    .ConfigureAwait(false);
                return new LicenseOperationResult(
                    LicenseOperationStatus.Invalid,
                    "This license key is for a different product.");
            }

            // Meta is non-null here because TryGetPlan only returns true for a matching meta.
            return new LicenseOperationResult(
                LicenseOperationStatus.Success,
                "torviria is activated.",
                body.Instance.Id,
                planKind,
                body.Meta!.VariantId);
        }

        public static async Task<LicenseOperationResult> ValidateAsync(
            string licenseKey,
            string instanceId)
        {
            if (!IsConfigured)
            {
                return Misconfigured();
            }
            // Unlike activation, the key is not trimmed here; it is sent exactly as stored.
            if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length > 256
                || string.IsNullOrWhiteSpace(instanceId)
                || instanceId.Length > 256)
            {
                return new LicenseOperationResult(
                    LicenseOperationStatus.Invalid,
                    "The local license is incomplete.");
            }

            var fields = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_id"] = instanceId
            };
            var response = await SendAsync(ValidateUrl, fields).ConfigureAwait(false);
            if (!response.Result.IsSuccess)
            {
                return response.Result;
            }

            var body = response.Body!;
            if (body.Valid != true)
            {
                return Invalid(body.Error, "This license is no longer valid.");
            }

            // Besides the plan and status checks, the instance in the reply must be this
            // installation's id, compared without regard to case.
            if (!TryGetPlan(body.Meta, out var planKind) || !IsActive(body.LicenseKey)
                || body.Instance == null
                || !string.Equals(body.Instance.Id, instanceId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseOperationResult(
                    LicenseOperationStatus.Invalid,
                    "The license response did not match this installation.");
            }

            return new LicenseOperationResult(
                LicenseOperationStatus.Success,
                "License validated.",
                instanceId,
                planKind,
                body.Meta!.VariantId);
        }

        public static async Task<LicenseOperationResult> DeactivateAsync(
            string licenseKey,
            string instanceId)
        {
            if (!IsConfigured)
            {
                return Misconfigured();
            }
            if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length > 256
                || string.IsNullOrWhiteSpace(instanceId)
                || instanceId.Length > 256)
            {
                return new LicenseOperationResult(
                    LicenseOperationStatus.Invalid,
                    "The local license is incomplete.");
            }

            var fields = new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_id"] = instanceId
            };
            // SendAsync turns a 404 into success here, since an instance the server does not know
            // is already deactivated.
            var response = await SendAsync(DeactivateUrl, fields, notFoundIsSuccess: true)
                .ConfigureAwait(false);
            if (!response.Result.IsSuccess)
            {
                return response.Result;
            }

            // Body is null only on that not-found path, because SendAsync reports an empty
            // successful body as an Error. Otherwise the reply must say deactivated.
            if (response.Body == null || response.Body.Deactivated == true
                || response.WasNotFound)
            {
                return new LicenseOperationResult(
                    LicenseOperationStatus.Success,
                    "License deactivated.");
            }
            return Invalid(response.Body.Error, "The license could not be deactivated.");
        }

        /// <summary>
        /// With ConditionalAttribute, calls to this method are kept only in builds that define
        /// DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void RunDebugSelfCheck()
        {
            // Parses a sample activation reply, then passes ids 1 to 5 directly to GetPlan so the
            // mapping is tested apart from the configured constants. Variants 3, 4 and 5 must give
            // Monthly, Yearly and Lifetime, and 6 must give Unknown.
            var activated = Deserialize(
                "{\"activated\":true,\"license_key\":{\"status\":\"active\"}," +
                "\"instance\":{\"id\":\"instance-1\"},\"meta\":{\"store_id\":1," +
                "\"product_id\":2,\"variant_id\":3}}");
            if (activated.Activated != true || activated.Instance?.Id != "instance-1"
                || GetPlan(activated.Meta, 1, 2, 3, 4, 5)
                    != LicensePlanKind.Monthly)
            {
                throw new InvalidOperationException(
                    "License service self-check failed: activation response.");
            }
            if (GetPlan(new ProviderMeta { StoreId = 1, ProductId = 2, VariantId = 4 },
                    1, 2, 3, 4, 5) != LicensePlanKind.Yearly
                || GetPlan(new ProviderMeta { StoreId = 1, ProductId = 2, VariantId = 5 },
                    1, 2, 3, 4, 5) != LicensePlanKind.Lifetime
                || GetPlan(new ProviderMeta { StoreId = 1, ProductId = 2, VariantId = 6 },
                    1, 2, 3, 4, 5) != LicensePlanKind.Unknown)
            {
                throw new InvalidOperationException(
                    "License service self-check failed: plan mapping.");
            }
            // Malformed JSON must surface as InvalidDataException. If Deserialize returns
            // normally, the throw inside the try is not matched by this handler and fails the
            // check.
            try
            {
                Deserialize("not-json");
                throw new InvalidOperationException(
                    "License service self-check failed: malformed response accepted.");
            }
            catch (InvalidDataException)
            {
            }
            // Pins the table in ClassifyFailureStatus, including 422, 429 and 600, which have no
            // named HttpStatusCode value.
            if (ClassifyFailureStatus(HttpStatusCode.BadRequest)
                    != LicenseOperationStatus.Invalid
                || ClassifyFailureStatus(HttpStatusCode.NotFound)
                    != LicenseOperationStatus.Invalid
                || ClassifyFailureStatus((HttpStatusCode)422)
                    != LicenseOperationStatus.Invalid
                || ClassifyFailureStatus(HttpStatusCode.RequestTimeout)
                    != LicenseOperationStatus.Unavailable
                || ClassifyFailureStatus((HttpStatusCode)429)
                    != LicenseOperationStatus.Unavailable
                || ClassifyFailureStatus(HttpStatusCode.InternalServerError)
                    != LicenseOperationStatus.Unavailable
                || ClassifyFailureStatus(HttpStatusCode.Found)
                    != LicenseOperationStatus.Error
                || ClassifyFailureStatus((HttpStatusCode)600)
                    != LicenseOperationStatus.Error)
            {
                throw new InvalidOperationException(
                    "License service self-check failed: HTTP classification.");
            }
        }

        /// <summary>
        /// Performs one POST and returns the mapped result together with the parsed body; callers
        /// read Body only when Result succeeded. With notFoundIsSuccess, a 404 becomes a success
        /// that carries no body.
        /// </summary>
        private static async Task<ServiceResponse> SendAsync(string url,
            IDictionary<string, string> fields, bool notFoundIsSuccess = false)
        {
            // This token bounds the whole exchange, including the body read. The client Timeout
            // alone stops covering the exchange once headers arrive under ResponseHeadersRead.
            using var timeout = new CancellationTokenSource(Client.Timeout);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                using var content = new FormUrlEncodedContent(fields);
                request.Headers.Accept.ParseAdd("application/json");
                request.Content = content;
                using var response = await Client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token).ConfigureAwait(false);
                // When the deadline passes during a body read, disposing the response breaks the
                // stream. The exception that follows is caught by the timeout handler below,
                // because timeout.IsCancellationRequested is then true.
                using var timeoutRegistration =
                    timeout.Token.Register(response.Dispose);
                // Checked before the generic failure path, so a 404 on deactivation is a success
                // rather than Invalid.
                if (notFoundIsSuccess && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return new ServiceResponse(
                        new LicenseOperationResult(LicenseOperationStatus.Success,
                            "License already deactivated."), null, wasNotFound: true);
                }
                if (!response.IsSuccessStatusCode)
                {
                    var status = ClassifyFailureStatus(response.StatusCode);
                    ProviderResponse? errorBody = null;
                    // The error body is read only for the provider's message. When it has no error
                    // text, the status's fallback is used; for example, a 503 with an empty body
                    // gives Unavailable with "The licensing service is unavailable."
                    try
                    {
                        errorBody = await ReadBodyAsync(response, timeout.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!timeout.IsCancellationRequested
                        && (ex is IOException || ex is SerializationException))
                    {
                        DebugLog.WriteException(
                            "License error response could not be read", ex);
                    }
                    return new ServiceResponse(new LicenseOperationResult(
                        status,
                        SafeMessage(errorBody?.Error, FailureFallback(status)),
                        null, LicensePlanKind.Unknown, 0), errorBody);
                }

                var body = await ReadBodyAsync(response, timeout.Token)
                    .ConfigureAwait(false);
                // A 2xx reply with no content, or with JSON that does not map to a
                // ProviderResponse, counts as an invalid reply rather than success.
                if (body == null)
                {
                    return new ServiceResponse(new LicenseOperationResult(
                        LicenseOperationStatus.Error,
                        "The licensing service returned an invalid response."));
                }
                return new ServiceResponse(new LicenseOperationResult(
                    LicenseOperationStatus.Success, string.Empty), body);
            }
            catch (Exception ex) when (ex is OperationCanceledException
                || timeout.IsCancellationRequested)
            {
                // Any cancellation, or any failure after the deadline has fired, is reported as a
                // timeout. This filter comes first so that errors from the disposed response are
                // not reported as bad data.
                return new ServiceResponse(new LicenseOperationResult(
                    LicenseOperationStatus.Unavailable,
                    "The licensing service timed out."));
            }
            catch (HttpRequestException)
            {
                // Connection-level failures map to Unavailable, so the caller can tell them apart
                // from a refused key.
                return new ServiceResponse(new LicenseOperationResult(
                    LicenseOperationStatus.Unavailable,
                    "The licensing service is unavailable."));
            }
            catch (Exception ex) when (ex is IOException
                || ex is SerializationException || ex is InvalidDataException)
            {
                // Oversized bodies and malformed JSON arrive here as InvalidDataException from
                // ReadBodyAsync and Deserialize.
                return new ServiceResponse(new LicenseOperationResult(
                    LicenseOperationStatus.Error,
                    "The licensing service returned an invalid response."));
            }
        }

        /// <summary>
        /// Maps a non-success code to a status. 400, 404 and 422 mean the request was refused
        /// (Invalid), and 408, 429 and 500 to 599 count as the service being unavailable. Anything
        /// else, such as 302 or 600, is Error.
        /// </summary>
        private static LicenseOperationStatus ClassifyFailureStatus(HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            if (code == (int)HttpStatusCode.BadRequest
                || code == (int)HttpStatusCode.NotFound
                || code == 422)
            {
                return LicenseOperationStatus.Invalid;
            }
            if (code == (int)HttpStatusCode.RequestTimeout
                || code == 429
                || (code >= (int)HttpStatusCode.InternalServerError && code <= 599))
            {
                return LicenseOperationStatus.Unavailable;
            }
            return LicenseOperationStatus.Error;
        }

        /// <summary>
        /// Message used when the provider gives no error text, keyed by the status that
        /// ClassifyFailureStatus chose.
        /// </summary>
        private static string FailureFallback(LicenseOperationStatus status) =>
            status switch
            {
                LicenseOperationStatus.Invalid =>
                    "The licensing service rejected the request.",
                LicenseOperationStatus.Unavailable =>
                    "The licensing service is unavailable.",
                _ => "The licensing service returned an unexpected response."
            };

        private static async Task<ProviderResponse?> ReadBodyAsync(
            HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (response.Content == null)
            {
                return null;
            }

            // A missing Content-Length gives null, and the lifted comparison with null is false,
            // so such replies fall through to the streamed check.
            var contentLength = response.Content.Headers.ContentLength;
            if (contentLength > MaxResponseBytes)
            {
                throw new InvalidDataException("License response is too large.");
            }

            using var source = await response.Content.ReadAsStreamAsync()
                .ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            int bytesRead;
            // Counts bytes as they arrive, so a reply without a Content-Length, or with a wrong
            // one, still cannot exceed the cap. For example, with 63,000 bytes buffered, a further
            // 4,096-byte chunk makes 67,096 > 65,536 and throws before anything is written.
            while ((bytesRead = await source.ReadAsync(
                    buffer, 0, buffer.Length, cancellationToken)
                .ConfigureAwait(false)) > 0)
            {
                if (output.Length + bytesRead > MaxResponseBytes)
                {
                    throw new InvalidDataException("License response is too large.");
                }
                output.Write(buffer, 0, bytesRead);
            }
            // An empty body yields null rather than a parse error; SendAsync decides what that
            // means.
            if (output.Length == 0)
            {
                return null;
            }
            // The body is decoded as UTF-8 regardless of any charset named in the headers.
            return Deserialize(Encoding.UTF8.GetString(output.ToArray()));
        }

        /// <summary>
        /// Turns JSON text into a ProviderResponse and wraps the serializer's
        /// SerializationException in InvalidDataException, so callers catch one type for bad data.
        /// The result is null when the object read is not a ProviderResponse.
        /// </summary>
        private static ProviderResponse? Deserialize(string json)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(ProviderResponse));
                using var stream = new MemoryStream(
                    Encoding.UTF8.GetBytes(json ?? string.Empty));
                return serializer.ReadObject(stream) as ProviderResponse;
            }
            catch (SerializationException ex)
            {
                throw new InvalidDataException("License response is invalid.", ex);
            }
        }

        /// <summary>
        /// Checks a reply against the configured ids. Unknown doubles as failure, so any store,
        /// product or variant mismatch returns false.
        /// </summary>
        private static bool TryGetPlan(ProviderMeta? meta, out LicensePlanKind planKind)
        {
            planKind = GetPlan(meta, ExpectedStoreId, ExpectedProductId,
                MonthlyVariantId, YearlyVariantId, LifetimeVariantId);
            return planKind != LicensePlanKind.Unknown;
        }

        /// <summary>
        /// Takes the ids as parameters so RunDebugSelfCheck can test the mapping with its own
        /// values. Store and product must both match before the variant is looked at. A missing
        /// meta is Unknown, and a meta with absent fields carries 0s, which do not match the
        /// configured ids.
        /// </summary>
        private static LicensePlanKind GetPlan(ProviderMeta? meta, long storeId,
            long productId, long monthlyVariantId, long yearlyVariantId,
            long lifetimeVariantId)
        {
            if (meta == null || meta.StoreId != storeId || meta.ProductId != productId)
            {
                return LicensePlanKind.Unknown;
            }
            if (meta.VariantId == monthlyVariantId)
            {
                return LicensePlanKind.Monthly;
            }
            if (meta.VariantId == yearlyVariantId)
            {
                return LicensePlanKind.Yearly;
            }
            if (meta.VariantId == lifetimeVariantId)
            {
                return LicensePlanKind.Lifetime;
            }
            return LicensePlanKind.Unknown;
        }

        /// <summary>
        /// Only the status text "active", in any letter case, counts; a missing license_key object
        /// fails.
        /// </summary>
        private static bool IsActive(ProviderLicenseKey? licenseKey) =>
            licenseKey != null && string.Equals(licenseKey.Status, "active",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds an Invalid result, preferring the provider's error text when there is any.
        /// </summary>
        private static LicenseOperationResult Invalid(string? providerMessage,
            string fallback)
        {
            return new LicenseOperationResult(LicenseOperationStatus.Invalid,
                SafeMessage(providerMessage, fallback));
        }

        private static LicenseOperationResult Misconfigured()
        {
            return new LicenseOperationResult(LicenseOperationStatus.Misconfigured,
                "Online activation is not configured in this build.");
        }

        /// <summary>
        /// Makes provider text fit for display. Blank text falls back, other text is trimmed, and
        /// line breaks become spaces so it stays on one line. Anything over 200 characters is cut
        /// to 197 plus "...", so 250 characters become exactly 200.
        /// </summary>
        private static string SafeMessage(string? value, string fallback)
        {
            var message = string.IsNullOrWhiteSpace(value) ? fallback : value!.Trim();
            message = message.Replace('\r', ' ').Replace('\n', ' ');
            if (message.Length > 200)
            {
                return message.Substring(0, 197) + "...";
            }
            return message;
        }

        /// <summary>
        /// The User-Agent carries the app's display version on every request made through the
        /// shared client.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "torviria/" + torviria.App.DisplayVersion);
            return client;
        }

        /// <summary>
        /// Pairs the mapped result with the parsed body. When Result succeeds, Body is non-null
        /// unless WasNotFound was set by the deactivation 404 path.
        /// </summary>
        private sealed class ServiceResponse
        {
            public ServiceResponse(LicenseOperationResult result,
                ProviderResponse? body = null, bool wasNotFound = false)
            {
                Result = result;
                Body = body;
                WasNotFound = wasNotFound;
            }

            public LicenseOperationResult Result { get; }
            public ProviderResponse? Body { get; }
            public bool WasNotFound { get; }
        }

        /// <summary>
        /// Nullable flags let a missing field stay null. Callers compare them with true, so an
        /// absent flag never counts as yes.
        /// </summary>
        [DataContract]
        private sealed class ProviderResponse
        {
            [DataMember(Name = "activated")]
            public bool? Activated { get; set; }
            [DataMember(Name = "valid")]
            public bool? Valid { get; set; }
            [DataMember(Name = "deactivated")]
            public bool? Deactivated { get; set; }
            [DataMember(Name = "error")]
            public string? Error { get; set; }
            [DataMember(Name = "license_key")]
            public ProviderLicenseKey? LicenseKey { get; set; }
            [DataMember(Name = "instance")]
            public ProviderInstance? Instance { get; set; }
            [DataMember(Name = "meta")]
            public ProviderMeta? Meta { get; set; }
        }

        [DataContract]
        private sealed class ProviderLicenseKey
        {
            [DataMember(Name = "status")]
            public string? Status { get; set; }
        }

        [DataContract]
        private sealed class ProviderInstance
        {
            [DataMember(Name = "id")]
            public string? Id { get; set; }
        }

        /// <summary>
        /// Fields absent from the JSON keep their default of 0.
        /// </summary>
        [DataContract]
        private sealed class ProviderMeta
        {
            [DataMember(Name = "store_id")]
            public long StoreId { get; set; }
            [DataMember(Name = "product_id")]
            public long ProductId { get; set; }
            [DataMember(Name = "variant_id")]
            public long VariantId { get; set; }
        }
    }
}
