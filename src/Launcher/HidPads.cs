/*
 * Reads PlayStation-vendor HID pads through Windows raw input. Attach registers a window for
 * joystick and game pad input. Scan lists HID devices and opens those that pass Open's filters,
 * keeping each device's preparsed report description and axis ranges in a map keyed by raw input
 * handle. Input turns each WM_INPUT message into a pad state for a PadChooser. It uses Parse when
 * the device has preparsed data and PsPad.Decode on the raw bytes when it does not. Scan closes
 * devices that are no longer listed, and while none is open, Read rescans at most every two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ChiliLauncher {
  // Controllers that XInput cannot see: PlayStation pads, read through raw input and the
  // HID parser. Xbox controllers are left to XInput.
  public sealed class HidPads {
    // The window messages raw input is delivered in.
    public const int WmInput = 0x00FF;
    public const int WmInputDeviceChange = 0x00FE;

    const uint RimTypeHid = 2;
    const uint RidInput = 0x10000003;
    const uint RidiName = 0x20000007;
    const uint RidiInfo = 0x2000000B;
    const uint RidiPreparsed = 0x20000005;
    /// <summary>
    /// Asks Windows to send WmInputDeviceChange to the target window when a registered device
    /// arrives or leaves.
    /// </summary>
    const uint RidevDevNotify = 0x00002000;
    const int HidpInput = 0;
    /// <summary>
    /// HidP calls return this status on success, and every check here compares against it exactly.
    /// </summary>
    const int HidpSuccess = 0x00110000;
    const ushort DesktopPage = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    struct RawInputDevice {
      public ushort UsagePage;
      public ushort Usage;
      public uint Flags;
      public IntPtr Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RawInputDeviceList {
      public IntPtr Device;
      public uint Type;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetRawInputDeviceList([In, Out] RawInputDeviceList[] list, ref uint count, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", SetLastError = true)]
    static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);
    [DllImport("hid.dll")]
    static extern int HidP_GetCaps(IntPtr preparsed, IntPtr caps);
    [DllImport("hid.dll")]
    static extern int HidP_GetValueCaps(int reportType, IntPtr caps, ref ushort count, IntPtr preparsed);
    [DllImport("hid.dll")]
    static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort collection, [In, Out] ushort[] usages, ref uint count, IntPtr preparsed, IntPtr report, uint reportLength);
    [DllImport("hid.dll")]
    static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort collection, ushort usage, out uint value, IntPtr preparsed, IntPtr report, uint reportLength);

    // A device that is open for raw input: its report format as the driver describes it.
    sealed class Device {
      public IntPtr Handle;        // the raw input device handle
      /// <summary>
      /// Allocated in Open and freed only by Close. It is zero when it could not be read, which
      /// sends this device's reports to the byte-layout decoder.
      /// </summary>
      public IntPtr Preparsed;
      public ushort Pid;
      public string Path;
      /// <summary>
      /// Filled by ReadRanges; an axis missing here is scaled as if its range were 0 to 255.
      /// </summary>
      public readonly Dictionary<ushort, KeyValuePair<int, int>> Ranges =
        new Dictionary<ushort, KeyValuePair<int, int>>();   // axis usage -> min, max
    }
    /// <summary>
    /// Holds only devices that Open accepted, so Input drops reports from any other handle.
    /// </summary>
    readonly Dictionary<IntPtr, Device> devices = new Dictionary<IntPtr, Device>();
    readonly PadChooser chooser = new PadChooser();
    /// <summary>
    /// Stamps each report given to the chooser, in seconds since this object was made.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Measured on the caller's clock passed to Read; while no device is open, Read does not scan
    /// before this time.
    /// </summary>
    double nextScan;
    IntPtr window;

    // What the last scan found, and why each device was or was not read.
    public readonly List<string> Seen = new List<string>();

    public bool Attached { get { return window != IntPtr.Zero; } }

    /// <summary>
    /// Registers hwnd for the Generic Desktop joystick (0x04) and game pad (0x05) usages. A failed
    /// or throwing registration leaves Attached false, but the scan still runs so Seen is filled.
    /// </summary>
    public void Attach(IntPtr hwnd) {
      try {
        var devs = new RawInputDevice[] {
          new RawInputDevice { UsagePage = DesktopPage, Usage = 0x04, Flags = RidevDevNotify, Target = hwnd },
          new RawInputDevice { UsagePage = DesktopPage, Usage = 0x05, Flags = RidevDevNotify, Target = hwnd },
        };
        if (RegisterRawInputDevices(devs, (uint)devs.Length, (uint)Marshal.SizeOf(typeof(RawInputDevice))))
          window = hwnd;
      } catch { }
      Scan();
    }

    // With no buffer the call gives the size needed; an error is uint.MaxValue.
    static uint Info(IntPtr device, uint command, IntPtr data, uint size) {
      uint s = size;
      uint r = GetRawInputDeviceInfo(device, command, data, ref s);
      // A zero size is returned as 0, the same as an error, and each caller treats 0 as failure.
      return r == uint.MaxValue ? 0 : (data == IntPtr.Zero ? s : r);
    }

    public void Scan() {
      try {
        uint count = 0, entry = (uint)Marshal.SizeOf(typeof(RawInputDeviceList));
        // The call without an array only writes the count. The second call fills the array and may
        // report fewer entries if devices left in between, so the array is shrunk to match.
        GetRawInputDeviceList(null, ref count, entry);
        var list = new RawInputDeviceList[count];
        if (count > 0) {
          uint n = GetRawInputDeviceList(list, ref count, entry);
          if (n == uint.MaxValue) return;
          if (n < list.Length) Array.Resize(ref list, (int)n);
        }
        var present = new HashSet<IntPtr>();
        // Seen is rebuilt on each scan: kept devices are listed here, and newly opened or rejected
        // ones are listed by Open.
        Seen.Clear();
        foreach (var d in list) {
          if (d.Type != RimTypeHid) continue;
          present.Add(d.Device);
          if (devices.ContainsKey(d.Device)) { Seen.Add(devices[d.Device].Path + " (kept)"); continue; }
          var opened = Open(d.Device);
          // A rejected device is not stored, so Open tries it again on the next scan.
          if (opened != null) devices[d.Device] = opened;
        }
        // A device that was unplugged.
        foreach (var h in new List<IntPtr>(devices.Keys))
          if (!present.Contains(h)) { Close(devices[h]); devices.Remove(h); chooser.Remove(h.ToInt64()); }
        if (devices.Count == 0) chooser.Clear();
      } catch { }
    }

    /// <summary>
    /// Accepts only HID devices on the joystick or game pad usage whose vendor is PsPad.Vendor,
    /// skipping XInput interfaces and the Microsoft vendor. Each outcome is written to Seen under a
    /// vendor:product label.
    /// </summary>
    Device Open(IntPtr handle) {
      IntPtr blob = IntPtr.Zero;
      try {
        // Name.
        uint size = Info(handle, RidiName, IntPtr.Zero, 0);
        // The name size is in characters, so once it is bounded the buffer gets two bytes per
        // character plus a terminator.
        if (size == 0 || size > 4096) return null;
        blob = Marshal.AllocHGlobal((int)size * 2 + 2);
        if (Info(handle, RidiName, blob, size) == 0) return null;
        string name = Marshal.PtrToStringUni(blob) ?? "";
        // blob is zeroed after each manual free so that the finally block frees only a buffer
        // still held at an early return.
        Marshal.FreeHGlobal(blob); blob = IntPtr.Zero;
        // Device info: type, vendor, product and usage.
        blob = Marshal.AllocHGlobal(32);
        // The structure's first field is its own size, which must be set before the call.
        Marshal.WriteInt32(blob, 0, 32);
        if (Info(handle, RidiInfo, blob, 32) == 0) return null;
        if (Marshal.ReadInt32(blob, 4) != RimTypeHid) return null;
        uint vendor = (uint)Marshal.ReadInt32(blob, 8), product = (uint)Marshal.ReadInt32(blob, 12);
        ushort usagePage = (ushort)Marshal.ReadInt16(blob, 20), usage = (ushort)Marshal.ReadInt16(blob, 22);
        Marshal.FreeHGlobal(blob); blob = IntPtr.Zero;
        var device = new Device { Handle = handle, Pid = (ushort)product, Path = name };
        string label = vendor.ToString("X4") + ":" + product.ToString("X4") + " " + name;
        if (usagePage != DesktopPage || (usage != 0x04 && usage != 0x05)) {
          Seen.Add(label + " (usage " + usagePage.ToString("X") + "/" + usage.ToString("X") + ": not a game controller)");
          return null;
        }
        // A name containing IG_ is an interface XInput already reads, so skipping it keeps one pad
        // from being read twice.
        if (name.IndexOf("IG_", StringComparison.OrdinalIgnoreCase) >= 0) {
          Seen.Add(label + " (XInput reports it)");
          return null;
        }
        if (vendor == PsPad.MicrosoftVendor) {
          Seen.Add(label + " (an Xbox controller: read through XInput)");
          return null;
        }
        if (vendor != PsPad.Vendor) {
          Seen.Add(label + " (neither an Xbox nor a PlayStation controller: not read)");
          return null;
        }
        // The report format: read while the device is open, kept for as long as it is.
        uint psize = Info(handle, RidiPreparsed, IntPtr.Zero, 0);
        // A size of zero, or of one megabyte or more, is not fetched.
        if (psize > 0 && psize < (1 << 20)) {
          device.Preparsed = Marshal.AllocHGlobal((int)psize);
          // A failed fetch frees the buffer and leaves Preparsed zero, but the device is still
          // returned and later read by its byte layout.
          if (Info(handle, RidiPreparsed, device.Preparsed, psize) == 0) { Marshal.FreeHGlobal(device.Preparsed); device.Preparsed = IntPtr.Zero; }
        }
        if (device.Preparsed != IntPtr.Zero) ReadRanges(device);
        Seen.Add(label + " (PlayStation controller" + (PsPad.IsKnown(device.Pid) ? "" : ", a product not known here") + (device.Preparsed == IntPtr.Zero ? ", read by byte layout" : "") + ")");
        return device;
      } catch { return null; }
      finally { if (blob != IntPtr.Zero) Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// Frees only the preparsed buffer and zeroes it, so a second Close does nothing.
    /// </summary>
    static void Close(Device d) {
      if (d.Preparsed != IntPtr.Zero) { Marshal.FreeHGlobal(d.Preparsed); d.Preparsed = IntPtr.Zero; }
    }

    // The value range of each axis: HidP_GetUsageValue returns the report's own number,
    // which for an analogue axis is not 0 to 255 except by luck.
    static void ReadRanges(Device d) {
      IntPtr caps = Marshal.AllocHGlobal(64);
      IntPtr list = IntPtr.Zero;
      try {
        if (HidP_GetCaps(d.Preparsed, caps) != HidpSuccess) return;
        ushort count = (ushort)Marshal.ReadInt16(caps, 48);    // NumberInputValueCaps
        // HidP_GetValueCaps may lower count to the number of caps it wrote, and the loop uses that
        // lowered value.
        if (count == 0 || count > 256) return;
        list = Marshal.AllocHGlobal(HIDP_VALUE_CAPS_SIZE * count);
        if (HidP_GetValueCaps(HidpInput, list, ref count, d.Preparsed) != HidpSuccess) return;
        for (int i = 0; i < count; i++) {
          IntPtr c = new IntPtr(list.ToInt64() + HIDP_VALUE_CAPS_SIZE * i);
          ushort page = (ushort)Marshal.ReadInt16(c, 0);
          if (page != DesktopPage) continue;
          ushort usage = (ushort)Marshal.ReadInt16(c, 56);
          // When byte 12 is set, the cap covers the usages from the value at offset 56 to the one
          // at 58. Otherwise it covers only the usage at 56.
          ushort last = Marshal.ReadByte(c, 12) != 0 ? (ushort)Marshal.ReadInt16(c, 58) : usage;
          int min = Marshal.ReadInt32(c, 40), max = Marshal.ReadInt32(c, 44);
          // A cap for 0x30 to 0x35 with limits 0 and 255 stores six entries, and one cap never
          // fills more than 16.
          for (ushort u = usage; u <= last && u < usage + 16; u++) d.Ranges[u] = new KeyValuePair<int, int>(min, max);
        }
      } catch { }
      finally { Marshal.FreeHGlobal(caps); if (list != IntPtr.Zero) Marshal.FreeHGlobal(list); }
    }

    const int HIDP_VALUE_CAPS_SIZE = 72;   // the size of HIDP_VALUE_CAPS

    /// <summary>
    /// Falls back to 0 and 255 when ReadRanges recorded no range for the usage. It returns false,
    /// with value 0, when the usage cannot be read from the report.
    /// </summary>
    static bool Value(Device d, ushort usage, IntPtr report, uint length, out int value, out int min, out int max) {
      value = 0; min = 0; max = 255;
      KeyValuePair<int, int> r;
      if (d.Ranges.TryGetValue(usage, out r)) { min = r.Key; max = r.Value; }
      uint v;
      if (HidP_GetUsageValue(HidpInput, DesktopPage, 0, usage, out v, d.Preparsed, report, length) != HidpSuccess) return false;
      value = (int)v;
      return true;
    }

    // An analogue axis as the 0..255 the game is given, whatever range it is on this device.
    static byte Scale(int value, int min, int max) {
      // An empty or reversed range is replaced by 0..255. With min 0, max 65535 and value 32768, t
      // is about 0.500008 and the result is 128. Values outside the range clamp to 0 or 255.
      if (max <= min) { min = 0; max = 255; }
      double t = (value - min) / (double)(max - min);
      return (byte)Math.Max(0, Math.Min(255, Math.Round(t * 255.0)));
    }

    static bool Parse(Device d, IntPtr report, uint length, out PsPad.Raw raw) {
      raw = PsPad.AtRest();
      // Returning false here makes Input fall back to decoding the raw bytes.
      if (d.Preparsed == IntPtr.Zero) return false;
      var buttons = new ushort[32];
      uint n = (uint)buttons.Length;
      // Usage page 0x09 is the button page, and n comes back as the number of pressed buttons.
      if (HidP_GetUsages(HidpInput, 0x09, 0, buttons, ref n, d.Preparsed, report, length) != HidpSuccess) return false;
      // Button usage k sets bit k-1, so buttons 1 and 3 pressed give 0b101, and usages above 14
      // are dropped.
      for (int i = 0; i < n && i < buttons.Length; i++)
        if (buttons[i] >= 1 && buttons[i] <= 14) raw.Buttons |= (ushort)(1 << (buttons[i] - 1));
      int v, lo, hi;
      // An axis the report lacks keeps its AtRest value.
      if (Value(d, 0x30, report, length, out v, out lo, out hi)) raw.LX = Scale(v, lo, hi);
      if (Value(d, 0x31, report, length, out v, out lo, out hi)) raw.LY = Scale(v, lo, hi);
      // The Z and Rz usages feed the right stick, and Rx and Ry below feed the two triggers.
      if (Value(d, 0x32, report, length, out v, out lo, out hi)) raw.RX = Scale(v, lo, hi);
      if (Value(d, 0x35, report, length, out v, out lo, out hi)) raw.RY = Scale(v, lo, hi);
      if (Value(d, 0x33, report, length, out v, out lo, out hi)) raw.L2 = Scale(v, lo, hi);
      if (Value(d, 0x34, report, length, out v, out lo, out hi)) raw.R2 = Scale(v, lo, hi);
      // The hat is taken relative to its minimum. With range 0..7, a value of 2 gives 2, while a
      // value outside the range, or eight or more steps above the minimum, gives 8.
      if (Value(d, 0x39, report, length, out v, out lo, out hi)) raw.Hat = (v >= lo && v <= hi && v - lo < 8) ? v - lo : 8;
      return true;
    }

    /// <summary>
    /// Copies the RAWINPUT block for one WM_INPUT message, checks that it is HID input from an open
    /// device, and passes its last report to the chooser.
    /// </summary>
    public void Input(IntPtr rawInput) {
      IntPtr data = IntPtr.Zero;
      try {
        // The header holds two 4-byte fields, then a device handle and a wParam, which makes 16
        // bytes on 32-bit and 24 on 64-bit. The handle sits at offset 8.
        uint header = (uint)(8 + 2 * IntPtr.Size);
        uint size = 0;
        GetRawInputData(rawInput, RidInput, IntPtr.Zero, ref size, header);
        // The block must hold at least the header plus the report size and count fields that
        // follow it.
        if (size < header + 8 || size > 65536) return;
        data = Marshal.AllocHGlobal((int)size);
        // The copy must return exactly the size asked for, or the message is dropped.
        if (GetRawInputData(rawInput, RidInput, data, ref size, header) != size) return;
        // Only HID devices: keyboards and mice are not read here.
        if (Marshal.ReadInt32(data, 0) != RimTypeHid) return;
        IntPtr handle = Marshal.ReadIntPtr(data, 8);
        Device device;
        if (!devices.TryGetValue(handle, out device)) return;
        int reportSize = Marshal.ReadInt32(data, (int)header);
        int count = Marshal.ReadInt32(data, (int)header + 4);
        // Count reports of reportSize bytes follow those two fields, and the bound is computed in
        // ulong so that a large product cannot wrap.
        if (reportSize <= 0 || count <= 0 || header + 8 + (ulong)reportSize * (ulong)count > size) return;
        // Only the newest report is read: on 64-bit, with reportSize 64 and count 2, it starts at
        // 24 + 8 + 64 = 96.
        IntPtr report = new IntPtr(data.ToInt64() + header + 8 + reportSize * (count - 1));
        PsPad.Raw raw;
        if (!Parse(device, report, (uint)reportSize, out raw)) {
          // No report format: take the report at its known layout instead.
          var bytes = new byte[reportSize];
          Marshal.Copy(report, bytes, 0, reportSize);
          // PsPad.Decode reads the bytes by the product id, and a false result drops the report.
          if (!PsPad.Decode(device.Pid, bytes, 0, reportSize, out raw)) return;
        }
        // Reports are keyed by the handle as a number and timed on this object's clock, not the
        // caller's.
        chooser.Report(handle.ToInt64(), PsPad.ToState(raw, device.Pid, 0), clock.Elapsed.TotalSeconds);
      } catch { }
      finally { if (data != IntPtr.Zero) Marshal.FreeHGlobal(data); }
    }

    // The controller in charge now, switching to a pad that has just been used.
    public PadState Read(double now, bool front) {
      if (devices.Count == 0) {
        // Once any device is open, Read does not scan, and removals are then noticed only by Scan
        // or Rescan.
        if (now >= nextScan) { nextScan = now + 2; Scan(); }   // occasionally, for a plug-in missed
        if (devices.Count == 0) return default(PadState);
      }
      // When front is false, the chooser's Rest is called before its current state is returned.
      if (!front) chooser.Rest();
      return chooser.Current;
    }

    public void Rest() {
      chooser.Rest();
    }

    public void Rescan() {
      // Clearing the wait lets the next Read with no devices scan at once, after this immediate
      // scan.
      nextScan = 0;
      Scan();
    }
  }
}
