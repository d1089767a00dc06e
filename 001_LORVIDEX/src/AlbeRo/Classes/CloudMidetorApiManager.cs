using LORVIDEX.Core.Diagnostics;
using System;
using System.Net;
using System.Net.Http;

namespace AlbeRo.Classes {
    // Raised when the server refuses to autosave an unassigned image. Carries the server's
    // reason (used as the message when present) and the raw response body.
    internal sealed class UnassignedAutoSaveApiException : Exception {
        public UnassignedAutoSaveApiException(int httpStatusCode, string serverReason, string responseBody)
            : base(string.IsNullOrWhiteSpace(serverReason)
                ? "Unable to autosave unassigned image"
                : serverReason) {
            HttpStatusCode = httpStatusCode;
            ServerReason = serverReason;
            ResponseBody = responseBody;
        }
        public int HttpStatusCode { get; private set; }
        public string ServerReason { get; private set; }
        public string ResponseBody { get; private set; }
    }

    /// <summary>
    /// A classified endpoint-configuration/connectivity failure, so the UI can say why data
    /// didn't load (which service was wrong or unreachable) instead of rendering an empty page.
    /// </summary>
    public sealed class ApiEndpointException : Exception {
        public ApiEndpointException(
            ApiEndpointFailureKind kind,
            string apiBaseAddress,
            string whatWasLoading,
            int statusCode = 0,
            string reason = null,
            Exception innerException = null)
            : base(ApiEndpointFailure.Describe(kind, apiBaseAddress, whatWasLoading, statusCode, reason),
                   innerException) {
            Kind = kind;
            ApiBaseAddress = apiBaseAddress;
            WhatWasLoading = whatWasLoading;
            StatusCode = statusCode;
        }

        public ApiEndpointFailureKind Kind { get; private set; }
        public string ApiBaseAddress { get; private set; }
        public string WhatWasLoading { get; private set; }
        public int StatusCode { get; private set; }

        /// <summary>Short title for the UI, by classified kind.</summary>
        public string UserHeadline {
            get { return ApiEndpointFailure.Headline(Kind, WhatWasLoading); }
        }

        /// <summary>Full classified explanation.</summary>
        public string UserMessage {
            get { return Message; }
        }
    }

    /// <summary>
    /// Server rejected the request (non-success HTTP status). Carries the status code and the
    /// raw response content so the UI can surface a meaningful error.
    /// </summary>
    public sealed class ApiRequestException : Exception {
        public ApiRequestException(HttpStatusCode statusCode, string message, string responseContent)
            : base(message) {
            StatusCode = statusCode;
            ResponseContent = responseContent;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ResponseContent { get; private set; }
    }

    /// <summary>
    /// Thrown when the server does not accept the given annotation type yet.
    /// </summary>
    public sealed class AnnotationTypeNotAcceptedException : Exception {
        public AnnotationTypeNotAcceptedException(string annotationType, string responseContent)
            : base("The server does not accept the annotation type " + annotationType + " yet.") {
            AnnotationType = annotationType;
            ResponseContent = responseContent ?? string.Empty;
        }

        public string AnnotationType { get; private set; }
        public string ResponseContent { get; private set; }
    }

    /// <summary>
    /// Lightweight read-side record for one annotation row of an existing image.
    /// </summary>
    public sealed class ImageAnnotationInfo {
        public Guid Id { get; internal set; }

        /// <summary>Annotation type string.</summary>
        public string Type { get; internal set; }

        /// <summary>
        /// Type-specific payload as a JToken.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Data { get; internal set; }
    }

    /// <summary>
    /// Thrown when the server reports the image already exists and refuses to insert it again.
    /// </summary>
    public sealed class UnsavedImageAlreadyInCloudException : Exception {
        public UnsavedImageAlreadyInCloudException(int httpStatus, string responseContent)
            : base("DradeZa already has a record of this image; the server refused to insert it again.") {
            HttpStatus = httpStatus;
            ResponseContent = responseContent ?? string.Empty;
        }

        public int HttpStatus { get; private set; }
        public string ResponseContent { get; private set; }
    }
}
