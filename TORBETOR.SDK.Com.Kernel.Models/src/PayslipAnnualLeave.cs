/*
 * Wraps the kernel PayslipAnnualLeave for COM: Description, TotalPeriod and TotalToDate forward
 * through explicit IPayslipAnnualLeave members to the inherited properties, so both views share
 * one value.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("1E39A3A1-4469-4039-925B-FE826A506B6F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class PayslipAnnualLeave : TORBETOR.SDK.Kernel.Models.PayslipAnnualLeave, IPayslipAnnualLeave
    {
        String IPayslipAnnualLeave.Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        double IPayslipAnnualLeave.TotalPeriod
        {
            get { return base.TotalPeriod; }
            set { base.TotalPeriod = value; }
        }

        double IPayslipAnnualLeave.TotalToDate
        {
            get { return base.TotalToDate; }
            set { base.TotalToDate = value; }
        }


        /// <summary>
        /// Hides the base Id with a read-only string made by ToString on the base value, giving COM
        /// callers text instead of the base type.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
        }
    }
}
