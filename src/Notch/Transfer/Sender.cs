/*
 * Sends files to a remote device as a background job. Start returns a SendJob at once while
 * RunAsync works through a reachability probe, the prepare-upload request, the acceptance check
 * and parallel uploads. RunAsync reports only through the job's Stage, Error and Sent, and the
 * caller cancels through job.Cts. UploadWithRetryAsync streams each file through ProgressStream,
 * whose read callback advances Sent while the request body is being read, and it retries on
 * connection failures. Once a remote session id exists, any failure or cancellation also asks the
 * device to cancel that session.
 */
using System.Net.Http.Json;
using Notch.Core;

namespace Notch.Transfer;

/// <summary>
/// Sendet Dateien an ein entferntes LocalSend-Gerät.
///
/// Ablauf: prepare-upload authentifizieren → auf die Annahme am Zielgerät warten →
/// jede angenommene Datei über ihren Token hochladen.
/// </summary>
internal sealed partial class Sender(LocalSendService svc)
{
    // Zustellung ist I/O-bound. Drei Exemplare bewähren sich auch im kabellosen Netz.
    private const int Parallel = 3;

    /// <summary>Legt eine Nachricht als textdatei ab und schickt den Auftrag los.</summary>
    public SendJob StartText(Device target, string text)
    {
        // A text message goes through the same file upload path, so it is first written to a
        // temporary subfolder; CreateDirectory does nothing if the folder already exists.
        var dir = Directory.CreateDirectory(
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Notch", "Text")).FullName;
        // Eight hex characters of a new GUID name the local file, while the receiver sees the
        // fixed name "Nachricht.txt" given below.
        var path = System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N")[..8] + ".txt");
        File.WriteAllText(path, text);
        // The size is read back from disk because the encoded byte count can differ from
        // text.Length when the text has non-ASCII characters.
        return Start(target, [new ShelfFile(path, "Nachricht.txt", new FileInfo(path).Length)]);
    }

    public SendJob Start(Device target, IReadOnlyList<ShelfFile> files)
    {
        var job = new SendJob { Target = target, Files = files };
        // The task is discarded, so RunAsync must put every outcome into the job itself; its catch
        // blocks turn exceptions into Stage and Error.
        _ = RunAsync(job);
        return job;
    }

    private async Task RunAsync(SendJob job)
    {
        var ct = job.Cts.Token;
        var dev = job.Target;
        string? sessionId = null;
        try
        {
            // Ist das Ziel überhaupt erreichbar?
            if (!await svc.ProbeAsync(dev.Ip, dev.Port, ct, dev.Protocol))
            {
                job.Error = dev.Alias + " ist gerade nicht erreichbar";
                job.Stage = SendStage.Error;
                return;
            }
            // If the service knows a device with the same fingerprint, that record replaces the
            // passed one for all later requests.
            dev = svc.Find(dev.Fingerprint) ?? dev;

            // Dateien anmelden
            var ids = job.Files.Select(_ => Guid.NewGuid().ToString("N")).ToList();
            var req = new LsPrepareRequest { Info = svc.MyInfo(false, false) };
            for (var i = 0; i < job.Files.Count; i++)
            {
                var f = job.Files[i];
                DateTime? modified = null;
                // If the timestamp cannot be read, the error is ignored and the metadata is left
                // out.
                try { modified = File.GetLastWriteTimeUtc(f.Path); } catch { }
                var mime = Mime.Of(f.Name);
                // Plain text files under 64 KiB carry their whole content as a preview, and this
                // is what lets the NoContent case below count as delivered.
                req.Files[ids[i]] = new LsFile
                {
                    Id = ids[i], FileName = f.Name, Size = f.Size, FileType = mime,
                    Preview = mime == "text/plain" && f.Size < 65536 ? File.ReadAllText(f.Path) : null,
                    Metadata = modified is { } m ? new LsFileMetadata { Modified = m.ToString("o") } : null,
                };
            }

            job.Stage = SendStage.WaitingForAccept;
            // LocalSend wartet bis zu 60 Sekunden auf das Schließen des Dialogs am Empfänger.
            // 95 Sekunden bewahren den ersten Abschnitt vor einem lokalen vorzeitigen Trennen.
            using var preparation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends on job cancellation or after 95 seconds. A timeout then
            // arrives as OperationCanceledException while ct is still uncancelled, and the handler
            // reports it as the device not answering in time.
            preparation.CancelAfter(TimeSpan.FromSeconds(95));
            using var prep = await svc.Http(dev.Fingerprint).PostAsync(dev.BaseUrl + "/api/localsend/v2/prepare-upload",
                LocalSendService.Json(req, LsJson.Default.LsPrepareRequest), preparation.Token);
            // Status codes that carry their own meaning are handled before
            // EnsureSuccessStatusCode, and any other code falls through.
            switch (prep.StatusCode)
            {
                case System.Net.HttpStatusCode.NoContent:
                    // 204 means the device opened no upload session. That counts as success only
                    // when every file is text with an inline preview, for example a short message
                    // from StartText; in every other case it is an error.
                    if (req.Files.Values.All(f => f.FileType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && f.Preview != null))
                    {
                        job.Stage = SendStage.Done;
                        return;
                    }
                    throw new IOException("Das Gerät hat keinen Datei-Upload bestätigt");
                case System.Net.HttpStatusCode.Forbidden: job.Stage = SendStage.Declined; return;
                case System.Net.HttpStatusCode.Conflict:
                case System.Net.HttpStatusCode.TooManyRequests: job.Stage = SendStage.Busy; return;
                case System.Net.HttpStatusCode.Unauthorized:
                    job.Error = "Das Gerät verlangt eine PIN – bitte in LocalSend deaktivieren";
                    job.Stage = SendStage.Error; return;
            }

            // Any remaining failure code throws HttpRequestException with StatusCode set, which
            // the general handler turns into "(HTTP n)".
            prep.EnsureSuccessStatusCode();
            var resp = await prep.Content.ReadFromJsonAsync(LsJson.Default.LsPrepareResponse, ct)
                       ?? throw new IOException("Leere Antwort");
            // sessionId is assigned only here, so the handlers ask the device to cancel only once
            // a session exists.
            sessionId = resp.SessionId;
            if (string.IsNullOrWhiteSpace(sessionId)) throw new IOException("Ungültige Übertragungssitzung");

            // Hat das Gerät „ablehnen“ gedrückt, bekommt jede Datei einen leeren Token.
            // Jeder Token bedeutet Zustimmung. Keiner bedeutet, dass die Übertragung abgebrochen wird.
            int accepted = ids.Count(id => resp.Files.TryGetValue(id, out var t) && !string.IsNullOrWhiteSpace(t));
            // Acceptance is all or nothing. If even one file lacks a token, for example 2 of 3
            // accepted, nothing is uploaded and the remote session is cancelled.
            if (accepted != ids.Count)
            {
                job.Error = accepted == 0
                    ? "Das Gerät hat keine Dateien angenommen"
                    : $"Das Gerät hat nur {accepted} von {ids.Count} Dateien angenommen. Es wurde nichts übertragen.";
                job.Stage = SendStage.Declined;
                await CancelRemoteAsync(dev, sessionId);
                return;
            }

            job.Stage = SendStage.Sending;

            // A separate linked source lets one failed upload stop the others without cancelling
            // job.Cts, so ct still tells a user cancel apart from a failure.
            using var uploads = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // At most Parallel uploads run at once.
            using var gate = new SemaphoreSlim(Parallel);
            var tasks = new List<Task>();
            for (var i = 0; i < job.Files.Count; i++)
            {
                if (!resp.Files.TryGetValue(ids[i], out var token)) continue;
                var file = job.Files[i];   // lokale Kopien – die Lambda-Falle kennt C# auch
                var id = ids[i];
                tasks.Add(Run());
                      async Task Run()
                      {
                          // If uploads is cancelled during the wait, WaitAsync throws before the
                          // try block, so a slot that was never taken is not released.
                          await gate.WaitAsync(uploads.Token);
                          try
                          {
                              await UploadWithRetryAsync(job, dev, resp.SessionId, id, token, file, uploads.Token);
                          }
                          catch
                          {
                              // The first failing upload cancels its siblings, and rethrowing
                              // keeps the original exception on this task.
                              uploads.Cancel();
                              throw;
                          }
                          finally
                          {
                              gate.Release();
                          }
                      }
            }
            // Unless the user cancelled, the cause is taken from the first faulted task. Tasks
            // that were merely cancelled have no Exception, and GetBaseException unwraps the
            // AggregateException.
            try { await Task.WhenAll(tasks); }
            catch when (!ct.IsCancellationRequested)
            {
                throw tasks.FirstOrDefault(t => t.Exception is not null)?.Exception?.GetBaseException()
                    ?? new IOException("Übertragung unterbrochen");
            }

            // Sets Sent to the total so that Fraction reads exactly 1 when the job is done.
            Interlocked.Exchange(ref job.Sent, job.TotalBytes);
            job.Stage = SendStage.Done;
        }
        catch (OperationCanceledException)
        {
            // A cancelled ct means the user stopped the job, giving Cancelled with no message.
            // Otherwise the cancellation came from a timeout and becomes Error.
            job.Error = ct.IsCancellationRequested ? null : "Das Gerät hat nicht rechtzeitig geantwortet";
            job.Stage = ct.IsCancellationRequested ? SendStage.Cancelled : SendStage.Error;
            if (sessionId != null) await CancelRemoteAsync(dev, sessionId);
        }
        catch (Exception ex)
        {
            Log.Warn("Senden an " + dev.Alias + ": " + ex.Message);
            // An HTTP 500 gives "Übertragung fehlgeschlagen (HTTP 500)", and a request with no
            // status code gives "Verbindung verloren". Any other exception shows its own message.
            job.Error = ex is HttpRequestException h
                ? "Übertragung fehlgeschlagen" +
                    (h.StatusCode is { } s ? $" (HTTP {(int)s})" : ": Verbindung verloren")
                : ex.Message;
            job.Stage = SendStage.Error;
            if (sessionId != null) await CancelRemoteAsync(dev, sessionId);
        }
    }

    private async Task CancelRemoteAsync(Device dev, string session)
    {
        // Errors are swallowed and no token is passed, so the request is still sent after the job
        // was cancelled.
        try { using var r = await svc.Probe(dev.Fingerprint).PostAsync(dev.BaseUrl + "/api/localsend/v2/cancel?sessionId=" + session, null); }
        catch { }
    }

    /// <summary>
    /// Lädt eine angenommene Datei hoch und zählt die Bytes in <see cref="SendJob.Sent"/>.
    /// Reißt die Verbindung ab, bevor das Gerät geantwortet hat, wird es bis zu dreimal versucht.
    /// </summary>
    private async Task UploadWithRetryAsync(SendJob job, Device dev, string sessionId, string fileId, string token,
                                            ShelfFile file, CancellationToken ct)
    {
        var url = $"{dev.BaseUrl}/api/localsend/v2/upload?sessionId={Uri.EscapeDataString(sessionId)}" +
                  $"&fileId={Uri.EscapeDataString(fileId)}&token={Uri.EscapeDataString(token)}";
        // The loop ends through return on success or through an exception, because the retry
        // filter allows only three attempts.
        for (var attempt = 1; ; attempt++)
        {
            // Counts only this attempt, so a failed attempt can be taken back out of the shared
            // job.Sent.
            long sent = 0;
            try
            {
                // The file is reopened on each attempt, so a retry sends it again from the start.
                await using var fs = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
                // Interlocked is needed because up to three uploads add to job.Sent at the same
                // time.
                using var content = new StreamContent(new ProgressStream(fs, n =>
                {
                    sent += n;
                    Interlocked.Add(ref job.Sent, n);
                }), 1 << 20);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Mime.Of(file.Name));
                using var r = await svc.Http(dev.Fingerprint).PostAsync(url, content, ct);
                r.EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == null && attempt < 3 && !ct.IsCancellationRequested)
            {
                // Only connection failures without a status code are retried, and only while
                // attempts remain and nothing is cancelled. The waits are 500 ms after attempt 1
                // and 1000 ms after attempt 2.
                Interlocked.Add(ref job.Sent, -sent);   // der Versuch zählt nicht
                Log.Warn($"Upload {file.Name}, Versuch {attempt}: {ex.Message}");
                await Task.Delay(500 * attempt, ct);
            }
        }
    }
}

/// <summary>
/// Zählt die gelesenen Bytes eines Datenstroms mit und meldet sie über einen Rückruf.
/// </summary>
internal sealed class ProgressStream(Stream inner, Action<int> onRead) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }
    public override void Flush() { }
    /// <summary>
    /// Only positive counts are reported, so the zero read at the end of the stream adds nothing.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) { var n = inner.Read(buffer, offset, count); if (n > 0) onRead(n); return n; }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        var n = await inner.ReadAsync(buffer, ct);
        if (n > 0) onRead(n);
        return n;
    }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
