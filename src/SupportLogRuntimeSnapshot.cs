/*
 * Holds one immutable snapshot of the client's runtime state (server, device, problem report,
 * connection and capture details) as a positional record compared by value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace RenriLia;

/// <summary>
/// SessionStartedAt and LastDisconnectedAt are nullable, so an absent session or disconnect is null
/// rather than a default timestamp.
/// </summary>
public sealed record SupportLogRuntimeSnapshot(
    string ServerUrl,
    string DeviceId,
    string ProblemDescription,
    IReadOnlyList<string> Categories,
    string Role,
    string ConnectionStatus,
    string RequestId,
    DateTimeOffset AppStartedAt,
    DateTimeOffset? SessionStartedAt,
    DateTimeOffset? LastDisconnectedAt,
    string VideoEncoderStatus,
    CaptureStatsSnapshot CaptureStats);
