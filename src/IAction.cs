/*
 * Imported COM dual interface of an action: a read-write Id passed as BSTR and a read-only
 * TaskActionType. Member order fixes the vtable layout.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace MitaLia
{
    [ComImport]
    [Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IAction
    {
        string Id
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        TaskActionType Type { get; }
    }
}
