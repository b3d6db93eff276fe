using System;

namespace ChiliSetup
{
    // 16-bit PCM gain for the music: a fade, the ducking behind another window and
    // the user's volume, all under one lock. Each level steps towards its target
    // sample by sample.
    public sealed class Gain
    {
        readonly object gate = new object();
        public double Fade = 0;        // fraction of full scale, the music
        public double Target = 0;
        public double PerSecond = 1;
        /// <summary>
        /// Squared when applied, so 60 gives a level of 0.36.
        /// </summary>
        public int Volume = 60;         // the user's, 0 - 100, squared when applied
        public bool Muted;

        public double Duck = 1;        // the ducking behind another window, multiplied in
        public double DuckTarget = 1;
        public double DuckPerSecond = 1;

        // The target and the rate to it change together, under the lock.
        public void FadeTo(double target, double seconds)
        {
            lock (gate)
            {
                Target = target;
                // The rate is set from the current distance, so the fade arrives in the given
                // time. For example, 0.8 to 0 in 0.3 s is about 2.67 per second. Zero seconds, or
                // no distance, gives 1e9, which arrives within one frame.
                PerSecond = seconds <= 0 ? 1e9 : Math.Abs(target - Fade) / seconds;
                if (PerSecond == 0) PerSecond = 1e9;
            }
        }
        public void DuckTo(double target, double seconds)
        {
            lock (gate)
            {
                DuckTarget = target;
                DuckPerSecond = seconds <= 0 ? 1e9 : Math.Abs(target - Duck) / seconds;
                if (DuckPerSecond == 0) DuckPerSecond = 1e9;
            }
        }

        public void Apply(short[] buffer, int frames, int channels, int rate)
        {
            // the levels under the one lock, with their steps per frame
            double fade, target, fadeStep, duck, duckTarget, duckStep;
            int user;
            // Levels are copied under the lock and stepped on local copies, so the lock is not
            // held during the sample loop. Fade and Duck are written back at the end.
            lock (gate)
            {
                fade = Fade; target = Target; fadeStep = PerSecond / rate;
                duck = Duck; duckTarget = DuckTarget; duckStep = DuckPerSecond / rate;
                // Muted drops the user's level to 0 whatever the fade is.
                user = Muted ? 0 : Volume;
            }
            double volume = user / 100.0;
            volume *= volume;

            for (int frame = 0; frame < frames; frame++)
            {
                if (fade < target) fade = Math.Min(target, fade + fadeStep);
                else if (fade > target) fade = Math.Max(target, fade - fadeStep);
                if (duck < duckTarget) duck = Math.Min(duckTarget, duck + duckStep);
                else if (duck > duckTarget) duck = Math.Max(duckTarget, duck - duckStep);

                double level = volume * fade * duck;
                for (int n = 0; n < channels; n++)
                {
                    int k = frame * channels + n;
                    double sample = buffer[k] * level;
                    // The value is clamped to the 16-bit range before the cast, so a level above 1
                    // saturates instead of wrapping.
                    buffer[k] = (short)(sample > 32767 ? 32767 : sample < -32768 ? -32768 : Math.Round(sample));
                }
            }

            lock (gate) { Fade = fade; Duck = duck; }
        }
    }
}
