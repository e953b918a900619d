/*
 * Runs the authentication exchange after the preamble on a new FrameStream, using only Control
 * frames. Both sides swap preambles, and the agent sends a hello carrying its nonce. The manager
 * answers with its own nonce and a MAC labelled "server". The agent checks that MAC and returns
 * one labelled "agent", and the manager replies with an AuthResultMessage. ReceiveAsync requires
 * the exact expected message type at every step, so any out-of-order message ends the handshake
 * with an exception.
 */
using QuaviTec.Core.Protocol;
using QuaviTec.Core.Security;

namespace QuaviTec.Core.Net;

/// <summary>헬로/도전 핸드셰이크 헬퍼.</summary>
public static class QuaviTecConnection
{
    /// <summary>에이전트(클라이언트) 쪽 — 프리앰블 뒤에 헬로→도전→응답→결과.</summary>
    public static async Task<AuthResultMessage> RunAgentHandshakeAsync(FrameStream fs, string pairingKey,
        HelloMessage hello, CancellationToken ct = default)
    {
        // Each side writes its preamble before reading the peer's, so the two sides do not wait on
        // each other.
        await fs.WritePreambleAsync(ct).ConfigureAwait(false);
        await fs.ReadPreambleAsync(ct).ConfigureAwait(false);
        await SendAsync(fs, hello, ct).ConfigureAwait(false);

        var challenge = await ReceiveAsync<ChallengeMessage>(fs, ct).ConfigureAwait(false);
        var serverToken = PairingCrypto.ComputeMac(pairingKey, "server", hello.AgentNonce, challenge.ServerNonce);
        // The server's MAC is checked before the agent sends its own, so a server that fails the
        // check never receives an agent MAC.
        if (!PairingCrypto.VerifyMac(serverToken, challenge.ServerMac))
            throw new InvalidOperationException("서버 인증 실패: 페어링 키가 다르거나 가짜 서버입니다.");

        var agentToken = PairingCrypto.ComputeMac(pairingKey, "agent", hello.AgentNonce, challenge.ServerNonce);
        await SendAsync(fs, new AuthResponseMessage { AgentMac = agentToken }, ct).ConfigureAwait(false);

        // A rejection still arrives as a normal result with Ok false and a Reason. Only a bad
        // server MAC or a broken exchange throws here.
        return await ReceiveAsync<AuthResultMessage>(fs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 매니저(서버) 쪽 — 키가 맞으면 <paramref name="assignSlot"/>이 정한 번호를 받는다.
    /// 번호가 0 이하(계약 대수 초과)면 거부 사유를 결과에 담아 보낸다.
    /// </summary>
    public static async Task<ServerHandshakeResult> RunServerHandshakeAsync(FrameStream fs, string pairingKey,
        Func<HelloMessage, int> assignSlot, CancellationToken ct = default)
    {
        await fs.WritePreambleAsync(ct).ConfigureAwait(false);
        await fs.ReadPreambleAsync(ct).ConfigureAwait(false);

        var hello = await ReceiveAsync<HelloMessage>(fs, ct).ConfigureAwait(false);
        var serverNonce = PairingCrypto.GenerateNonce();
        var serverToken = PairingCrypto.ComputeMac(pairingKey, "server", hello.AgentNonce, serverNonce);
        await SendAsync(fs, new ChallengeMessage { ServerNonce = serverNonce, ServerMac = serverToken }, ct).ConfigureAwait(false);

        var response = await ReceiveAsync<AuthResponseMessage>(fs, ct).ConfigureAwait(false);
        var expected = PairingCrypto.ComputeMac(pairingKey, "agent", hello.AgentNonce, serverNonce);
        var keyOk = PairingCrypto.VerifyMac(expected, response.AgentMac);
        // assignSlot runs only after the key matches, so a wrong key never takes a slot. With a
        // valid key and slot 0, the result carries the over-capacity reason. With a wrong key, the
        // slot stays 0 and the reason is the key mismatch.
        var slot = keyOk ? assignSlot(hello) : 0;
        var accepted = keyOk && slot > 0;
        await SendAsync(fs, new AuthResultMessage
        {
            Ok = accepted,
            AssignedSlot = slot,
            Reason = accepted ? null : keyOk ? "계약 대수를 초과했습니다. 관리자에게 문의하세요." : "페어링 키 불일치",
        }, ct).ConfigureAwait(false);
        // The result is returned even when the agent was rejected. This method does not close fs.
        return new ServerHandshakeResult(accepted, hello, slot);
    }

    public static Task SendAsync(FrameStream fs, ControlMessage msg, CancellationToken ct = default)
        => fs.WriteFrameAsync(FrameType.Control, msg.ToUtf8(), ct);

    public static async Task<T> ReceiveAsync<T>(FrameStream fs, CancellationToken ct = default)
        where T : ControlMessage
    {
        // A normal close is an error here, unlike in ReadFrameAsync, where null means the stream
        // ended normally.
        var frame = await fs.ReadFrameAsync(ct).ConfigureAwait(false)
                    ?? throw new IOException("핸드셰이크 도중 연결이 닫혔습니다.");
        if (frame.Type != FrameType.Control)
            throw new InvalidDataException($"제어 메시지를 기대했지만 {frame.Type} 프레임이 왔습니다.");
        var msg = ControlMessage.Parse(frame.Payload);
        // The as T cast gives null for a different message subtype, and that null becomes an error
        // naming both types.
        return msg as T
               ?? throw new InvalidDataException($"{typeof(T).Name} 를 기대했지만 {msg.GetType().Name} 이 왔습니다.");
    }
}
