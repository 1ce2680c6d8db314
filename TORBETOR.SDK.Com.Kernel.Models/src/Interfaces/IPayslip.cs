/*
 * Declares the dual COM interface for a payslip: period, status, date and payment fields; gross,
 * deduction, contribution and nett totals, each paired with a TD figure; read-only employee, sync
 * and error values; line collections with Add methods; and save, lookup and delete operations.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("AE7CFF74-FBC7-4FF5-81AD-6DFEE307F121")]
    public interface IPayslip
    {
        /// <summary>
        /// Ids 21, 22, 24, 34 and 40 are unassigned and 49 is the highest; a new member needs an id
        /// not already used here, and existing ids must not change.
        /// </summary>
        [DispId(0)]  String Id { get; set; }
        [DispId(1)]  string EmployeeId { get; }
        [DispId(47)] string EvPayrollId { get; }
        [DispId(2)]  Int32 PeriodNumber { get; set; }
        [DispId(3)]  String Status { get; set; }
        [DispId(4)]  String ProgramSDK { get; set; }
        [DispId(5)]  DateTime ProcessDate { get; set; }
        [DispId(6)]  DateTime PublishedDate { get; set; }
        [DispId(7)]  String Ref { get; set; }
        [DispId(8)]  Int32 PayFrequency { get; set; }
        /// <summary>
        /// Money and hour values are Double, so totals carry binary floating-point rounding, and a
        /// sum of lines will not always match a total exactly.
        /// </summary>
        [DispId(9)]  Double TotalGross { get; set; }
        [DispId(10)] Double TotalGrossTD { get; set; }
        [DispId(11)] Double TotalDeductions { get; set; }
        [DispId(12)] Double TotalDeductionsTD { get; set; }
        [DispId(13)] Double TotalCompanyContrib { get; set; }
        [DispId(14)] Double TotalCompanyContribTD { get; set; }
        [DispId(15)] Double TotalNettSalary { get; set; }
        [DispId(16)] Double TotalNettSalaryTD { get; set; }
        [DispId(17)] Int32 PaymentMethod { get; set; }
        [DispId(18)] DateTime PayPeriodFrom { get; set; }
        [DispId(19)] DateTime PayPeriodTo { get; set; }
        [DispId(20)] Double RatePerHour { get; set; }
        [DispId(23)] Double HoursPerPeriod { get; set; }
        [DispId(25)] Int32 SyncStatus { get; set; }
        [DispId(26)] DateTime DateSent { get; set; }
        [DispId(27)] DateTime Created { get; }
        [DispId(45)] Int32 StatusCode { get; }
        [DispId(46)] string Error { get; }
        [DispId(28)] DateTime DTStamp { get; }

        [DispId(29)] PayslipAnnualLeave[] AnnualLeaves { get; }
        [DispId(30)] PayslipBenefit[] Benefits { get; }
        [DispId(31)] PayslipCompanyContribution[] CompanyContributions { get; }
        [DispId(32)] PayslipDeduction[] Deductions { get; }
        [DispId(33)] PayslipPayment[] Payments { get; }

        /// <summary>
        /// Each Add method returns a concrete line class, not its interface.
        /// </summary>
        [DispId(35)] PayslipAnnualLeave AddAnnualLeave();
        [DispId(36)] PayslipBenefit AddBenefit();
        [DispId(37)] PayslipCompanyContribution AddCompanyContribution();
        [DispId(38)] PayslipDeduction AddDeduction();
        [DispId(39)] PayslipPayment AddPayment();

        [DispId(41)] void Save();
        [DispId(42)] Payslip GetPaysplip(String Id);
        [DispId(43)] Payslip GetPayslipByReference(string reference);
        /// <summary>
        /// Unlike the string EmployeeId property, this lookup takes the employee id as a
        /// System.Guid.
        /// </summary>
        [DispId(49)] Payslip GetPayslipByEmpAndReference(string reference, System.Guid employeeId);
        [DispId(44)] Payslip DeletePayslipLines();
        [DispId(48)] void DeleteOldPayslips(int periodNumber, int payFrequency, string companyIdentifier);
    }
}
