/*
 * A payslip for one employee and its five kinds of line: payments, deductions, benefits, company
 * contributions and annual leave. Payslip takes a caller-chosen Guid key and StampedEntity's
 * DTStamp. The line classes do not derive from StampedEntity, so they carry no stamp, and their
 * Guid Ids are generated by the database under Context's rule. Each line points to its payslip
 * through a non-nullable PayslipId, which EF's conventions take as a required foreign key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace TORBETOR.SDK.Kernel.Models
{
    public class Payslip : StampedEntity
    {
        /// <summary>
        /// Exempt from Context's store-generated keys, so the caller supplies the Guid; left as
        /// Guid.Empty, a second payslip would clash on the key.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string Ref { get; set; }
        public int PeriodNumber { get; set; }
        public int PayFrequency { get; set; }
        public int PaymentMethod { get; set; }
        public string Status { get; set; }
        public string ProgramSDK { get; set; }
        /// <summary>
        /// Created is not nullable, so it must be set: an unset DateTime is year 1, outside the
        /// range of SQL Server's datetime type, which EF maps DateTime to by default.
        /// </summary>
        public DateTime Created { get; set; }
        public DateTime? ProcessDate { get; set; }
        public DateTime? PublishedDate { get; set; }
        public DateTime? PayPeriodFrom { get; set; }
        public DateTime? PayPeriodTo { get; set; }
        public DateTime? DateSent { get; set; }
        public double? TotalGross { get; set; }
        public double? TotalGrossTD { get; set; }
        public double? TotalDeductions { get; set; }
        public double? TotalDeductionsTD { get; set; }
        public double? TotalCompanyContrib { get; set; }
        public double? TotalCompanyContribTD { get; set; }
        public double? TotalNettSalary { get; set; }
        public double? TotalNettSalaryTD { get; set; }
        public double? RatePerHour { get; set; }
        public double? HoursPerPeriod { get; set; }
        /// <summary>The cloud's id of this payslip, once created there.</summary>
        public Guid? EvPayrollId { get; set; }
        /// <summary>
        /// Holds a Sync.SyncStatus number; 2 marks the payslip for the next sync to send.
        /// </summary>
        public int SyncStatus { get; set; }
        public int RetryCount { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public Guid? X_Key { get; set; }
        public ICollection<PayslipPayment> PayslipPayments { get; set; }
        public ICollection<PayslipDeduction> PayslipDeductions { get; set; }
        public ICollection<PayslipBenefit> PayslipBenefits { get; set; }
        public ICollection<PayslipCompanyContribution> PayslipCompanyContributions { get; set; }
        public ICollection<PayslipAnnualLeave> PayslipAnnualLeaves { get; set; }
    }

    public class PayslipPayment
    {
        public Guid Id { get; set; }
        public Guid PayslipId { get; set; }
        public string Description { get; set; }
        public double Hours { get; set; }
        public double Rate { get; set; }
        public double Total { get; set; }
    }

    public class PayslipDeduction
    {
        public Guid Id { get; set; }
        public Guid PayslipId { get; set; }
        public string Description { get; set; }
        public double Total { get; set; }
    }

    public class PayslipBenefit
    {
        public Guid Id { get; set; }
        public Guid PayslipId { get; set; }
        public string Description { get; set; }
        public double Total { get; set; }
    }

    public class PayslipCompanyContribution
    {
        public Guid Id { get; set; }
        public Guid PayslipId { get; set; }
        public string Description { get; set; }
        public double Total { get; set; }
    }

    public class PayslipAnnualLeave
    {
        public Guid Id { get; set; }
        public Guid PayslipId { get; set; }
        public string Description { get; set; }
        public double TotalPeriod { get; set; }
        public double TotalToDate { get; set; }
    }
}
