/*
 * Describes a payslip payment line for COM clients, adding Hours and Rate to the Id, Description
 * and Total shape.
 */
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("81CF7D77-70FC-428D-8E3B-D1C5D322AB63")]
    public interface IPayslipPayment
    {
        string Id { get; }

        string Description { get; set; }

        double Hours { get; set; }

        double Rate { get; set; }

        double Total { get; set; }
    }
}
