/*
 * Employees of a company and the address, phone and e-mail rows owned by each, all stamped through
 * StampedEntity. Employee is the dependent of Company through CompanyId and the principal of its
 * Payslips. Each contact row links back by a non-nullable EmployeeId, which EF's conventions treat
 * as a required foreign key. Only Employee's Id is supplied by the caller; the contact rows get
 * database-generated Guids from Context's rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace TORBETOR.SDK.Kernel.Models
{
    public class Employee : StampedEntity
    {
        /// <summary>
        /// The caller must assign this Guid before saving, since the attribute exempts it from
        /// Context's store-generated keys; ErmId separately holds the cloud's id once known.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string EmployeeIdentifier { get; set; }
        public string EmployeeCode { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string Initials { get; set; }
        public string LastNames { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? WorkStartDate { get; set; }
        public DateTime? WorkEndDate { get; set; }
        public string TerminationReason { get; set; }
        public string TerminationCode { get; set; }
        public string Position { get; set; }
        public bool PayrollRecordComplete { get; set; }
        public DateTime? LastPayRun { get; set; }
        public string LocaleCode { get; set; }
        public string IdNumber { get; set; }
        public string TaxNumber { get; set; }
        public string PassportNumber { get; set; }
        public string PassportCountry { get; set; }
        public string Analysis1 { get; set; }
        public string Analysis2 { get; set; }
        public string BankName { get; set; }
        public string BankBranchCode { get; set; }
        public string BankBranchName { get; set; }
        public string AccountNo { get; set; }
        public bool TORBETOROptIn { get; set; }
        /// <summary>The cloud's id of this employee, once created there.</summary>
        public Guid? ErmId { get; set; }
        /// <summary>
        /// Set to 2, the payroll side's Saved value, so the next sync sends the changed employee;
        /// RetryCount, StatusCode and Error sit beside it as this row's own sync state.
        /// </summary>
        public int SyncStatus { get; set; }
        public int RetryCount { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public Guid? X_Key { get; set; }
        public ICollection<EmployeeAddress> Addresses { get; set; }
        public ICollection<EmployeePhoneNumber> PhoneNumbers { get; set; }
        public ICollection<EmployeeEmailAddress> EmailAddresses { get; set; }
        public ICollection<Payslip> Payslips { get; set; }
    }

    public class EmployeeAddress : StampedEntity
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Suburb { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    public class EmployeePhoneNumber : StampedEntity
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string Type { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// The model does not limit how many of an employee's numbers carry this flag, so a reader
        /// can find none or several marked main.
        /// </summary>
        public bool IsMainNumber { get; set; }
    }

    public class EmployeeEmailAddress : StampedEntity
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string Type { get; set; }
        public string EmailAddress { get; set; }
        public bool IsMainEmail { get; set; }
    }
}
