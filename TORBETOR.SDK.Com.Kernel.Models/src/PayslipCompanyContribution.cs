/*
 * Gives COM callers an IPayslipCompanyContribution view of the kernel PayslipCompanyContribution,
 * forwarding Description and Total to the inherited properties with no state of its own.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;


namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("B9675462-CBCB-4A92-B7DE-A4B8B578668B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class PayslipCompanyContribution : TORBETOR.SDK.Kernel.Models.PayslipCompanyContribution, IPayslipCompanyContribution
    {
        String IPayslipCompanyContribution.Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        double IPayslipCompanyContribution.Total
        {
            get { return base.Total; }
            set { base.Total = value; }
        }

        /// <summary>
        /// Read-only text form of the base Id, hiding the base member for callers holding this
        /// type.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
        }
    }
}
