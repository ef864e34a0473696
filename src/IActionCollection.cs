/*
 * Imported COM dual interface for an indexed, enumerable collection of IAction objects. Create
 * returns an action of a given type, Remove and Clear take items out, and XmlText and Context are
 * BSTR strings. Member order fixes the vtable layout, so members must stay in this sequence.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;

namespace MitaLia
{
    [ComImport]
    [Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [SuppressUnmanagedCodeSecurity]
    internal interface IActionCollection : IEnumerable
    {
        int Count { get; }

        IAction this[int index]
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Redeclared with new so the COM enumerator occupies this vtable slot instead of the
        /// inherited IEnumerable method.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        new IEnumerator GetEnumerator();

        string XmlText
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [return: MarshalAs(UnmanagedType.Interface)]
        IAction Create([In] TaskActionType Type);

        /// <summary>
        /// The index travels as a VARIANT, so the boxed type the caller passes decides how the
        /// native side reads it.
        /// </summary>
        void Remove([In][MarshalAs(UnmanagedType.Struct)] object index);

        void Clear();

        String Context
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
