/*
 * Wraps the kernel employee model for COM callers and converts between the two shapes. The
 * internal constructor copies a kernel employee and rebuilds its addresses, phone numbers, email
 * addresses and payslips as wrapper objects in private lists. GetEmployeeEF reverses this into a
 * new kernel employee for the repository. Save writes only new or changed employees, forcing the
 * sync state and opt-in on the copy it sends, then applies the returned timestamp to this object
 * and every child list. Lookups by identifier or code are scoped by this instance's CompanyId, so
 * it must be set before they are called.
 */
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Kernel;
using TORBETOR.SDK.Kernel.Utilities;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Com.Kernel.Utils;
using LibUtility = TORBETOR.SDK.Kernel.LibUtility;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    /// <summary>
    /// With no class interface generated, COM clients reach this class through IEmployee, and the
    /// fixed Guid keeps its COM identity stable.
    /// </summary>
    [Serializable]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("B5AEBC89-8CAA-41A8-83EE-C3D88B5514B5")]
    public class Employee : TORBETOR.SDK.Kernel.Models.Employee, IEmployee
    {

        #region Lists

        /// <summary>
        /// The private lists hold every child record; the array properties return copies, so new
        /// children come only from the Add methods.
        /// </summary>
        private List<EmployeeAddress> lstAddresses = new List<EmployeeAddress>();
        private List<EmployeePhoneNumber> lstPhoneNumbers = new List<EmployeePhoneNumber>();
        private List<EmployeeEmailAddress> lstEmailAddresses = new List<EmployeeEmailAddress>();
        private List<Payslip> lstPayslips = new List<Payslip>();

        #endregion
        #region "Constructors"

        public Employee()
        {
            this.lstAddresses = new List<EmployeeAddress>();
            this.lstPhoneNumbers = new List<EmployeePhoneNumber>();
            this.lstEmailAddresses = new List<EmployeeEmailAddress>();
            this.lstPayslips = new List<Payslip>();
        }

        /// <summary>
        /// Guid.Parse throws on null or malformed text; the CompanyId set here is the scope later
        /// used by GetEmployeeByIdentifier and GetEmployeeByCode.
        /// </summary>
        public Employee(string companyId) : this()
        {
            this.CompanyId = Guid.Parse(companyId);
        }

        #endregion

        #region "Constructors"
        /// <summary>
        /// The parameterless constructor runs first so each list exists before copying starts; a
        /// null collection on the source simply leaves its list empty.
        /// </summary>
        internal Employee(TORBETOR.SDK.Kernel.Models.Employee employee) : this()
        {
            ObjUtil.CopyObjectProperties(employee, this);
            if (employee.Addresses != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.EmployeeAddress item in employee.Addresses)
                {
                    EmployeeAddress newItem = new EmployeeAddress();
                    ObjUtil.CopyObjectProperties(item, newItem);
                    lstAddresses.Add(newItem);
                }
            }

            if (employee.EmailAddresses != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.EmployeeEmailAddress item in employee.EmailAddresses)
                {
                    EmployeeEmailAddress newItem = new EmployeeEmailAddress();
                    ObjUtil.CopyObjectProperties(item, newItem);
                    lstEmailAddresses.Add(newItem);
                }
            }


            if (employee.PhoneNumbers != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.EmployeePhoneNumber item in employee.PhoneNumbers)
                {
                    EmployeePhoneNumber newItem = new EmployeePhoneNumber();
                    ObjUtil.CopyObjectProperties(item, newItem);
                    lstPhoneNumbers.Add(newItem);
                }
            }

            if (employee.Payslips != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.Payslip item in employee.Payslips)
                {
                    // Payslips go through the Payslip wrapper's own constructor rather than a
                    // plain property copy, so whatever conversion that constructor does is applied
                    // to each one.
                    Payslip newItem = new Payslip(item);
                    this.lstPayslips.Add(newItem);
                }
            }

        }
        #endregion

        /// <summary>
        /// The same parse as the string constructor, for employees created without a company id; it
        /// changes only CompanyId, not the EmployeeId held by existing children.
        /// </summary>
        public void SetCompanyId(string companyId)
        {
            this.CompanyId = Guid.Parse(companyId);
        }

        #region "Properties"
        /// <summary>
        /// The string form exists for COM; assigning throws on text that Guid.Parse rejects.
        /// </summary>
        public string Id
        {
            get
            {
                return base.Id.ToString();
            }
            set
            {
                base.Id = Guid.Parse(value);
            }
        }

        /// <summary>
        /// A missing date of birth is reported as DateTime.MinValue, because the COM-facing type is
        /// not nullable; the other date properties below do the same.
        /// </summary>
        DateTime IEmployee.DateOfBirth
        {
            get
            {
                return base.DateOfBirth ?? DateTime.MinValue;
            }
            set
            {
                base.DateOfBirth = value;
            }
        }

        DateTime IEmployee.LastPayRun
        {
            get
            {
                return base.LastPayRun ?? DateTime.MinValue;
            }
            set
            {
                base.LastPayRun = value;
            }
        }

        /// <summary>
        /// The getter and setter use different markers for "no end date": null reads back as
        /// DateTime.MinValue, while only SqlDateTime.MinValue clears the value.
        /// </summary>
        DateTime IEmployee.WorkEndDate
        {
            get
            {
                return base.WorkEndDate ?? DateTime.MinValue;
            }
            set
            {
                // For example, assigning midnight on 1 January 1753, which is
                // SqlDateTime.MinValue, stores null, whereas assigning DateTime.MinValue or any
                // other date stores that date as given.
                if (value == System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                {
                    base.WorkEndDate = null;
                }
                else
                {
                    base.WorkEndDate = value;
                }
            }
        }

        DateTime IEmployee.WorkStartDate
        {
            get
            {
                return base.WorkStartDate ?? DateTime.MinValue;
            }
            set
            {
                base.WorkStartDate = value;
            }
        }

        public int StatusCode
        {
            get
            {
                return base.StatusCode;
            }
        }

        public string Error
        {
            get
            {
                return base.Error;
            }
        }

        public DateTime DTStamp
        {
            get
            {
                // A missing stamp reads as DateTime.MinValue; Save fills it from the repository's
                // result.
                return base.DTStamp ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// Each call builds a new array; element objects are shared, so edits to an address
        /// persist, but the array itself is detached from the list.
        /// </summary>
        public EmployeeAddress[] Addresses
        {
            get
            {
                return this.lstAddresses.ToArray();
            }
        }

        public EmployeePhoneNumber[] PhoneNumbers
        {
            get
            {
                return this.lstPhoneNumbers.ToArray();
            }
        }

        public EmployeeEmailAddress[] EmailAddresses
        {
            get
            {
                return this.lstEmailAddresses.ToArray();
            }
        }

        public Payslip[] Payslips
        {
            get
            {
                return this.lstPayslips.ToArray();
            }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// The child takes base.Id at this moment, so on an employee whose Id is set later the
        /// address keeps the earlier value, Guid.Empty when new; the same holds for phones, emails
        /// and payslips.
        /// </summary>
        public EmployeeAddress AddAddress()
        {
            EmployeeAddress lAddress = new EmployeeAddress();
            lAddress.EmployeeId = base.Id;
            lstAddresses.Add(lAddress);
            return lAddress;
        }

        public EmployeePhoneNumber AddPhoneNumber()
        {
            EmployeePhoneNumber lPhoneNumber = new EmployeePhoneNumber();
            lPhoneNumber.EmployeeId = base.Id;
            lstPhoneNumbers.Add(lPhoneNumber);
            return lPhoneNumber;
        }

        public EmployeeEmailAddress AddEmailAddress()
        {
            EmployeeEmailAddress lEmailAddress = new EmployeeEmailAddress();
            lEmailAddress.EmployeeId = base.Id;
            lstEmailAddresses.Add(lEmailAddress);
            return lEmailAddress;
        }

        /// <summary>
        /// The cast writes EmployeeId through the kernel Payslip type, so the assignment goes to
        /// the base class member that takes base.Id directly.
        /// </summary>
        public Payslip AddPayslip()
        {
            Payslip lPayslip = new Payslip();
            ((TORBETOR.SDK.Kernel.Models.Payslip)lPayslip).EmployeeId = base.Id;
            // Created uses local time at the call, not the repository's save stamp.
            lPayslip.Created = DateTime.Now;
            lstPayslips.Add(lPayslip);
            return lPayslip;
        }

        /// <summary>
        /// Uses no state of this instance; null means no stored employee, and a malformed Id throws
        /// from Guid.Parse.
        /// </summary>
        public Employee GetEmployee(string Id)
        {
            TORBETOR.SDK.Kernel.Models.Employee lEmployee = TORBETOR.SDK.Kernel.Repo.Employees.GetEmployee(Guid.Parse(Id));
            if (lEmployee != null)
                return new Employee(lEmployee);
            else
                return null;
        }

        /// <summary>
        /// The search is limited to this instance's CompanyId, so on an instance without a company
        /// id the lookup uses Guid.Empty.
        /// </summary>
        public Employee GetEmployeeByIdentifier(string employeeByIdentifier)
        {
            TORBETOR.SDK.Kernel.Models.Employee lEmployee = TORBETOR.SDK.Kernel.Repo.Employees.GetEmployeeByIdentifier(employeeByIdentifier, this.CompanyId);
            if (lEmployee != null)
                return new Employee(lEmployee);
            else
                return null;
        }

        /// <summary>
        /// Scoped by CompanyId in the same way as GetEmployeeByIdentifier, and returns null when
        /// nothing matches.
        /// </summary>
        public Employee GetEmployeeByCode(string employeeCode)
        {
            TORBETOR.SDK.Kernel.Models.Employee lEmployee = TORBETOR.SDK.Kernel.Repo.Employees.GetEmployeeByCode(employeeCode, this.CompanyId);
            if (lEmployee != null)
                return new Employee(lEmployee);
            else
                return null;
        }

        /// <summary>
        /// Save converts, compares, writes only new or changed employees, then applies the stored
        /// stamp to this object and its children.
        /// </summary>
        public void Save()
        {
            try
            {
                TORBETOR.SDK.Kernel.Models.Employee employee = this.GetEmployeeEF();

                // Guid.Empty marks an employee that has never been stored, so it skips the lookup
                // and is always written.
                bool isNew = employee.Id == Guid.Empty;
                TORBETOR.SDK.Kernel.Models.Employee existing = isNew ? null : TORBETOR.SDK.Kernel.Repo.Employees.GetEmployee(employee.Id);

                // An unchanged employee returns here with no stamps updated and no status reset.
                if (!isNew && existing != null && !existing.HasChanges(employee))
                {
                    return;
                }

                employee.RetryCount = 0;
                employee.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
                // Only the copy being saved is forced to opted in and Saved; this object keeps
                // whatever SyncStatus and TORBETOROptIn it had.
                employee.TORBETOROptIn = true;
                // The repository returns the stamp it stored, which is then copied onto the
                // in-memory objects.
                DateTime DTStamp = TORBETOR.SDK.Kernel.Repo.Employees.SaveEmployee(employee);

                // The employee and all four child lists receive the same stamp, so their DTStamp
                // values match the saved data.
                this.UpdateDTS(DTStamp);
                foreach (var item in this.Addresses)
                {
                    item.UpdateDTS(DTStamp);
                }

                foreach (var item in this.EmailAddresses)
                {
                    item.UpdateDTS(DTStamp);
                }

                foreach (var item in this.PhoneNumbers)
                {
                    item.UpdateDTS(DTStamp);
                }

                foreach (var item in this.Payslips)
                {
                    item.UpdateDTS(DTStamp);
                }


            }
            catch (Exception ex)
            {
                // Any failure from conversion, lookup or save leaves through ProcessException's
                // result.
                throw LibUtility.ProcessException(ex);
            }
        }

        /// <summary>
        /// The repository gets a fresh kernel copy and its result becomes a new wrapper; this
        /// instance is left as it was.
        /// </summary>
        public Employee DeleteLinkedInfo()
        {
            var deletedEmployee = TORBETOR.SDK.Kernel.Repo.Employees.DeleteLinkedInfo(this.GetEmployeeEF());
            return new Employee(deletedEmployee);
        }

        [Obsolete("Do not use, it deletes all the employees, it needs a company filter")]
        public bool DeleteEmployee(string employeeCode)
        {
            return TORBETOR.SDK.Kernel.Repo.Employees.DeleteEmployee(employeeCode);
        }
        #endregion

        #region internal Methods
        /// <summary>
        /// GetEmployeeEF creates the kernel lists before the property copy, which is told to skip
        /// those names, so the copy cannot replace them with the wrapper arrays.
        /// </summary>
        internal TORBETOR.SDK.Kernel.Models.Employee GetEmployeeEF()
        {
            TORBETOR.SDK.Kernel.Models.Employee lEmployee = new TORBETOR.SDK.Kernel.Models.Employee();
            lEmployee.Addresses = new List<TORBETOR.SDK.Kernel.Models.EmployeeAddress>();
            lEmployee.PhoneNumbers = new List<TORBETOR.SDK.Kernel.Models.EmployeePhoneNumber>();
            lEmployee.EmailAddresses = new List<TORBETOR.SDK.Kernel.Models.EmployeeEmailAddress>();
            lEmployee.Payslips = new List<TORBETOR.SDK.Kernel.Models.Payslip>();

            //Remove Sub Lists From Base CopyObjectProperties
            ObjUtil.CopyObjectProperties(this, lEmployee, "Addresses", "PhoneNumbers", "EmailAddresses", "Payslips");

            //Addresses
            foreach (var item in this.Addresses)
            {
                TORBETOR.SDK.Kernel.Models.EmployeeAddress lAddress = new TORBETOR.SDK.Kernel.Models.EmployeeAddress();
                ObjUtil.CopyObjectProperties(item, lAddress);
                lEmployee.Addresses.Add(lAddress);
            }

            //Phones
            foreach (var item in this.PhoneNumbers)
            {
                TORBETOR.SDK.Kernel.Models.EmployeePhoneNumber lPhone = new TORBETOR.SDK.Kernel.Models.EmployeePhoneNumber();
                ObjUtil.CopyObjectProperties(item, lPhone);
                lEmployee.PhoneNumbers.Add(lPhone);
            }

            //Emails
            foreach (var item in this.EmailAddresses)
            {
                TORBETOR.SDK.Kernel.Models.EmployeeEmailAddress lEmail = new TORBETOR.SDK.Kernel.Models.EmployeeEmailAddress();
                ObjUtil.CopyObjectProperties(item, lEmail);
                lEmployee.EmailAddresses.Add(lEmail);
            }

            //PaySlips
            foreach (var item in this.Payslips)
            {
                // Payslips use their own GetPayslipEF conversion, mirroring the Payslip
                // constructor used when loading.
                TORBETOR.SDK.Kernel.Models.Payslip newItem = item.GetPayslipEF();
                lEmployee.Payslips.Add(newItem);
            }
            return lEmployee;
        }

        #endregion


        #region IEmployee Properties

        /// <summary>
        /// These explicit implementations exist for IEmployee and COM clients; C# callers reach
        /// them only after a cast to IEmployee, and each forwards to the base property.
        /// </summary>
        string IEmployee.EmployeeIdentifier
        {
            get
            {
                return base.EmployeeIdentifier;
            }
            set
            {
                base.EmployeeIdentifier = value;
            }
        }

        /// <summary>
        /// GetEmployeeByCode sends a code of this kind to the repository along with CompanyId.
        /// </summary>
        string IEmployee.EmployeeCode
        {
            get
            {
                return base.EmployeeCode;
            }
            set
            {
                base.EmployeeCode = value;
            }
        }

        string IEmployee.FirstNames
        {
            get
            {
                return base.FirstNames;
            }
            set
            {
                base.FirstNames = value;
            }
        }

        string IEmployee.LastNames
        {
            get
            {
                return base.LastNames;
            }
            set
            {
                base.LastNames = value;
            }
        }

        string IEmployee.Initials
        {
            get
            {
                return base.Initials;
            }
            set
            {
                base.Initials = value;
            }
        }

        string IEmployee.IdNumber
        {
            get
            {
                return base.IdNumber;
            }
            set
            {
                base.IdNumber = value;
            }
        }

        string IEmployee.LocaleCode
        {
            get
            {
                return base.LocaleCode;
            }
            set
            {
                base.LocaleCode = value;
            }
        }

        string IEmployee.Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        string IEmployee.PassportNumber
        {
            get
            {
                return base.PassportNumber;
            }
            set
            {
                base.PassportNumber = value;
            }
        }

        string IEmployee.PassportCountry
        {
            get
            {
                return base.PassportCountry;
            }
            set
            {
                base.PassportCountry = value;
            }
        }

        bool IEmployee.PayrollRecordComplete
        {
            get
            {
                return base.PayrollRecordComplete;
            }
            set
            {
                base.PayrollRecordComplete = value;
            }
        }

        string IEmployee.Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                base.Position = value;
            }
        }

        string IEmployee.TaxNumber
        {
            get
            {
                return base.TaxNumber;
            }
            set
            {
                base.TaxNumber = value;
            }
        }

        string IEmployee.TerminationCode
        {
            get
            {
                return base.TerminationCode;
            }
            set
            {
                base.TerminationCode = value;
            }
        }

        string IEmployee.TerminationReason
        {
            get
            {
                return base.TerminationReason;
            }
            set
            {
                base.TerminationReason = value;
            }
        }

        string IEmployee.Title
        {
            get
            {
                return base.Title;
            }
            set
            {
                base.Title = value;
            }
        }

        string IEmployee.Analysis1
        {
            get
            {
                return base.Analysis1;
            }
            set
            {
                base.Analysis1 = value;
            }
        }

        string IEmployee.Analysis2
        {
            get
            {
                return base.Analysis2;
            }
            set
            {
                base.Analysis2 = value;
            }
        }

        string IEmployee.BankName
        {
            get
            {
                return base.BankName;
            }
            set
            {
                base.BankName = value;
            }
        }

        string IEmployee.BankBranchCode
        {
            get
            {
                return base.BankBranchCode;
            }
            set
            {
                base.BankBranchCode = value;
            }
        }

        string IEmployee.BankBranchName
        {
            get
            {
                return base.BankBranchName;
            }
            set
            {
                base.BankBranchName = value;
            }
        }

        string IEmployee.AccountNo
        {
            get
            {
                return base.AccountNo;
            }
            set
            {
                base.AccountNo = value;
            }
        }
        /// <summary>
        /// A value set here does not survive Save, which sends Saved on the copy it stores.
        /// </summary>
        int IEmployee.SyncStatus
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
        /// Whatever is set here, Save stores the employee as opted in, without changing this
        /// object's value.
        /// </summary>
        bool IEmployee.TORBETOROptIn
        {
            get
            {
                return base.TORBETOROptIn;
            }
            set
            {
                base.TORBETOROptIn = value;
            }
        }




        #endregion





    }
}
