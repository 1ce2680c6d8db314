/*
 * Declares the dual COM interface for an employee address: a read-only string Id and stamp, and
 * editable name, type, address lines, suburb, city, province, postal code and country code, each
 * with a fixed DispId that late-bound callers depend on.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("846A350E-9959-4F27-A350-3855B86B3FE6")]
    public interface IEmployeeAddress
    {
        [DispId(0)]
        String Id { get; }
        [DispId(1)]
        String AddressLine1 { get; set; }
        [DispId(2)]
        String AddressLine2 { get; set; }
        [DispId(3)]
        String City { get; set; }
        [DispId(4)]
        String CountryCode { get; set; }
        [DispId(5)]
        String Name { get; set; }
        [DispId(6)]
        String PostalCode { get; set; }
        [DispId(7)]
        String Province { get; set; }
        [DispId(8)]
        String Suburb { get; set; }
        [DispId(9)]
        String Type { get; set; }
        [DispId(10)]
        DateTime DTStamp { get; }
    }
}
