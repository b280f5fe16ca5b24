/*
 * Holds the result of an upload: an outcome, an optional HTTP status and a message. It also
 * carries optional items returned by the server, each defaulting to null when absent.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SybeLio.Core.Models;

namespace SybeLio.Core.Network;

public sealed record UploadResult(
    UploadOutcome Outcome,
    HttpStatusCode? StatusCode,
    string Message,
    PendingUpdateCommandDto? PendingUpdate   = null,
    HostRemoteConfigDto?     HostConfig      = null,
    ActiveEmergencyAlertDto? ActiveAlert     = null,
    List<HostActiveMessageThreadDto>?      ActiveMessageThreads = null,
    PendingDiagnosticRequestDto?           PendingDiagnosticRequest = null);
