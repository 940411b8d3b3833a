using System.Runtime.InteropServices;

namespace TelraVio
{
    internal static partial class FolderPicker
    {
        /// <summary>
        /// The shell's FileOpenDialog coclass; creating it calls CoCreateInstance.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        class FileOpenDialogRCW { }
    }
}
