/*
 * Start sets the Gain to fade in from silence, then either runs FeedNothing, which mixes and
 * discards the track with no device, or opens waveOut in event mode, prepares unmanaged headers
 * and data blocks, and starts Feed. Feed and the device share each header's Flags word: the device
 * sets WHDR_DONE when it hands a buffer back and signals wake, and Feed refills only buffers
 * marked that way, through Looper and Gain, before writing them again. Dispose stops the thread,
 * resets and closes the device and frees the memory, so a Player is started once and disposed
 * once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ChiliSetup
{
    // Plays a looping track through waveOut: eight buffers of 50 ms each, filled
    // again on a thread of its own whenever the device hands one back.
    public sealed class Player : IDisposable
    {
        const uint WaveMapper = 0xFFFFFFFF;     // WAVE_MAPPER
        const uint CallbackEvent = 0x50000;     // CALLBACK_EVENT
        const uint Done = 1;                    // WHDR_DONE
        const int Buffers = 8;

        readonly Track track;
        readonly Looper looper;
        IntPtr device;
        Thread feeder;
        /// <summary>
        /// Set only by Dispose and read by the feeder thread on every pass; volatile keeps that
        /// read fresh.
        /// </summary>
        volatile bool stop;
        int frames;
        /// <summary>
        /// Set when the device will not open, a write fails or the feeder throws; Music.Playing
        /// reads it.
        /// </summary>
        public bool Failed;

        // No device: the track is mixed and thrown away, NullSpeed buffers at a time.
        public static bool NullAudio;
        /// <summary>
        /// The number of buffers mixed per 50 ms wait, so 10 runs the track at about ten times real
        /// speed.
        /// </summary>
        public static int NullSpeed = 10;

        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr device, uint id, ref WaveFormat format,
                                      IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")]
        static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern int waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")]
        static extern int waveOutReset(IntPtr device);
        [DllImport("winmm.dll")]
        static extern int waveOutClose(IntPtr device);

        public int Wraps { get { return looper.Wraps; } }

        public readonly Gain Gain = new Gain();
        readonly IntPtr[] headers = new IntPtr[Buffers];
        readonly IntPtr[] data = new IntPtr[Buffers];
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Flags is read and written in place in unmanaged memory, where the device also changes
        /// it, so its offset comes from the struct layout; renaming the field breaks this lookup.
        /// </summary>
        readonly int headerSize = Marshal.SizeOf(typeof(WaveHeader));
        readonly int flagsAt = (int)Marshal.OffsetOf(typeof(WaveHeader), "Flags");

        public Player(Track t)
        {
            track = t;
            looper = new Looper(t);
        }

        public bool Start(int volume, bool muted, double fadeInSeconds)
        {
            Gain.Volume = volume;
            Gain.Muted = muted;
            Gain.Fade = 0;
            Gain.FadeTo(1, fadeInSeconds);
            // Each buffer holds 50 ms, so at 44,100 Hz that is 2,205 frames.
            frames = track.Rate / 20;
            if (NullAudio)
            {
                feeder = new Thread(FeedNothing) { IsBackground = true, Name = "music (no device)" };
                feeder.Start();
                return true;
            }

            var format = new WaveFormat
            {
                Tag = 1, Channels = (ushort)track.Channels, Rate = track.Rate, Bits = 16,
                Align = (ushort)(track.Channels * 2), BytesPerSecond = track.Rate * track.Channels * 2
            };
            // The event handle lets the device signal wake each time it finishes a buffer.
            int result = waveOutOpen(out device, WaveMapper, ref format,
                                     wake.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
            if (result != 0)
            {
                Log.Line("music: waveOutOpen failed (" + result + "), no sound");
                Failed = true;
                return false;
            }

            // Stereo 16-bit at 44,100 Hz gives 2,205 × 2 × 2 = 8,820 bytes per buffer.
            int bytes = frames * track.Channels * 2;
            for (int i = 0; i < Buffers; i++)
            {
                data[i] = Marshal.AllocHGlobal(bytes);
                headers[i] = Marshal.AllocHGlobal(headerSize);
                Marshal.StructureToPtr(new WaveHeader { Data = data[i], Length = (uint)bytes }, headers[i], false);
                waveOutPrepareHeader(device, headers[i], (uint)headerSize);
                // marked done, so the feeder fills every buffer first
                Marshal.WriteInt32(headers[i], flagsAt, Marshal.ReadInt32(headers[i], flagsAt) | (int)Done);
            }
            feeder = new Thread(Feed) { IsBackground = true, Name = "music", Priority = ThreadPriority.AboveNormal };
            feeder.Start();
            return true;
        }

        void FeedNothing()
        {
            var buffer = new short[frames * track.Channels];
            while (!stop)
            {
                for (int i = 0; i < NullSpeed && !stop; i++)
                {
                    looper.Fill(buffer, frames);
                    Gain.Apply(buffer, frames, track.Channels, track.Rate);
                }
                // Nothing signals wake here except Dispose, so the wait paces the loop at roughly
                // 50 ms.
                wake.WaitOne(50);
            }
        }

        void Feed()
        {
            var buffer = new short[frames * track.Channels];
            try
            {
                while (!stop)
                {
                    bool wrote = false;
                    for (int i = 0; i < Buffers && !stop; i++)
                    {
                        // A buffer without WHDR_DONE still belongs to the device and is skipped.
                        if ((Marshal.ReadInt32(headers[i], flagsAt) & Done) == 0) continue;
                        looper.Fill(buffer, frames);
                        Gain.Apply(buffer, frames, track.Channels, track.Rate);
                        Marshal.Copy(buffer, 0, data[i], buffer.Length);
                        // The flag is cleared before the write so that the next pass does not take
                        // this buffer before the device returns it.
                        Marshal.WriteInt32(headers[i], flagsAt, Marshal.ReadInt32(headers[i], flagsAt) & ~(int)Done);
                        int result = waveOutWrite(device, headers[i], (uint)headerSize);
                        if (result != 0)
                        {
                            Log.Line("music: waveOutWrite failed (" + result + "), stopped");
                            Failed = true;
                            return;
                        }
                        wrote = true;
                    }
                    // With every buffer queued, it waits for the device's signal, at most 100 ms.
                    if (!wrote) wake.WaitOne(100);
                }
            }
            catch (Exception e)
            {
                Failed = true;
                Log.Line("music: " + e.Message);
            }
        }

        public void Dispose()
        {
            stop = true;
            if (feeder != null)
            {
                wake.Set();
                // The join waits at most one second, and the event wakes a feeder blocked in
                // WaitOne.
                feeder.Join(1000);
            }
            if (device != IntPtr.Zero)
            {
                // Reset returns every queued buffer to the application, which unpreparing the
                // headers needs.
                waveOutReset(device);
                for (int i = 0; i < Buffers; i++)
                    if (headers[i] != IntPtr.Zero)
                        waveOutUnprepareHeader(device, headers[i], (uint)headerSize);
                waveOutClose(device);
                device = IntPtr.Zero;
            }
            for (int i = 0; i < Buffers; i++)
            {
                if (headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(headers[i]);
                if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]);
                headers[i] = data[i] = IntPtr.Zero;
            }
            wake.Dispose();
        }

        /// <summary>
        /// Laid out as WAVEFORMATEX, so field order matters for marshalling; Tag 1 is PCM and Extra
        /// stays zero.
        /// </summary>
        struct WaveFormat
        {
            public ushort Tag;
            public ushort Channels;
            public int Rate;
            public int BytesPerSecond;
            public ushort Align;
            public ushort Bits;
            public ushort Extra;
        }

        /// <summary>
        /// Laid out as WAVEHDR, whose field order the device relies on.
        /// </summary>
        struct WaveHeader
        {
            public IntPtr Data;
            public uint Length;
            public uint Recorded;
            public IntPtr User;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public IntPtr Reserved;
        }
    }
}
