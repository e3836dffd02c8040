/*
 * The Windows shell's link object (COM class CLSID_ShellLink). SettingsService creates it and uses
 * it through its IShellLink and IPersistFile interfaces to write the start-up shortcut.
 */
using System.Runtime.InteropServices;

namespace SyvoMex.Modules.SharedServices.Services
{
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
