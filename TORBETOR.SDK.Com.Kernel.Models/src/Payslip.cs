/*
 * Presents a payslip kernel model to COM clients and holds its five kinds of lines in private
 * lists of wrapper objects: annual leave, benefits, company contributions, deductions and
 * payments. A payslip is either built empty and filled through its setters and Add methods, or
 * rebuilt from a kernel payslip returned by Repo.Payslips. GetPayslipEF turns the wrapper back
 * into a fresh kernel payslip with matching line lists, and Save and DeletePayslipLines send that
 * copy to the repository. Setting Ref replaces Id with a Guid derived from it, and each Add method
 * stamps the current Id on its new line, so the order of these calls matters.
 */
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Kernel;
using Repo = TORBETOR.SDK.Kernel.Repo;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    /// <summary>
    /// The fixed Guid is the COM class identity, and ClassInterfaceType.None means COM clients see
    /// only the implemented interfaces such as IPayslip.
    /// </summary>
    [ComVisible(true)]
    [Guid("1E9DFFD0-50FB-40B6-BA48-C02EE98696EF")]
    [ClassInterface(ClassInterfaceType.None)]
    [Serializable]
    public class Payslip : SDK.Kernel.Models.Payslip, IPayslip
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the input with MD5 and uses the 16-byte digest as a Guid. The
        /// result is deterministic: two payslips given the same Ref always get the same Id. A null
        /// input throws from Encoding.GetBytes.
        /// </summary>
        internal Guid CreateGuidFromString(string input)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        /// <summary>
        /// These five lists are the payslip's only line storage. They are filled by the Add methods
        /// and by the kernel-payslip constructor, exposed as array snapshots, and read back by
        /// GetPayslipEF.
        /// </summary>
        private List<PayslipAnnualLeave> lstAnnualLeaves = new List<PayslipAnnualLeave>();
        private List<PayslipBenefit> lstBenefits = new List<PayslipBenefit>();
        private List<PayslipCompanyContribution> lstCompanyContributions = new List<PayslipCompanyContribution>();
        private List<PayslipDeduction> lstDeductions = new List<PayslipDeduction>();
        private List<PayslipPayment> lstPayments = new List<PayslipPayment>();

        /// <summary>
        /// Constructor for creating a new object
        /// </summary>
        public Payslip()
        {
            // The lists are recreated here as well, so the poco constructor, which chains to this
            // one, always starts from empty lists.
            lstAnnualLeaves = new List<PayslipAnnualLeave>();
            lstBenefits = new List<PayslipBenefit>();
            lstCompanyContributions = new List<PayslipCompanyContribution>();
            lstDeductions = new List<PayslipDeduction>();
            lstPayments = new List<PayslipPayment>();

            // Created is stamped with local time at construction. Because the poco constructor
            // runs this first, any value the later property copy writes replaces it.
            base.Created = DateTime.Now;
        }

        /// <summary>
        /// Constructor for creating object from a poco representation
        /// </summary>
        internal Payslip(SDK.Kernel.Models.Payslip payslip) :
            this()
        {
            // Copies the scalar kernel properties first, then rebuilds each line collection as
            // wrapper objects. The lines are copied as values, so changing a wrapper line does not
            // affect the source payslip. Each of the five source collections must be non-null,
            // since foreach over a null collection throws.
            SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.Payslip>(payslip, this);

            foreach (var pal in payslip.PayslipAnnualLeaves)
            {
                var objPal = new PayslipAnnualLeave();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipAnnualLeave>(pal, objPal);

                lstAnnualLeaves.Add(objPal);
            }

            foreach (var benefit in payslip.PayslipBenefits)
            {
                var objBenefit = new PayslipBenefit();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipBenefit>(benefit, objBenefit);

                lstBenefits.Add(objBenefit);
            }

            foreach (var contribution in payslip.PayslipCompanyContributions)
            {
                var objContribution = new PayslipCompanyContribution();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipCompanyContribution>(contribution, objContribution);

                lstCompanyContributions.Add(objContribution);
            }

            foreach (var deduction in payslip.PayslipDeductions)
            {
                var objDeduction = new PayslipDeduction();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipDeduction>(deduction, objDeduction);

                lstDeductions.Add(objDeduction);
            }

            foreach (var payment in payslip.PayslipPayments)
            {
                var objPayment = new PayslipPayment();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipPayment>(payment, objPayment);

                lstPayments.Add(objPayment);
            }
        }

        /// <summary>
        /// The setter uses Guid.Parse, so a malformed string throws FormatException and a null
        /// throws ArgumentNullException. Lines added earlier keep their old PayslipId.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
            set { base.Id = Guid.Parse(value); }
        }

        /// <summary>
        /// Setting Ref also overwrites Id with the hash of the Ref. If Id is set after Ref, the
        /// explicit Id wins; if Ref is set after Id, the derived Id wins.
        /// </summary>
        public String Ref
        {
            get { return base.Ref; }
            set
            {
                base.Ref = value;
                base.Id = CreateGuidFromString(value);
            }
        }

        /// <summary>
        /// This value is read-only here and converted to text for COM.
        /// </summary>
        public String EmployeeId
        {
            get { return base.EmployeeId.ToString(); }
        }

        public String EvPayrollId
        {
            get { return base.EvPayrollId.ToString(); }
        }

        /// <summary>
        /// A null base date reads as DateTime.MinValue. The setter always stores a concrete date,
        /// so through this wrapper a date can be set but never cleared back to null. The same rule
        /// applies to the other date properties below.
        /// </summary>
        public DateTime ProcessDate
        {
            get
            {
                return base.ProcessDate ?? DateTime.MinValue;
            }
            set { base.ProcessDate = value; }
        }

        public DateTime PublishedDate
        {
            get 
            {
                return base.PublishedDate ?? DateTime.MinValue;
            }
            set { base.PublishedDate = value; }
        }

        /// <summary>
        /// A null total reads as 0, so an unset total and a true zero look the same to callers. The
        /// same rule applies to the other Double properties below.
        /// </summary>
        public Double TotalGross
        {
            get { return base.TotalGross.GetValueOrDefault(); }
            set { base.TotalGross = value; }
        }

        public Double TotalGrossTD
        {
            get { return base.TotalGrossTD.GetValueOrDefault(); }
            set { base.TotalGrossTD = value; }
        }

        public Double TotalDeductions
        {
            get { return base.TotalDeductions.GetValueOrDefault(); }
            set { base.TotalDeductions = value; }
        }

        public Double TotalDeductionsTD
        {
            get { return base.TotalDeductionsTD.GetValueOrDefault(); }
            set { base.TotalDeductionsTD = value; }
        }

        public Double TotalCompanyContrib
        {
            get { return base.TotalCompanyContrib.GetValueOrDefault(); }
            set { base.TotalCompanyContrib = value; }
        }

        public Double TotalCompanyContribTD
        {
            get { return base.TotalCompanyContribTD.GetValueOrDefault(); }
            set { base.TotalCompanyContribTD = value; }
        }

        public Double TotalNettSalary
        {
            get { return base.TotalNettSalary.GetValueOrDefault(); }
            set { base.TotalNettSalary = value; }
        }

        public Double TotalNettSalaryTD
        {
            get { return base.TotalNettSalaryTD.GetValueOrDefault(); }
            set { base.TotalNettSalaryTD = value; }
        }

        public Int32 PaymentMethod
        {
            get { return base.PaymentMethod; }
            set { base.PaymentMethod = value; }
        }

        public DateTime PayPeriodFrom
        {
            get
            {
                return base.PayPeriodFrom ?? DateTime.MinValue;
            }
            set { base.PayPeriodFrom = value; }
        }

        public DateTime PayPeriodTo
        {
            get
            {
                return base.PayPeriodTo ?? DateTime.MinValue;
            }
            set { base.PayPeriodTo = value; }
        }

        public Double RatePerHour
        {
            get { return base.RatePerHour.GetValueOrDefault(); }
            set { base.RatePerHour = value; }
        }

        public Double HoursPerPeriod
        {
            get { return base.HoursPerPeriod.GetValueOrDefault(); }
            set { base.HoursPerPeriod = value; }
        }

        public DateTime DateSent
        {
            get
            {
                return base.DateSent ?? DateTime.MinValue;
            }
            set { base.DateSent = value; }
        }

        /// <summary>
        /// StatusCode and Error are read-only here, so only the base model or the repository can
        /// set them.
        /// </summary>
        public Int32 StatusCode
        {
            get { return base.StatusCode; }
        }

        public String Error
        {
            get { return base.Error; }
        }

        public DateTime DTStamp
        {
            get
            {
                return base.DTStamp ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// Each read returns a new array, so adding to or removing from it does not change the
        /// payslip's lines; use the Add methods instead.
        /// </summary>
        public PayslipAnnualLeave[] AnnualLeaves
        {
            get { return lstAnnualLeaves.ToArray(); }
        }

        public PayslipBenefit[] Benefits
        {
            get { return lstBenefits.ToArray(); }
        }

        public PayslipCompanyContribution[] CompanyContributions
        {
            get { return lstCompanyContributions.ToArray(); }
        }

        public PayslipDeduction[] Deductions
        {
            get { return lstDeductions.ToArray(); }
        }

        public PayslipPayment[] Payments
        {
            get { return lstPayments.ToArray(); }
        }

        /// <summary>
        /// Creates a line stamped with the payslip's Id as it stands at this moment, appends it to
        /// the list and returns it. Setting Id or Ref afterwards does not update lines already
        /// added. The other Add methods follow the same pattern.
        /// </summary>
        public PayslipAnnualLeave AddAnnualLeave()
        {
            var pal = new PayslipAnnualLeave
            {
                PayslipId = base.Id
            };

            lstAnnualLeaves.Add(pal);

            return pal;
        }

        public PayslipBenefit AddBenefit()
        {
            var benefit = new PayslipBenefit
            {
                PayslipId = base.Id
            };

            lstBenefits.Add(benefit);

            return benefit;
        }

        public PayslipCompanyContribution AddCompanyContribution()
        {
            var contribution = new PayslipCompanyContribution
            {
                PayslipId = base.Id
            };

            lstCompanyContributions.Add(contribution);

            return contribution;
        }

        public PayslipDeduction AddDeduction()
        {
            var deduction = new PayslipDeduction
            {
                PayslipId = base.Id
            };

            lstDeductions.Add(deduction);

            return deduction;
        }

        public PayslipPayment AddPayment()
        {
            var payment = new PayslipPayment
            {
                PayslipId = base.Id
            };

            lstPayments.Add(payment);

            return payment;
        }

        /// <summary>
        /// Builds a detached kernel copy, saves it through the repository and hands the returned
        /// value to UpdateDTS. Any exception is passed through LibUtility.ProcessException, and
        /// whatever that returns is thrown in its place.
        /// </summary>
        public void Save()
        {
            try
            {
                var updatedDTS = Repo.Payslips.SavePayslip(GetPayslipEF());
                base.UpdateDTS(updatedDTS);
            }
            catch (Exception exc)
            {
                throw SDK.Kernel.LibUtility.ProcessException(exc);
            }
        }

        /// <summary>
        /// This lookup uses none of this instance's state; it returns a new wrapper. The Id string
        /// is parsed with Guid.Parse, so malformed text throws before the repository is called.
        /// </summary>
        public Payslip GetPaysplip(String Id)
        {
            var dbPayslip = Repo.Payslips.GetPayslip(Guid.Parse(Id));

            return new Payslip(dbPayslip);
        }

        /// <summary>
        /// Returns null when the repository finds no payslip for the reference; otherwise it
        /// returns a new wrapper built from the stored payslip.
        /// </summary>
        public Payslip GetPayslipByReference(String reference)
        {
            var payslip = Repo.Payslips.GetPayslipByReference(reference);

            if (payslip != null)
            {
                return new Payslip(payslip);
            }

            return null;
        }

        /// <summary>
        /// Same as the lookup above, but the repository overload also narrows the search by the
        /// employee Id.
        /// </summary>
        public Payslip GetPayslipByEmpAndReference(String reference, Guid employeeId)
        {
            var payslip = Repo.Payslips.GetPayslipByReference(reference, employeeId);

            if (payslip != null)
            {
                return new Payslip(payslip);
            }

            return null;
        }

        /// <summary>
        /// Builds a new kernel payslip from this wrapper's state, so the repository receives an
        /// object separate from this instance.
        /// </summary>
        internal SDK.Kernel.Models.Payslip GetPayslipEF()
        {
            var payslip = new SDK.Kernel.Models.Payslip();
            payslip.PayslipAnnualLeaves = new List<SDK.Kernel.Models.PayslipAnnualLeave>();
            payslip.PayslipBenefits = new List<SDK.Kernel.Models.PayslipBenefit>();
            payslip.PayslipCompanyContributions = new List<SDK.Kernel.Models.PayslipCompanyContribution>();
            payslip.PayslipDeductions = new List<SDK.Kernel.Models.PayslipDeduction>();
            payslip.PayslipPayments = new List<SDK.Kernel.Models.PayslipPayment>();
            // The five collection properties are excluded from the copy so that the empty lists
            // just created stay in place. They are then filled from this wrapper's own lists
            // rather than from the base model's collections.
            SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.Payslip>(this, payslip, new String[]{"PayslipAnnualLeaves", "PayslipBenefits", "PayslipCompanyContributions", "PayslipDeductions", "PayslipPayments"});

            // Iterating AnnualLeaves works on an array snapshot, and each line is copied into a
            // new kernel object. The same holds for the other four loops below.
            foreach (var annLeave in this.AnnualLeaves)
            {
                var dAnnLeave = new SDK.Kernel.Models.PayslipAnnualLeave();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipAnnualLeave>(annLeave, dAnnLeave);

                payslip.PayslipAnnualLeaves.Add(dAnnLeave);
            }

            foreach (var benefit in this.Benefits)
            {
                var dBenefit = new SDK.Kernel.Models.PayslipBenefit();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipBenefit>(benefit, dBenefit);

                payslip.PayslipBenefits.Add(dBenefit);
            }

            foreach (var companyContrib in this.CompanyContributions)
            {
                var dCompanyContrib = new SDK.Kernel.Models.PayslipCompanyContribution();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipCompanyContribution>(companyContrib, dCompanyContrib);

                payslip.PayslipCompanyContributions.Add(dCompanyContrib);
            }

            foreach (var deduction in this.Deductions)
            {
                var dDeduction = new SDK.Kernel.Models.PayslipDeduction();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipDeduction>(deduction, dDeduction);

                payslip.PayslipDeductions.Add(dDeduction);
            }

            foreach (var pmnt in this.Payments)
            {
                var dPmnt = new SDK.Kernel.Models.PayslipPayment();
                SDK.Kernel.Utilities.ObjUtil.CopyObjectProperties<SDK.Kernel.Models.PayslipPayment>(pmnt, dPmnt);

                payslip.PayslipPayments.Add(dPmnt);
            }

            return payslip;
        }

        /// <summary>
        /// Sends a kernel copy to Repo.Payslips.DeletePayslipLines2 and wraps the payslip it
        /// returns. This instance and its lists stay unchanged, so callers should use the returned
        /// wrapper.
        /// </summary>
        public Payslip DeletePayslipLines()
        {
            return new Payslip(Repo.Payslips.DeletePayslipLines2(GetPayslipEF()));
        }

        public void DeleteOldPayslips(Int32 periodNumber, Int32 payFrequency, String companyIdentifier)
        {
            // The final argument is fixed at 5000 and cannot be set by callers.
            Repo.Payslips.DeleteOldPayslips(periodNumber, payFrequency, companyIdentifier, 5000);
        }

        /// <summary>
        /// This and the following explicit IPayslip members forward directly to the base properties
        /// and are reachable only through an IPayslip reference.
        /// </summary>
        Int32 IPayslip.PeriodNumber
        {
            get
            {
                return base.PeriodNumber;
            }

            set
            {
                base.PeriodNumber = value;
            }
        }

        String IPayslip.Status
        {
            get
            {
                return base.Status;
            }

            set
            {
                base.Status = value;
            }
        }

        String IPayslip.ProgramSDK
        {
            get
            {
                return base.ProgramSDK;
            }

            set
            {
                base.ProgramSDK = value;
            }
        }

        Int32 IPayslip.PayFrequency
        {
            get
            {
                return base.PayFrequency;
            }

            set
            {
                base.PayFrequency = value;
            }
        }

        Int32 IPayslip.SyncStatus
        {
            get
            {
                return base.SyncStatus;
            }

            set
            {
                base.SyncStatus = value;
            }
        }

        /// <summary>
        /// Created is read-only through IPayslip. Its value comes from the constructor or from the
        /// property copy made from a kernel payslip.
        /// </summary>
        DateTime IPayslip.Created
        {
            get
            {
                return base.Created;
            }
        }
    }
}
