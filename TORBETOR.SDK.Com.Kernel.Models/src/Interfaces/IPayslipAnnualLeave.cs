/*
 * Declares the COM interface for an annual leave line; with no DispId attributes, dispatch ids
 * follow member order, so reordering members changes them.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("40ED2B01-021E-49D5-9A46-D9DEC1D55FC6")]
    public interface IPayslipAnnualLeave
    {
        String Id { get; }
        String Description { get; set; }
        Double TotalPeriod { get; set; }
        Double TotalToDate { get; set; }
    }
}
