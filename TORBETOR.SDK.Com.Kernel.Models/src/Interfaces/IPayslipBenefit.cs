/*
 * Declares the COM interface for a payslip benefit line; its dispatch ids come from member order.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("F4D9720A-BF44-43BE-9220-D1F2A31DB939")]
    public interface IPayslipBenefit
    {
        String Id { get; }
        String Description { get; set; }
        Double Total { get; set; }
    }
}
