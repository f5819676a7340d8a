using System.Runtime.InteropServices;

namespace PelraNix
{
    /// <summary>
    /// The Windows shell's ShellLink COM class (CLSID_ShellLink); it implements IShellLink and
    /// IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
