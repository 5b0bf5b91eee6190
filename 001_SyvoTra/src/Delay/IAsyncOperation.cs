/*
 * Declares a COM interface imported by its GUID, so managed code can cast an existing
 * IUnknown-based object to it and call its asynchronous-operation methods directly.
 */
using System;

namespace Delay
{
    [System.Runtime.InteropServices.ComImport,
    System.Runtime.InteropServices.Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"),
    System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    interface IAsyncOperation
    {
        /// <summary>
        /// Members are declared in the order of the native vtable; reordering or inserting them
        /// would call the wrong slots.
        /// </summary>
        void SetAsyncMode([System.Runtime.InteropServices.In] int fDoOpAsync);
        void GetAsyncMode(out int pfIsOpAsync);
        void StartOperation([System.Runtime.InteropServices.In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved);
        void InOperation(out int pfInAsyncOp);
        void EndOperation([System.Runtime.InteropServices.In] int hResult,
        [System.Runtime.InteropServices.In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved,
        [System.Runtime.InteropServices.In] uint dwEffects);
    }
}
