using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using KioskViewer.Config;
using KioskViewer.Protocol;
using MessagePack;

namespace KioskViewer.Transport;

/// <summary>
/// Conexión del Viewer por relay: pide sesión con el ID del equipo y responde el
/// desafío del agente con la contraseña. Devuelve el canal ya autenticado.
/// </summary>
public static class RelayViewerTransport
{
    public static async Task<IMessageChannel> ConnectAsync(string relayUrl, string agentId, string password, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try { await ws.ConnectAsync(new Uri(relayUrl), ct); }
        catch { ws.Dispose(); throw; }

        var channel = new WsMessageChannel(ws);
        try
        {
            await channel.SendAsync(MessageType.RequestSession, new RequestSessionMsg { AgentId = agentId }, ct);
            var session = await ExpectAsync<SessionResultMsg>(channel, MessageType.SessionResult, ct);
            if (session.Status == SessionStatus.AgentOffline)
                throw new InvalidOperationException($"El equipo {agentId} no está conectado al relay.");
            if (session.Status == SessionStatus.AgentBusy)
                throw new InvalidOperationException($"El equipo {agentId} está ocupado con otra sesión.");

            // El agente desafía: nonce nuevo + su salt e iteraciones.
            var challenge = await ExpectAsync<AuthChallengeMsg>(channel, MessageType.AuthChallenge, ct);
            var key = PasswordHasher.DeriveKey(password, challenge.Salt, challenge.Iterations);
            await channel.SendAsync(MessageType.AuthResponse,
                new AuthResponseMsg { Mac = PasswordHasher.ComputeMac(key, challenge.Nonce) }, ct);
            var result = await ExpectAsync<AuthResultMsg>(channel, MessageType.AuthResult, ct);
            if (!result.Ok)
                throw new UnauthorizedAccessException("Contraseña incorrecta" + (string.IsNullOrEmpty(result.Reason) ? "." : $" ({result.Reason})."));
            return channel;
        }
        catch
        {
            await channel.DisposeAsync();
            throw;
        }
    }

    private static async Task<T> ExpectAsync<T>(IMessageChannel channel, MessageType expected, CancellationToken ct)
    {
        var (type, payload) = await channel.ReceiveAsync(ct);
        if (type == MessageType.SessionEnd)
            throw new InvalidOperationException("Sesión terminada: " + MessagePackSerializer.Deserialize<SessionEndMsg>(payload).Reason);
        if (type != expected)
            throw new System.IO.InvalidDataException($"Se esperaba {expected} y llegó {type}.");
        return MessagePackSerializer.Deserialize<T>(payload);
    }
}
