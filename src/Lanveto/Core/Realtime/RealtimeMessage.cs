/*
 * Pairs a WebSocket message type with its raw payload bytes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Lanveto.Core.Realtime;

public readonly record struct RealtimeMessage(WebSocketMessageType Type, byte[] Payload);
