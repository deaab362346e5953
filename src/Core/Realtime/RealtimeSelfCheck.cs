using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;

namespace ZalvoVo.Desktop.Core.Realtime;

/// <summary>Autoteste de saída pré-release do tempo real: conecta no Phoenix
/// Channels do Supabase, entra num canal (padrão <c>system_settings</c>),
/// aguarda a confirmação de assinatura (<c>phx_reply</c> ok = entrada aceita,
/// <c>system</c> = resposta do Realtime) e devolve o RESULTADO, que em falha
/// traz o motivo. Não escreve nada, não toca a UI, encerra com timeout rígido
/// (padrão 20 s) e retorna resultado tipado. Valida só a conexão; não
/// diagnostica a rede.</summary>
public static class RealtimeSelfCheck
{
    private static string AnonKey => Config.BackendConfig.AnonKey;

    /// <summary>Executa o autoteste. Conclui sozinho (ok: entrada confirmada e
    /// sistema sem erro; falha: traz o motivo) ou aborta por timeout rígido.
    /// Sem token informado, usa a chave anon pública do cliente.</summary>
    public static async Task<Result> RunAsync(
        string table = "system_settings",
        string? accessToken = null, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Elapsed also covers the leave and close steps, not just the join.
        Stopwatch sw = Stopwatch.StartNew();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
        bool connected = false, hbOk = false;
        string? joinStatus = null, joinReason = null, sysStatus = null, sysMessage = null;
        using ClientWebSocket ws = new();
        try
        {
            await ws.ConnectAsync(
                    RealtimeService.SocketUri(),
                    cts.Token).ConfigureAwait(false);
            connected = true;
            // Entra no canal pedido, com o access_token no payload do join.
            await Send(ws, PhoenixMessage.Join(table,
                accessToken ?? AnonKey,
                joinRef: "1"), cts.Token).ConfigureAwait(false);
            // The buffer is reused for every receive. Messages larger than 16 KB are still read
            // whole, because ReceiveOne joins the frames.
            byte[] buffer = new byte[16 * 1024];
            bool sentHeartbeat = false;
            DateTime? joinedAt = null;
            // Após o join, espera a resposta do sistema por até 5 s; então
            // envia o heartbeat uma vez e encerra quando ele é respondido.
            // Cada recepção tem 6 s; o teto do laço é o timeout global.
            while (!cts.IsCancellationRequested)
            {
                // Once the join is confirmed and either the system reply has arrived or 5 s have
                // passed, the heartbeat is sent exactly once. If it was sent but not yet answered,
                // this block falls through to another receive. If it was answered, the loop ends.
                if (joinedAt is DateTime j && (sysStatus is not null
                    || DateTime.UtcNow - j > TimeSpan.FromSeconds(5)))
                {
                    if (hbOk || !sentHeartbeat)
                    {
                        if (sentHeartbeat) break;   // heartbeat respondido
                        await Send(ws,
                                PhoenixMessage.Heartbeat("2"), cts.Token)
                            .ConfigureAwait(false);
                        sentHeartbeat = true;
                        continue;
                    }
                }
                using CancellationTokenSource recvCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                // This token is linked to the global one, so the overall timeout still cuts a
                // pending receive short.
                recvCts.CancelAfter(TimeSpan.FromSeconds(6));
                PhoenixMessage? msg = await ReceiveOne(
                        ws, buffer, recvCts.Token)
                    .ConfigureAwait(false);
                // Receive timeouts and Close frames both arrive as null, not as exceptions. A join
                // that is never answered therefore ends with JoinStatus null and no reason.
                if (msg is null)
                {
                    // Sem mensagem na janela: sem join ou socket fechado →
                    // fim; senão pede o heartbeat uma vez; já pedido → fim.
                    if (joinedAt is null || ws.State != WebSocketState.Open)
                        break;
                    if (!sentHeartbeat)
                    {
                        await Send(ws,
                                PhoenixMessage.Heartbeat("2"), cts.Token)
                            .ConfigureAwait(false);
                        sentHeartbeat = true;
                        continue;
                    }
                    break;
                }
                // Replies are matched by the refs sent here: "1" for the join and "2" for the
                // heartbeat. Changing a ref in a Send call requires the same change here.
                if (msg.Event == "phx_reply" && msg.Ref == "1")
                {
                    joinStatus = msg.Status;
                    joinReason = msg.Status == "ok" ? null : msg.Reason;
                    joinedAt = DateTime.UtcNow;
                    // Join recusado encerra o laço.
                    if (msg.Status != "ok") break;
                }
                else if (msg.Event == "phx_reply" && msg.Topic == "phoenix" && msg.Ref == "2")
                    hbOk = true;
                else if (msg.Event == "system")
                {
                    sysStatus = msg.Status;
                    sysMessage = msg.Reason;
                }
            }
            // Encerramento limpo: envia o leave do canal antes de fechar o
            // WebSocket, que tem prazo curto próprio; falhando, aborta.
            try
            {
                // CancellationToken.None lets the leave go out even after the global timeout has
                // fired. A failed leave is ignored.
                await Send(ws,
                        PhoenixMessage.Leave(table, "3"), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch { }
            try
            {
                using CancellationTokenSource closeCts = new(TimeSpan.FromSeconds(2));
                // Only the client's close is sent and the server's close is not awaited. The 2 s
                // cap bounds this step, and any failure aborts the socket.
                await ws.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, "self-check",
                        closeCts.Token)
                    .ConfigureAwait(false);
            }
            catch { ws.Abort(); }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException
            or System.IO.IOException or HttpRequestException)
        {
            // ??= keeps a refusal reason already taken from the server instead of replacing it
            // with the exception type.
            joinReason ??= e.GetType().Name;
        }
        // An unanswered heartbeat does not fail the check. A missing system reply (null) also
        // counts as a pass; only an explicit "error" fails.
        bool ok = connected && joinStatus == "ok" && sysStatus != "error";
        return new Result(ok, connected, joinStatus, joinReason, sysStatus, sysMessage, hbOk, sw.Elapsed);
    }

    /// <summary>Autoteste da camada de SERVIÇO: abre uma subscrição pelo
    /// RealtimeService e mede se o canal entra dentro do timeout; depois
    /// cancela e confirma a liberação das subscrições e dos canais.</summary>
    public static async Task<(bool Ok, string Detail)> RunServiceAsync(
        string table = "system_settings", TimeSpan? timeout = null)
    {
        Stopwatch sw = Stopwatch.StartNew();
        RealtimeService svc = new(() => AnonKey);
        IDisposable sub = svc.Subscribe(table, () => { });
        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(20);
        bool joined = false;
        while (sw.Elapsed < limit)
        {
            // Polling every 100 ms means the reported join time is accurate only to about 100 ms.
            if (svc.JoinedTables.Contains(table)) { joined = true; break; }
            await Task.Delay(100).ConfigureAwait(false);
        }
        TimeSpan joinedAfter = sw.Elapsed;
        sub.Dispose();
        // The 300 ms wait gives the leaves time to complete before release is checked. If it is
        // shorter, released can read false even though cleanup would have finished.
        await Task.Delay(300).ConfigureAwait(false);  // leaves em voo
        bool released = svc.Tables.Count == 0 && svc.JoinedTables.Count == 0;
        return (joined && released, $"service: connected={svc.IsConnected} joined={joined} " +
            $"in {joinedAfter.TotalMilliseconds:0} ms, released={released}");
    }

    private static Task Send(
        ClientWebSocket ws, string json, CancellationToken ct)
        => ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)),
            WebSocketMessageType.Text, endOfMessage: true, ct);

    /// <summary>Lê UMA mensagem inteira (remontada de frames); null quando o
    /// canal fecha ou estoura o timeout da recepção.</summary>
    private static async Task<PhoenixMessage?> ReceiveOne(ClientWebSocket ws,
        byte[] buffer, CancellationToken ct)
    {
        try
        {
            using MemoryStream frame = new();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(
                        new ArraySegment<byte>(buffer), ct)
                    .ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                frame.Write(buffer, 0, r.Count);
            }
            while (!r.EndOfMessage);
            // GetBuffer avoids a copy. The span must stop at Length because the underlying array
            // can be larger than the bytes written.
            return PhoenixMessage.Parse(frame.GetBuffer().AsSpan(0, (int)frame.Length));
        }
        catch (OperationCanceledException) { return null; }  // timeout da recepção
    }

    /// <summary>Resultado do autoteste: passou quando o socket conectou, o
    /// servidor confirmou a ENTRADA no canal (phx_reply ok) e o sistema não
    /// respondeu erro. <see cref="JoinReason"/> traz o motivo da recusa do
    /// join ou o tipo da exceção de rede/timeout. Mede o tempo total.</summary>
    public sealed record Result(
        bool Ok, bool Connected, string? JoinStatus, string? JoinReason,
        string? SystemStatus, string? SystemMessage, bool HeartbeatAnswered,
        TimeSpan Elapsed)
    {
        /// <summary>Resumo pronto para a mensagem de diagnóstico.</summary>
        public string Summary => $"connected={Connected} join={JoinStatus ?? "none"}"
            + $"{(string.IsNullOrEmpty(JoinReason) ? "" : " (" + JoinReason + ")")} "
            + $"system={SystemStatus ?? "none"}"
            + $"{(string.IsNullOrEmpty(SystemMessage) ? "" : " (" + SystemMessage + ")")} "
            + $"heartbeat={(HeartbeatAnswered ? "ok" : "no")} in {Elapsed.TotalMilliseconds:0} ms";
    }
}
