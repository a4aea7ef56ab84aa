/*
 * Finds USB-attached disks and asks Windows to eject them. Disks walks every disk interface and
 * maps each disk number, read by Number through the interface path, to the USB ancestor that
 * RemovableUsb accepts; Scan joins the lettered volumes to those disks, one Drive per device.
 * Eject scans again first, so the request goes only to a drive that still matches the one picked.
 * The native structs must keep their field order and have Size set before each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DaltaTra;

static partial class UsbDrives {
  [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
  static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

  [DllImport("kernel32.dll")]
  static extern bool DeviceIoControl(SafeFileHandle file, uint code, nint input, uint length, out DeviceNumber output, uint size, out uint bytes, nint overlapped);

  [DllImport("setupapi.dll")]
  static extern nint SetupDiGetClassDevsW(ref Guid guid, nint enumerator, nint parent, uint flags);

  [DllImport("setupapi.dll")]
  static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid guid, uint index, ref InterfaceData face);

  [DllImport("setupapi.dll")]
  static extern bool SetupDiGetDeviceInterfaceDetailW(nint set, ref InterfaceData face, nint detail, uint size, out uint required, ref DeviceInfo info);

  [DllImport("setupapi.dll")]
  static extern bool SetupDiDestroyDeviceInfoList(nint set);

  [DllImport("cfgmgr32.dll")]
  static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);

  [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
  static extern uint CM_Get_Device_IDW(uint node, StringBuilder id, uint length, uint flags);

  [DllImport("cfgmgr32.dll")]
  static extern uint CM_Get_DevNode_Registry_PropertyW(uint node, uint property, out uint type, out uint value, ref uint length, uint flags);

  [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
  static extern uint CM_Request_Device_EjectW(uint node, out uint vetoType, StringBuilder vetoName, uint capacity, uint flags);

  internal static bool Eject(Drive selected) {
    // A drive that was swapped or relettered since the list was shown finds no match here, and
    // nothing is ejected; more than one match would make SingleOrDefault throw.
    var drive = Scan().SingleOrDefault(d => d.Instance == selected.Instance && d.Node == selected.Node && d.Letters == selected.Letters);
    if (drive == null) return false;
    var veto = new StringBuilder(512);
    // Success means the call returned 0; the veto details written into the 512-character buffer
    // are discarded.
    return CM_Request_Device_EjectW(drive.Node, out _, veto, (uint)veto.Capacity, 0) == 0;
  }

  /// <summary>
  /// Every lettered fixed or removable volume whose disk is a USB disk from Disks, grouped per
  /// device by Group. A volume that cannot be opened or spans no single disk is left out.
  /// </summary>
  internal static Drive[] Scan() {
    var disks = Disks();
    if (disks.Count == 0) return [];
    var volumes = new List<(string Letter, string Label, string Instance, uint Node)>();
    foreach (var volume in System.IO.DriveInfo.GetDrives()) {
      // Network, optical and RAM drives are never USB disks, and opening a network letter can stall.
      if (volume.DriveType is not (System.IO.DriveType.Removable or System.IO.DriveType.Fixed)) continue;
      var letter = volume.Name.TrimEnd('\\');
      if (Number(@"\\.\" + letter) is not { } number || !disks.TryGetValue(number, out var disk)) continue;
      string label;
      // A volume that is not ready throws here; it is still listed, under the plain name.
      try { label = volume.VolumeLabel; } catch (Exception) { label = ""; }
      volumes.Add((letter, label, disk.Instance, disk.Node));
    }
    return Group(volumes);
  }

  /// <summary>
  /// One Drive per device (Instance and Node), its letters sorted and joined with ", ", labelled by
  /// its first non-empty volume label or "USB drive". Devices follow their first letter, so two
  /// scans of unchanged drives give equal records, which Eject relies on.
  /// </summary>
  internal static Drive[] Group(IEnumerable<(string Letter, string Label, string Instance, uint Node)> volumes) =>
    volumes.OrderBy(v => v.Letter, StringComparer.OrdinalIgnoreCase)
      .GroupBy(v => (v.Instance, v.Node))
      .Select(g => new Drive(string.Join(", ", g.Select(v => v.Letter)),
        g.Select(v => v.Label).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "USB drive", g.Key.Instance, g.Key.Node))
      .ToArray();

  static uint? Number(string path) {
    // Access 0 asks for no read or write rights, and the using declaration disposes the handle on
    // every return path.
    using var handle = CreateFileW(path, 0, 7, 0, 3, 0, 0);
    // Returns null unless the query fills all 12 bytes of DeviceNumber and reports Type 7.
    if (handle.IsInvalid || !DeviceIoControl(handle, 0x2D1080, 0, 0, out var number, 12, out var bytes, 0) || bytes != 12 || number.Type != 7) return null;
    return number.Number;
  }

  static Dictionary<uint, (string Instance, uint Node)> Disks() {
    var disks = new Dictionary<uint, (string Instance, uint Node)>();
    var guid = DiskInterface;
    // A result of -1 is the invalid handle value, so an empty map is returned.
    var set = SetupDiGetClassDevsW(ref guid, 0, 0, 0x12);
    if (set == -1) return disks;
    try {
      var face = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
      for (uint index = 0; SetupDiEnumDeviceInterfaces(set, 0, ref guid, index, ref face); index++) {
        var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
        // This first call passes no buffer and only reports the needed size in required, so its
        // failure is expected.
        SetupDiGetDeviceInterfaceDetailW(set, ref face, 0, 0, out var required, ref info);
        // Sizes under 8 bytes or over 64 KiB are skipped instead of allocated.
        if (required < 8 || required > 65536) continue;
        var detail = Marshal.AllocHGlobal((int)required);
        try {
          // The header's size field must be 8 in a 64-bit process and 6 otherwise, and the path
          // text starts right after this 4-byte field.
          Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
          if (!SetupDiGetDeviceInterfaceDetailW(set, ref face, detail, required, out _, ref info)) continue;
          var path = Marshal.PtrToStringUni(detail + 4);
          // The map is keyed by disk number, so a later interface with the same number replaces
          // the earlier entry.
          if (path != null && RemovableUsb(info.Node) is { } usb && Number(path) is { } number) disks[number] = usb;
        } finally {
          Marshal.FreeHGlobal(detail);
        }
      }
    } finally {
      SetupDiDestroyDeviceInfoList(set);
    }
    return disks;
  }

  static (string Instance, uint Node)? RemovableUsb(uint node) {
    var id = new StringBuilder(512);
    // Climbs at most eight ancestors, and the first node whose ID begins with USB\ decides alone;
    // no higher node is tried after it.
    for (var depth = 0; depth < 8; depth++) {
      id.Clear();
      if (CM_Get_Device_IDW(node, id, 512, 0) != 0) return null;
      var instance = id.ToString();
      if (instance.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) {
        // The capabilities property is read as a single 4-byte value.
        uint length = 4;
        if (CM_Get_DevNode_Registry_PropertyW(node, 16, out _, out var capabilities, ref length, 0) == 0 && WidgetRules.UsbTarget(instance, capabilities))
          return (instance, node);
        return null;
      }
      if (CM_Get_Parent(out var parent, node, 0) != 0) return null;
      node = parent;
    }
    return null;
  }

  static readonly Guid DiskInterface = new("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

  internal sealed record Drive(string Letters, string Label, string Instance, uint Node);

  struct DeviceInfo {
    public int Size;
    public Guid Class;
    public uint Node;
    public nuint Reserved;
  }

  struct DeviceNumber {
    public uint Type;
    public uint Number;
    public uint Partition;
  }

  struct InterfaceData {
    public int Size;
    public Guid Class;
    public uint Flags;
    public nuint Reserved;
  }
}
