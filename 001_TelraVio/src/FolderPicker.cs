using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TelraVio
{
    // Modern folder picker: the Vista IFileOpenDialog COM dialog with
    // FOS_PICKFOLDERS.
    internal static partial class FolderPicker
    {
        /// <summary>
        /// Returns the chosen folder's file-system path, or null when the user cancels or any shell
        /// call fails, so callers only need a null check.
        /// </summary>
        public static string Pick(IntPtr owner, string start, string title)
        {
            var d = (IFileOpenDialog)new FileOpenDialogRCW();
            try
            {
                uint o;
                // The existing options are read first so the flags below add to the dialog's
                // defaults instead of replacing them.
                d.GetOptions(out o);
                // PICKFOLDERS | FORCEFILESYSTEM | PATHMUSTEXIST
                d.SetOptions(o | 0x20 | 0x40 | 0x800);
                d.SetTitle(title);
                string path = start;
                // Climbs to the nearest existing ancestor, so "C:\Apps\New\Sub" opens at "C:\Apps"
                // if only that exists; GetDirectoryName gives null past the root, which ends the
                // loop.
                while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                    path = Path.GetDirectoryName(path);
                IShellItem si;
                // If no ancestor exists or parsing fails, the dialog opens at its own default
                // folder.
                if (!string.IsNullOrEmpty(path) &&
                    SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItem).GUID, out si) == 0)
                    d.SetFolder(si);
                // Show is PreserveSig, so a cancelled dialog gives a nonzero HRESULT here instead
                // of an exception.
                if (d.Show(owner) != 0) return null;
                IShellItem result;
                d.GetResult(out result);
                string p;
                result.GetDisplayName(0x80058000, out p); // SIGDN_FILESYSPATH
                return p;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Releases the dialog object immediately, on every path, instead of waiting for
                // finalization.
                Marshal.ReleaseComObject(d);
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

        /// <summary>
        /// Methods are dispatched by vtable slot, so this order must match the native interface;
        /// unused members keep the later slots in place.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint c, IntPtr specs);
            void SetFileTypeIndex(uint i);
            void GetFileTypeIndex(out uint i);
            void Advise(IntPtr sink, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem si);
            void SetFolder(IShellItem si);
            void GetFolder(out IShellItem si);
            void GetCurrentSelection(out IShellItem si);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem si);
            void AddPlace(IShellItem si, int fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
            void GetResults(out IntPtr items);
            void GetSelectedItems(out IntPtr items);
        }

        /// <summary>
        /// Same slot-order rule: GetDisplayName must stay the third method.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem si);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attrs);
            void Compare(IShellItem si, uint hint, out int order);
        }
    }
}
