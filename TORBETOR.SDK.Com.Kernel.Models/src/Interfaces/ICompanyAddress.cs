/*
 * Declares the dual COM interface for a company address: a read-only string Id and stamp plus
 * editable address lines, city, county, state, postal code and country, each pinned to a DispId so
 * late-bound callers keep stable ids.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("61B3CCDA-4712-4745-9506-CD26761BA473")]
    public interface ICompanyAddress
    {
        [DispId(0)]
        string Id { get; }
        [DispId(1)]
        String City { get; set; }
        [DispId(2)]
        String Country { get; set; }
        [DispId(3)]
        String County { get; set; }
        [DispId(4)]
        String Line1 { get; set; }
        [DispId(5)]
        String Line2 { get; set; }
        [DispId(6)]
        String PostalCode { get; set; }
        [DispId(7)]
        String State { get; set; }
        [DispId(8)]
        DateTime DTStamp { get; }
    }
}
