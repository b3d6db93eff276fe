using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace ChiliSetup
{
    public sealed class Music
    {
        public int Volume = 60;
        public bool Muted;
        public Action Changed = delegate { };
        Player player;
        bool ducked;
        string exportedFor;
        int generation;        // a stale export never starts after the disc has changed
        public const double DuckLevel = 0.5;    // the power level playback drops to behind another window

        public Music()
        {
            // A remembered value is clamped to 0 - 100 in case it was stored out of range.
            Volume = Math.Max(0, Math.Min(100, Remembered.Get("Volume", 60)));
            Muted = Remembered.Get("Muted", 0) != 0;
        }
        public void SetVolume(int v)
        {
            v = Math.Max(0, Math.Min(100, v));
            if (v == Volume) return;
            Volume = v;
            if (player != null) player.Gain.Volume = v;
            Remembered.Set("Volume", v);
            Changed();
        }
        public bool Ducked { get { return ducked; } }
        public void SetDucked(bool on)
        {
            Player p;
            // ducked is set under the same lock that StartFor reads it under, so a player being
            // installed at the same moment still gets the new state.
            lock (this) { ducked = on; p = player; }
            if (p != null) p.Gain.DuckTo(on ? DuckLevel : 1, 0.300);
        }
        // Toggles the mute: a playing track fades out or back in, and the state is
        // remembered either way.
        public void ToggleMute()
        {
            Muted = !Muted;
            if (player != null)
            {
                if (Muted) player.Gain.FadeTo(0, 0.300);
                else { player.Gain.Muted = false; player.Gain.FadeTo(1, 0.300); }
            }
            Remembered.Set("Muted", Muted ? 1 : 0);
            Changed();
        }

        public bool Playing { get { return player != null && !player.Failed; } }
        public int Wraps { get { return player == null ? 0 : player.Wraps; } }

        // Starts the music for a disc: exports the track with the payload's music
        // tool on a worker thread, then plays it. A payload without a music tool
        // does nothing, and a second call for the same disc does not restart it.
        public void StartFor(Payload payload, string disc)
        {
            if (payload == null || string.IsNullOrEmpty(payload.MusicTool) || disc == null) return;
            // The same disc is compared without case, and it is only skipped while a player
            // exists. After a failed export the player stays null, so a later call tries again.
            if (exportedFor != null && string.Equals(exportedFor, disc, StringComparison.OrdinalIgnoreCase) &&
                player != null) return;
            Stop(0.30);
            exportedFor = disc;
            int mine = ++generation;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var track = Export(payload, disc);
                // This is checked once here, so a stale export makes no player. It is checked
                // again under the lock below, because Stop can bump the generation in between.
                if (track == null || mine != generation) return;   // a second disc, a second export
                var p = new Player(track);
                lock (this)
                {
                    if (mine != generation) return;
                    // The new player starts at the current duck level instead of rising from full
                    // and then ducking.
                    p.Gain.Duck = p.Gain.DuckTarget = ducked ? DuckLevel : 1;
                    if (!p.Start(Volume, Muted, 2.5)) { p.Dispose(); return; }
                    // Start fades towards 1. A muted start snaps the fade to 0 at once, so not
                    // even the first buffer is heard.
                    if (Muted) p.Gain.FadeTo(0, 0);                              // held until toggled, above
                    player = p;
                }
                Log.Line("music: playing");
                Changed();
            });
        }

        // Stops the track and, once the fade is over, gives the buffers back on
        // another thread.
        public void Stop(double seconds)
        {
            Player current;
            lock (this){ current = player; player = null; generation++; exportedFor = null; }
            if (current == null) return;
            current.Gain.FadeTo(0, seconds);
            Log.Line("music: " + current.Wraps + " times through the loop point");
            // Dispose waits until the fade has run, plus a 120 ms margin. Freeing earlier would
            // cut the sound mid-fade. A 0.30 s stop waits 420 ms.
            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep((int)(seconds * 1000) + 120); current.Dispose(); });
            Changed();
        }

        // For process exit: waits out the fade on this thread before the buffers
        // are given back.
        public void StopNow(double seconds = 0.3)
        {
            Player current;
            lock (this) { current = player; player = null; generation++; }
            if (current == null) return;
            current.Gain.FadeTo(0, seconds);
            Log.Line("music: " + current.Wraps + " times through the loop point");
            Thread.Sleep((int)(seconds * 1000) + 60);
            current.Dispose();
        }

        /// <summary>
        /// Runs the music tool from the payload's setup part, which writes the
        /// track as a WAV file, and reads that track with its loop points.
        /// </summary>
        public static Track Export(Payload payload, string disc)
        {
            var watch = Stopwatch.StartNew();
            string wav = Path.Combine(Env.Temp, "music_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".wav");
            try
            {
                string tool = ExtractSetupPart(payload);
                if (tool == null) return null;
                // Trailing backslashes are trimmed from the disc. A quoted argument ending in \"
                // would otherwise escape its closing quote.
                string args = (payload.MusicArgs ?? "\"{disc}\" \"{wav}\"")
                    .Replace("{disc}", disc.TrimEnd(new[] { '\\' })).Replace("{wav}", wav);
                string output, errors;
                using (var p = Process.Start(new ProcessStartInfo(tool, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(tool),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    EnvironmentVariables = { ["CHILI_UNATTENDED"] = "1" }
                }))
                {
                    // Both pipes are read asynchronously before the wait. A tool that fills one
                    // pipe would otherwise block until the 15 s limit.
                    var o = p.StandardOutput.ReadToEndAsync();
                    var e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                        Log.Line("music: the export took more than 15 s and was stopped");
                        return null;
                    }
                    output = o.Result;
                    errors = e.Result;
                    if (p.ExitCode != 0)
                    {
                        Log.Line("music: the export failed (exit " + p.ExitCode + "): " + (errors ?? "").Trim());
                        return null;
                    }
                }
                long loopStart, loopEnd, frames;
                if (!TrackFile.ParseResult(output, out loopStart, out loopEnd, out frames))
                {
                    Log.Line("music: the export said no 'ok' line: " + (output ?? "").Trim());
                    return null;
                }
                var track = TrackFile.ReadWav(File.ReadAllBytes(wav));
                track.LoopStart = loopStart;
                track.LoopEnd = loopEnd;
                // The track must be longer than one 50 ms buffer, which is Rate / 20 frames. At
                // 44,100 Hz that is 2,205 frames.
                if (track.Frames < track.Rate / 20) { Log.Line("music: the track is too short"); return null; }
                Log.Line(string.Format(CultureInfo.InvariantCulture,
                         "music: exported in {0:0.00} s, {1} channels, {2} Hz, {3:N0} frames, loop {4}",
                         watch.Elapsed.TotalSeconds, track.Channels, track.Rate, track.Frames,
                         loopEnd > loopStart ? loopStart + "-" + loopEnd : "none (crossfade)"));
                return track;
            }
            catch (Exception ex) { Log.Line("music: " + ex.Message); return null; }
            finally
            {
                // The WAV file and the tool's side files are removed on every path, failures
                // included.
                foreach (string f in new[] { wav, Path.ChangeExtension(wav, ".loop.txt"), wav + ".part" })
                {
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
                }
            }
        }

        // The setup part's files, in place in %TEMP%, where the music tool expects
        // them; extracted once.
        static readonly object extractGate = new object();  // one payload, extracted once
        static string extracted;
        static string ExtractSetupPart(Payload payload)
        {
            lock (extractGate)
            {
                string root = Path.Combine(Env.Temp, "setup");
                // Extraction happens once per process. Later calls only resolve the tool's path
                // under the same root.
                if (extracted == null)
                {
                    Directory.CreateDirectory(root);
                    // a payload of its own, so its cache is not the caller's
                    var own = Payload.Open(payload.Source);
                    foreach (var f in own.Part("setup"))
                    {
                        string to = Path.Combine(root, f.Path.Substring("setup/".Length).Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.WriteAllBytes(to, own.Read(f));
                    }
                    own.Forget();
                    extracted = root;
                }
                // The tool may be named with or without its "setup/" prefix.
                string rel = payload.MusicTool.Substring(payload.MusicTool.StartsWith("setup/") ? 6 : 0).Replace('/', Path.DirectorySeparatorChar);
                string path = Path.Combine(root, rel);
                if (!File.Exists(path)) { Log.Line("music: the tool " + payload.MusicTool + " is not in the payload"); return null; }
                return path;
            }
        }
    }
}
