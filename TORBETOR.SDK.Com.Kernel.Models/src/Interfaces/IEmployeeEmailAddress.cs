/*
 * Declares the dual COM interface for an employee email address: a read-only Id and stamp, and an
 * editable type, address and main-address flag, with fixed DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("D53F48EE-E670-486D-80B4-C9CBEC569CB0")]
    public interface IEmployeeEmailAddress
    {
        [DispId(0)]
        string Id { get; }
        [DispId(1)]
        String Type { get; set; }
        [DispId(2)]
        String EmailAddress { get; set; }
        [DispId(3)]
        Boolean IsMainEmail { get; set; }
        [DispId(4)]
        DateTime DTStamp { get; }
    }
}
