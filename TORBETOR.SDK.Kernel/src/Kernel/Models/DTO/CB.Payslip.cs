/*
 * Shapes the JSON for one payslip: the period, the totals, the employee's pay, bank and address
 * details and the company's address. Lists of payments, deductions, company contributions and
 * benefits follow. Amounts are decimal, so a value such as 25000.00 keeps its exact base-10 digits
 * through serialization.
 */
using System;
using System.Collections.Generic;

namespace TORBETOR.SDK.Kernel.Models.DTO.CB
{
    public class Payslip
    {
        public Guid Id { get; set; }
        public string Reference { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// The period bounds are nullable and stay null when not given.
        /// </summary>
        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public string PayFrequency { get; set; }
        public string PaymentMethod { get; set; }
        public decimal HoursPerPeriod { get; set; }
        public decimal RatePerHour { get; set; }
        public decimal TotalGross { get; set; }
        /// <summary>
        /// Each total comes paired with its TD field, and both are filled separately because
        /// nothing here derives one from the other.
        /// </summary>
        public decimal TotalGrossTD { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalDeductionsTD { get; set; }
        public decimal TotalCompanyContrib { get; set; }
        public decimal TotalCompanyContribTD { get; set; }
        /// <summary>
        /// The nett total is sent as given, not computed here. In the example program, gross 25000
        /// less deductions of 4500 gives 20500.
        /// </summary>
        public decimal TotalNettSalary { get; set; }
        public decimal TotalNettSalaryTD { get; set; }
        public string Position { get; set; }
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string LastNames { get; set; }
        public string Initials { get; set; }
        public string BankName { get; set; }
        public string BankAccountNumber { get; set; }
        public string BankBranchName { get; set; }
        public string BankBranchCode { get; set; }
        public string Analysis1 { get; set; }
        public string Analysis2 { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string AddressLine4 { get; set; }
        public string AddressLine5 { get; set; }
        public string Postcode { get; set; }
        public string CompanyAddressLine1 { get; set; }
        public string CompanyAddressLine2 { get; set; }
        public string CompanyAddressLine4 { get; set; }
        public string CompanyAddressLine5 { get; set; }
        public string CompanyPostcode { get; set; }
        /// <summary>
        /// The four line lists start null, so a payslip with no lines of one kind is serialized
        /// with null for that list.
        /// </summary>
        public List<Payment> Payments { get; set; }
        public List<Deduction> Deductions { get; set; }
        public List<CompanyContribution> CompanyContributions { get; set; }
        public List<Benefit> Benefits { get; set; }
    }

    public class Payment
    {
        public string Description { get; set; }
        /// <summary>
        /// Only payments carry hours. The other line types hold just a description and a total.
        /// </summary>
        public decimal Hours { get; set; }
        public decimal Total { get; set; }
    }

    public class Deduction
    {
        public string Description { get; set; }
        public decimal Total { get; set; }
    }

    public class CompanyContribution
    {
        public string Description { get; set; }
        public decimal Total { get; set; }
    }

    public class Benefit
    {
        public string Description { get; set; }
        public decimal Total { get; set; }
    }
}
