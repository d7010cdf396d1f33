using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyreZo;

/// The two additional engines that download on demand.
///
/// A download is a fixed list of pieces, each at its own address, written one after
/// another into a single partial file. A piece that finished before the network left
/// is already there, and starting again asks only for what it does not have. Nothing
/// is unpacked: the finished file is checked against its hash and then given its real
/// name.
sealed class Engines
{
    internal Action<object>? OnEvent;
    internal readonly string Dir;

    readonly Dictionary<string, Spec> _specs = new();
    readonly Dictionary<string, CancellationTokenSource> _active = new();

    internal Engines(string manifestJson, string dir)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);

        if (JsonNode.Parse(manifestJson) is not JsonObject m) return;
        // Only these two ids are read; any other key in the manifest is ignored.
        foreach (string id in new[] { "speech", "translate" })
        {
            if (m[id] is not JsonObject n) continue;
            var parts = new List<string>();
            foreach (var p in n["parts"]?.AsArray() ?? new JsonArray())
                parts.Add((string?)p ?? "");
            // Missing fields fall back to defaults: the id for the file name, 0 bytes, an empty
            // hash and 256 MiB pieces.
            _specs[id] = new Spec(
                id,
                (string?)n["file"] ?? id,
                (long?)n["bytes"] ?? 0,
                (string?)n["sha256"] ?? "",
                parts.ToArray(),
                (long?)n["partBytes"] ?? 268435456,
                (string?)n["fallback"],
                (string?)n["previous"]?["file"],
                (long?)n["previous"]?["bytes"] ?? 0);
        }
    }

    internal string PathOf(string id)
        => _specs.TryGetValue(id, out var s) ? Path.Combine(Dir, s.File) : "";

    /// <summary>
    /// A file of the wrong length is treated as absent, even when it exists.
    /// </summary>
    internal bool Installed(string id)
        => _specs.TryGetValue(id, out var s)
        && File.Exists(PathOf(id))
        && new FileInfo(PathOf(id)).Length == s.Bytes;

    /// The earlier model this one replaces. Kept only while the full one is not there,
    /// so an update never takes away the thing that was just working.
    internal string? Previous(string id)
    {
        if (!_specs.TryGetValue(id, out var s) || s.PrevFile == null) return null;
        var p = Path.Combine(Dir, s.PrevFile);
        // A previous file counts only at exactly its recorded size.
        return File.Exists(p) && new FileInfo(p).Length == s.PrevBytes ? p : null;
    }

    /// What the engine will actually be handed: the full one when it is there, the
    /// previous one when only it is, and the download target when neither (the worker
    /// reports that, in its own words, instead of Main guessing).
    internal string UsablePath(string id)
        => Installed(id) ? PathOf(id) : Previous(id) ?? PathOf(id);

    /// Everything the settings sheet shows about this, on opening and after every change.
    internal JsonObject Status()
    {
        var o = new JsonObject();
        foreach (var (id, s) in _specs)
        {
            bool ok = Installed(id);
            var prev = Previous(id);
            var entry = new JsonObject
            {
                ["installed"] = ok || prev != null,
                ["path"] = ok ? PathOf(id) : prev ?? PathOf(id),
                ["bytes"] = s.Bytes
            };
            // The previous model is in use and the full one is still missing.
            if (!ok && prev != null) entry["upgrade"] = true;
            if (_active.ContainsKey(id)) entry["downloading"] = true;
            o[id] = entry;
        }
        return o;
    }

    internal void Cancel(string id)
    {
        if (_active.TryGetValue(id, out var c)) c.Cancel();
    }

    /// Remove one of these by hand. False while it is coming down: deleting under the
    /// writer is how a file the manifest vouches for becomes a file it does not.
    internal bool Free(string what)
    {
        var files = new List<string>();
        // "previous" removes only the speech engine's older model.
        if (what == "previous")
        {
            if (_specs.TryGetValue("speech", out var s) && s.PrevFile != null)
                files.Add(Path.Combine(Dir, s.PrevFile));
        }
        else if (_specs.TryGetValue(what, out var e))
        {
            // The partial file is held open with FileShare.None while a download runs; deletion
            // waits until it ends.
            if (_active.ContainsKey(what)) return false;
            files.Add(PathOf(what));
            files.Add(PathOf(what) + ".partial");
            if (e.PrevFile != null) files.Add(Path.Combine(Dir, e.PrevFile));
        }
        bool freed = false;
        foreach (var path in files)
        {
            try
            {
                if (File.Exists(path)) { File.Delete(path); freed = true; }
            }
            catch
            {
                // A file that will not delete is not worth stopping the rest for.
            }
        }
        return freed;
    }

    // ------------------------------------------------------------ download

    long FreeBytes()
    {
        // When free space cannot be read, the check lets the download go ahead and relies on the
        // write failing with DiskFull.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))!).AvailableFreeSpace; }
        catch { return long.MaxValue; }
    }

    /// <summary>
    /// The missing bytes plus 200 MB of room. With a 1 GB model and 400 MB already down, 800 MB is
    /// required.
    /// </summary>
    static long Needed(Spec s, long have) => Math.Max(0, s.Bytes - have) + 200L * 1000 * 1000;

    /// The disk filling up, somewhere along the way. The filesystem's code for it.
    static bool DiskFull(Exception e) => e is IOException && (e.HResult & 0xFFFF) is 112 or 39;

    void SendSpace(Spec s, long have)
    {
        var ex = new JsonArray();
        // The translate model is offered for deletion only when speech is what needs the room.
        if (s.Id == "speech" && Installed("translate") && _specs.TryGetValue("translate", out var t))
            ex.Add(new JsonObject { ["what"] = "translate", ["bytes"] = t.Bytes });
        OnEvent?.Invoke(new JsonObject
        {
            ["event"] = "engine", ["which"] = s.Id, ["state"] = "error",
            ["reason"] = "space",
            ["needed"] = Needed(s, have), ["free"] = FreeBytes(),
            ["canFree"] = ex
        });
    }

    void SendError(string id, string reason) => OnEvent?.Invoke(new
    {
        @event = "engine",
        which = id,
        state = "error",
        reason
    });

    internal async Task Start(string id)
    {
        // Only one download per engine at a time; a second Start while one runs does nothing.
        if (!_specs.TryGetValue(id, out var s) || _active.ContainsKey(id)) return;

        if (Installed(id)) { Send(id, "done", PathOf(id)); return; }

        var partial = PathOf(id) + ".partial";
        long have0 = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (FreeBytes() < Needed(s, have0)) { SendSpace(s, have0); return; }

        var cts = new CancellationTokenSource();
        _active[id] = cts;

        try
        {
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("CyreZo/1.2");

            bool ours = true;
            try
            {
                // Whole pieces already on disk; the division drops a piece that was only partly
                // written. With 256 MiB pieces and 600 MiB present, have is 2 and the file is cut
                // back to 512 MiB.
                int have = (int)(have0 / s.PartBytes);
                using var fs = new FileStream(
                    partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1 << 20);
                fs.SetLength(have * s.PartBytes);     // cut off any half-written piece
                fs.Seek(0, SeekOrigin.End);

                for (int i = have; i < s.Parts.Length; i++)
                {
                    // Every piece but the last is PartBytes long; the last takes the remainder.
                    // With 3 parts, 256 MiB pieces and 700 MiB total, the last is 188 MiB.
                    long size = i < s.Parts.Length - 1
                        ? s.PartBytes
                        : s.Bytes - s.PartBytes * (s.Parts.Length - 1);
                    await FetchPiece(http, s.Parts[i], fs, i * s.PartBytes, size, s, cts.Token);
                }
            }
            catch (ServerAnswer) { ours = false; }

            // One refused part sends the whole download to the single fallback address, which
            // starts over from byte zero because FileMode.Create truncates.
            if (!ours)
            {
                if (s.Fallback == null) throw new ServerAnswer();
                using var fs = new FileStream(
                    partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                await FetchPiece(http, s.Fallback, fs, 0, s.Bytes, s, cts.Token);
            }

            Send(id, "verifying");
            // Hashing a file this size takes a while, so it gets its own thread rather
            // than holding this one still.
            var got = await Task.Run(() =>
            {
                using var sha = SHA256.Create();
                using var f = File.OpenRead(partial);
                return Convert.ToHexString(sha.ComputeHash(f)).ToLowerInvariant();
            });
            // The manifest hash is compared in lower-case hex, matching the ToLowerInvariant
            // above. On a mismatch the partial is deleted, so the next try starts from nothing
            // instead of resuming bad bytes.
            if (got != s.Sha256)
            {
                File.Delete(partial);
                throw new ChecksumBad();
            }

            // One rename, after the last byte: the file at the real name is always one
            // that is complete, so nothing between this and Installed() can ever catch
            // half a model.
            File.Move(partial, PathOf(id), overwrite: true);
            // The previous model goes only after the new file holds the real name, so one of the
            // two is always usable.
            if (s.PrevFile != null)
                try { File.Delete(Path.Combine(Dir, s.PrevFile)); } catch { }
            Send(id, "done", PathOf(id));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Send(id, "cancelled");
        }
        catch (ServerAnswer)
        {
            SendError(id, "server");
        }
        catch (NetworkGone)
        {
            SendError(id, "network");
        }
        catch (ChecksumBad)
        {
            SendError(id, "checksum");
        }
        catch (Exception e) when (DiskFull(e))
        {
            // The size reported is read again, because pieces written since the start changed it.
            SendSpace(s, File.Exists(partial) ? new FileInfo(partial).Length : 0);
        }
        catch
        {
            SendError(id, "failed");
        }
        finally
        {
            // Runs on every outcome, so a failed download never blocks the next Start.
            _active.Remove(id);
        }
    }

    /// Eight waits, widening out, each try a fresh request. WiFi that dropped for a
    /// second is the usual case; a long time off the network is the one that ends this.
    static readonly int[] RetrySeconds = { 2, 5, 10, 20, 30, 60, 60, 60 };

    async Task FetchPiece(HttpClient http, string url, FileStream fs,
        long start, long size, Spec s, CancellationToken ct)
    {
        int tries = 0;
        var buf = new byte[1 << 20];
        while (true)
        {
            // Progress inside this piece comes from the file position, so a retry resumes from
            // what was written instead of from a counter that could drift.
            long got = fs.Position - start;
            if (got >= size) return;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The part's own bytes, from where this piece had got to.
                if (got > 0) req.Headers.Range = new RangeHeaderValue(got, null);
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stall.CancelAfter(TimeSpan.FromSeconds(60));

                using var resp = await http.SendAsync(
                    req, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                if ((int)resp.StatusCode >= 400) throw new ServerAnswer();
                if (got > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    // The range was refused: what it sent is the part from its first
                    // byte, not the rest of it, so take back what this piece had and
                    // have all of it.
                    fs.SetLength(start);
                    fs.Seek(start, SeekOrigin.Begin);
                }

                using var src = await resp.Content.ReadAsStreamAsync(stall.Token);
                long last = 0;
                while (true)
                {
                    // Reset before each read, so 60 seconds without a single byte counts as a
                    // stall, not 60 seconds for the whole piece.
                    stall.CancelAfter(TimeSpan.FromSeconds(60));
                    int n = await src.ReadAsync(buf, stall.Token);
                    if (n <= 0) break;
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    // Any byte that arrives restores the full eight waits; only a connection that
                    // makes no progress runs them out.
                    tries = 0;
                    // Progress is reported about every 4 MB, not on every 1 MiB write.
                    if (fs.Position - last > 4 * 1000 * 1000)
                    {
                        last = fs.Position;
                        OnEvent?.Invoke(new
                        {
                            @event = "engine", which = s.Id, state = "progress",
                            have = fs.Position, total = s.Bytes
                        });
                    }
                }
                // A response that ends before the piece is whole goes back to the retry loop as a
                // network drop, asking for the rest by range.
                if (fs.Position - start < size) throw new IOException("short");
                return;
            }
            catch (ServerAnswer) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (DiskFull(e)) { throw; }
            catch (Exception e) when (e is HttpRequestException or IOException
                or OperationCanceledException)
            {
                // After the eighth failed wait, the download gives up as network loss.
                if (tries >= RetrySeconds.Length) throw new NetworkGone();
                OnEvent?.Invoke(new
                {
                    @event = "engine", which = s.Id, state = "progress",
                    have = fs.Position, total = s.Bytes, waiting = true
                });
                await Task.Delay(TimeSpan.FromSeconds(RetrySeconds[tries++]), ct);
            }
        }
    }

    void Send(string id, string state, string? path = null)
    {
        if (OnEvent == null) return;
        object ev = path == null
            ? new { @event = "engine", which = id, state }
            : new { @event = "engine", which = id, state, path };
        OnEvent(ev);
    }

    sealed record Spec(string Id, string File, long Bytes, string Sha256,
        string[] Parts, long PartBytes, string? Fallback, string? PrevFile, long PrevBytes);
    sealed class ServerAnswer : Exception { }
    sealed class NetworkGone : Exception { }
    sealed class ChecksumBad : Exception { }
}
