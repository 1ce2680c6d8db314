/*
 * Declares the dual COM interface for an employee record: personal, work, bank and analysis
 * fields, status and error values, child collections for addresses, phone numbers, email addresses
 * and payslips, and lookup, save and delete operations. SetCompanyId takes the owning company's id
 * as a string, and the Get methods return the concrete Employee class.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("8807B2BA-E620-485A-98F0-FF05510C45A1")]
    public interface IEmployee
    {
        /// <summary>
        /// Ids 0 through 46 are all taken, some out of declaration order, so a new member should
        /// take 47 or above; changing an existing id or the member order breaks compiled clients.
        /// </summary>
        [DispId(0)]
        String Id { get; set; }
        [DispId(31)]
        string EmployeeIdentifier { get; set; }
        /// <summary>
        /// Date fields are plain DateTime and cannot carry null across this interface.
        /// </summary>
        [DispId(1)]
        DateTime DateOfBirth { get; set; }
        [DispId(2)]
        String EmployeeCode { get; set; }
        [DispId(3)]
        String FirstNames { get; set; }
        [DispId(4)]
        String LastNames { get; set; }
        [DispId(40)]
        String Initials { get; set; }
        [DispId(5)]
        String IdNumber { get; set; }
        [DispId(6)]
        DateTime LastPayRun { get; set; }
        [DispId(7)]
        String LocaleCode { get; set; }
        [DispId(8)]
        String Name { get; set; }
        [DispId(9)]
        String PassportNumber { get; set; }
        [DispId(34)]
        String PassportCountry { get; set; }
        [DispId(10)]
        Boolean PayrollRecordComplete { get; set; }
        [DispId(11)]
        String Position { get; set; }
        [DispId(12)]
        String TaxNumber { get; set; }
        [DispId(13)]
        String TerminationCode { get; set; }
        [DispId(14)]
        String TerminationReason { get; set; }
        [DispId(15)]
        String Title { get; set; }
        [DispId(16)]
        DateTime WorkEndDate { get; set; }
        [DispId(17)]
        DateTime WorkStartDate { get; set; }
        [DispId(35)]
        String Analysis1 { get; set; }
        [DispId(36)]
        String Analysis2 { get; set; }
        [DispId(37)]
        String BankName { get; set; }
        [DispId(38)]
        String BankBranchCode { get; set; }
        [DispId(43)]
        String BankBranchName { get; set; }
        [DispId(39)]
        String AccountNo { get; set; }
        /// <summary>
        /// SyncStatus is a plain Int32; its values are not defined in this interface.
        /// </summary>
        [DispId(18)]
        Int32 SyncStatus { get; set; }
        [DispId(42)]
        Boolean TORBETOROptIn { get; set; }
        [DispId(44)]
        Int32 StatusCode { get; }
        [DispId(45)]
        String Error { get; }
        [DispId(19)]
        DateTime DTStamp { get; }
        [DispId(20)]
        EmployeeAddress[] Addresses { get; }
        [DispId(21)]
        EmployeePhoneNumber[] PhoneNumbers { get; }
        [DispId(22)]
        EmployeeEmailAddress[] EmailAddresses { get; }
        [DispId(23)]
        Payslip[] Payslips { get; }
        [DispId(24)]
        EmployeeAddress AddAddress();
        [DispId(25)]
        EmployeePhoneNumber AddPhoneNumber();
        [DispId(26)]
        EmployeeEmailAddress AddEmailAddress();
        [DispId(27)]
        Payslip AddPayslip();
        /// <summary>
        /// Each lookup takes a single string key and returns the concrete Employee class.
        /// </summary>
        [DispId(28)]
        Employee GetEmployee(String Id);
        [DispId(32)]
        Employee GetEmployeeByIdentifier(string employeeByIdentifier);
        [DispId(33)]
        Employee GetEmployeeByCode(string employeeCode);
        [DispId(29)]
        void SetCompanyId(String companyId);
        [DispId(30)]
        void Save();
        [DispId(41)]
        Employee DeleteLinkedInfo();
        /// <summary>
        /// DeleteEmployee takes an employee code and returns a Boolean, unlike DeleteLinkedInfo,
        /// which takes nothing and returns an Employee.
        /// </summary>
        [DispId(46)]
        Boolean DeleteEmployee(string employeeCode);
    }
}
