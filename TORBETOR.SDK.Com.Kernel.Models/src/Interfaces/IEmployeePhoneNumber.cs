/*
 * Declares the dual COM interface for an employee phone number: a read-only Id and stamp, and an
 * editable type, number and main-number flag, with fixed DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("D31C17FB-DE22-4E6B-A6EA-EFA4917DA703")]
    public interface IEmployeePhoneNumber
    {
        [DispId(0)]
        String Id { get; }
        [DispId(1)]
        String Type { get; set; }
        [DispId(2)]
        String Number { get; set; }
        [DispId(3)]
        Boolean IsMainNumber { get; set; }
        [DispId(4)]
        DateTime DTStamp { get; }
    }
}
