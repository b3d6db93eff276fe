/*
 * Shows the shell's common file dialog set to pick folders and returns the chosen folder's
 * file-system path. Show creates the dialog through COM, adds the folder options to the ones it
 * already has, sets the title, shows it over the owner window, then asks the result item for its
 * path. Any exception on the way becomes null, and the dialog is released however Show leaves.
 */
using System;
using System.Runtime.InteropServices;

namespace ChiliLauncher {
  // The Windows folder dialog (the shell's file dialog picking folders): the
  // folder chosen, or null when the dialog was cancelled or cannot be shown.
  public static class FolderPicker {
    const uint PickFolders = 0x20, ForceFileSystem = 0x40;
    const uint FileSystemPath = 0x80058000;   // SIGDN_FILESYSPATH

    // Only the methods up to GetResult, in the order of the interface's table.
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileDialog {
      /// <summary>
      /// PreserveSig keeps the HRESULT as the return value, so a cancel comes back as a nonzero
      /// number instead of an exception.
      /// </summary>
      [PreserveSig] int Show(IntPtr owner);
      void SetFileTypes(uint count, IntPtr specs);
      void SetFileTypeIndex(uint index);
      void GetFileTypeIndex(out uint index);
      void Advise(IntPtr events, out uint cookie);
      void Unadvise(uint cookie);
      void SetOptions(uint options);
      void GetOptions(out uint options);
      void SetDefaultFolder(IShellItem item);
      void SetFolder(IShellItem item);
      void GetFolder(out IShellItem item);
      void GetCurrentSelection(out IShellItem item);
      void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
      void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
      void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
      void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
      void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
      void GetResult(out IShellItem item);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
      void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
      void GetParent(out IShellItem parent);
      void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }

    /// <summary>
    /// The coclass: new on it creates the COM object, and the cast then asks that object for
    /// IFileDialog.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    class FileOpenDialog { }

    public static string Show(IntPtr owner, string title) {
      IFileDialog dialog = null;
      try {
        dialog = (IFileDialog)new FileOpenDialog();
        uint options;
        // The current options are read first so the dialog's defaults stay and only the two folder
        // flags are added.
        dialog.GetOptions(out options);
        dialog.SetOptions(options | PickFolders | ForceFileSystem);
        dialog.SetTitle(title);
        if (dialog.Show(owner) != 0) return null;   // cancelled
        IShellItem item;
        dialog.GetResult(out item);
        string path;
        item.GetDisplayName(FileSystemPath, out path);
        Marshal.ReleaseComObject(item);
        return path;
      } catch {
        return null;
      } finally {
        // Runs on every path, including the early return on cancel and the catch.
        if (dialog != null) Marshal.ReleaseComObject(dialog);
      }
    }
  }
}
