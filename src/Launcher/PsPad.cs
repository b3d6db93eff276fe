using System;

namespace ChiliLauncher {
    // Sony pads read from raw HID reports, which XInput never sees.
    public static class PsPad {

        public const ushort Vendor = 0x054C;

        // Microsoft's vendor ID.
        public const ushort MicrosoftVendor = 0x045E;

        public static bool IsDualSense(ushort pid) { return pid == 0x0CE6 || pid == 0x0DF2; }

        // DualShock 4 models and the DualSense.
        public static bool IsKnown(ushort pid) {
            switch (pid) {
            case 0x05C4: case 0x09CC: case 0x0BA0:
                return true;
            }
            return IsDualSense(pid);
        }

        // One decoded report: d-pad hat, sticks, triggers 0..255, buttons.
        public struct Raw {
            public int Hat;              // 0-7 clockwise from north, 8 centred
            public byte LX, LY, RX, RY;  // 0..255, 128 centred
            public byte L2, R2;          // 0..255
            public uint Buttons;         // bit i = button i+1
        }

        // Sticks centred, hat released, nothing pressed.
        public static Raw AtRest() {
            return new Raw { Hat = 8, LX = 128, LY = 128, RX = 128, RY = 128 };
        }

        // Buttons in bit order: square, cross, circle, triangle, L1, R1, L2, R2,
        // share, options, L3, R3, PS.  The report layouts differ only in where the
        // sticks, triggers and button bytes sit.

        public static bool Decode(ushort pid, byte[] report, int offset, int length, out Raw raw) {
            raw = AtRest();
            if (report == null || offset < 0 || length < 10 || offset + length > report.Length) return false;

            byte id = report[offset];
            int b;
            bool usb = false;
            // The payload start depends on the report ID. The full layout, with triggers right
            // after the sticks and buttons at b+7, applies to 0x31 and to 0x01 only from a
            // DualSense at least 64 bytes long. Every other accepted report uses the short layout.
            if (id == 0x01)              { b = offset + 1; usb = IsDualSense(pid) && length >= 64; }
            else if (id == 0x11)         { b = offset + 3; }
            else if (id == 0x31)         { b = offset + 2; usb = true; }
            else return false;

            int bb = usb ? b + 7 : b + 4;
            if (usb) {
                // Bounds before any read: the full layout reads through bb+2 and the short one
                // through b+8, its triggers, which sit past its button bytes. For id 0x01 with the
                // short layout, b+8 < offset+length needs length ≥ 10, the minimum checked above.
                if (bb + 2 >= offset + length) return false;
            } else if (b + 8 >= offset + length) return false;

            raw.LX = report[b]; raw.LY = report[b + 1]; raw.RX = report[b + 2]; raw.RY = report[b + 3];
            if (usb) { raw.L2 = report[b + 4]; raw.R2 = report[b + 5]; }
            else     { raw.L2 = report[b + 7]; raw.R2 = report[b + 8]; }

            int h = report[bb] & 0x0F;
            raw.Hat = h > 8 ? 8 : h;
            // High nibble of the first button byte gives bits 0-3, the whole next byte gives bits
            // 4-11, and the low two bits of the third give bits 12-13.
            raw.Buttons = ((uint)(report[bb] >> 4 & 0x0F)) |
                          ((uint)report[bb + 1] << 4) |
                          (((uint)report[bb + 2] & 0x03) << 12);
            return true;
        }

        private static short Axis(byte value, bool flip) {
            // Scales 0..255 to the short range: 0 gives -33024, clamped to -32768; 128 gives 0;
            // 255 gives 32766. Flip negates before clamping, so 0 flipped gives 32767.
            int s = (value - 128) * 258;
            if (flip) s = -s;
            if (s < -32768) s = -32768;
            if (s > 32767) s = 32767;
            return (short)s;
        }

        // Into XInput bits and magnitudes, so everything above reads one shape.
        // Triangle maps to XInput Y.
        public static PadState ToState(Raw raw, ushort pid, int index = 0) {
            ushort xb = 0;
            uint b = raw.Buttons;
            // Bits 6 and 7 feed the triggers below, and bit 12 (PS) has no XInput bit here, so it
            // is dropped.
            if ((b & (1u << 0)) != 0) xb |= PadButtons.PadX;
            if ((b & (1u << 1)) != 0) xb |= PadButtons.PadA;
            if ((b & (1u << 2)) != 0) xb |= PadButtons.PadB;
            if ((b & (1u << 3)) != 0) xb |= PadButtons.PadY;
            if ((b & (1u << 4)) != 0) xb |= PadButtons.PadLB;
            if ((b & (1u << 5)) != 0) xb |= PadButtons.PadRB;
            if ((b & (1u << 8)) != 0) xb |= PadButtons.PadBack;
            if ((b & (1u << 9)) != 0) xb |= PadButtons.PadStart;
            if ((b & (1u << 10)) != 0) xb |= PadButtons.PadLS;
            if ((b & (1u << 11)) != 0) xb |= PadButtons.PadRS;
            switch (raw.Hat) {
            case 0: xb |= PadButtons.PadUp; break;               // N
            case 1: xb |= PadButtons.PadUp | PadButtons.PadRight; break;               // NE
            case 2: xb |= PadButtons.PadRight; break;               // E
            case 3: xb |= PadButtons.PadDown | PadButtons.PadRight; break;               // SE
            case 4: xb |= PadButtons.PadDown; break;               // S
            case 5: xb |= PadButtons.PadDown | PadButtons.PadLeft; break;               // SW
            case 6: xb |= PadButtons.PadLeft; break;               // W
            case 7: xb |= PadButtons.PadUp | PadButtons.PadLeft; break;               // NW
            }

            byte lt = raw.L2, rt = raw.R2;
            // A pressed L2/R2 bit with an analog reading of 0 counts as fully pulled, so it still
            // passes the trigger threshold in Moves.
            if ((b & (1u << 6)) != 0 && lt == 0) lt = 255;
            if ((b & (1u << 7)) != 0 && rt == 0) rt = 255;

            return new PadState {
                Connected = true, Kind = PadKind.PlayStation, Index = index, Pid = pid,
                Buttons = xb, LT = lt, RT = rt,
                LX = Axis(raw.LX, false), LY = Axis(raw.LY, true),
                RX = Axis(raw.RX, false), RY = Axis(raw.RY, true),
            };
        }
    }

    // One owner for the stick, shared by the Xbox poll and the Sony stream.
    public sealed class PadArbiter {

        public const double Rest = 0.25;

        public static bool Moves(PadState s) {
            // Thresholds keep stick drift and a light trigger rest from counting: triggers over 40
            // of 255, sticks beyond 12000 of 32767. A disconnected pad never moves.
            return s.Connected && (s.Buttons != 0 || s.LT > 40 || s.RT > 40 ||
                Math.Abs(s.LX) > 12000 || Math.Abs(s.LY) > 12000 ||
                Math.Abs(s.RX) > 12000 || Math.Abs(s.RY) > 12000);
        }

        // -1 until a pad is chosen; the other pad takes over only once the active
        // one has rested for Rest seconds.
        private int active = -1;
        private readonly double[] moved = { double.NegativeInfinity, double.NegativeInfinity };

        public PadState Choose(PadState xbox, PadState playStation, double now) {
            var pads = new[] { xbox, playStation };
            // Timestamps are updated first, so an active pad moving in this call resets its own
            // rest time and cannot be taken over.
            for (int i = 0; i < 2; i++) if (Moves(pads[i])) moved[i] = now;

            if (active >= 0 && !pads[active].Connected) active = -1;
            if (active < 0) {
                // On a fresh choice Sony wins only when it alone moves. If neither is connected,
                // active stays -1 and an empty state is returned.
                if (Moves(playStation) && !Moves(xbox)) active = 1;
                else if (xbox.Connected) active = 0;
                else if (playStation.Connected) active = 1;
            } else {
                int other = 1 - active;
                // Example: Xbox active, last moved at 10.0. Sony movement at 10.2 changes nothing;
                // at 10.3 Sony takes over.
                if (Moves(pads[other]) && now - moved[active] >= Rest) active = other;
            }

            return active >= 0 ? pads[active] : new PadState();
        }
    }

    // Any number of pads: a moving pad takes over once the listened one has
    // rested for PadArbiter.Rest seconds.
    public sealed class PadChooser {
        private sealed class Entry { public PadState State; public double Moved = double.NegativeInfinity; }
        private readonly System.Collections.Generic.Dictionary<long, Entry> pads =
            new System.Collections.Generic.Dictionary<long, Entry>();
        private long listened;
        private bool any;

        public int Count { get { return pads.Count; } }

        public void Report(long id, PadState state, double now) {
            Entry e;
            if (!pads.TryGetValue(id, out e)) pads[id] = e = new Entry();
            e.State = state;
            bool moves = PadArbiter.Moves(state);
            if (moves) e.Moved = now;
            if (!any) { listened = id; any = true; return; }
            // pads[listened] exists whenever any is true; Remove and Clear keep that.
            if (id != listened && moves && now - pads[listened].Moved >= PadArbiter.Rest) listened = id;
        }

        public void Remove(long id) {
            pads.Remove(id);
            if (!any || id != listened) return;
            any = false;
            double newest = double.NegativeInfinity;
            // The first remaining entry is taken unconditionally, so one is chosen even if none
            // ever moved. Ties keep the earlier entry. If no pads remain, any stays false.
            foreach (var p in pads) if (!any || p.Value.Moved > newest) { listened = p.Key; newest = p.Value.Moved; any = true; }
        }

        // Forget every pad.
        public void Clear() { pads.Clear(); any = false; }

        // Put every pad at rest, keeping only its product ID.
        public void Rest() {
            // Every state becomes a PlayStation pad at index 0, whatever it was before. Moved
            // times are kept.
            foreach (var e in pads.Values) e.State = PsPad.ToState(PsPad.AtRest(), e.State.Pid);
        }

        public PadState Current { get { return any ? pads[listened].State : new PadState(); } }
    }
}
