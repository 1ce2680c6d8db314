/*
 * Tests the local store behind the Com model classes: it creates the database, saves companies,
 * employees, payslips and users with their child rows, looks them up, and deletes child rows.
 * Several tests check the rule Save follows. A save where no compared field or child row changed
 * leaves DTStamp alone, while a change in one writes the record and moves DTStamp forward. Each
 * read uses a new model object, so every assertion checks what the database holds rather than an
 * object kept in memory.
 */
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;
using TORBETOR.SDK.Kernel.Security.Crypto;
using Xunit;
using Company = TORBETOR.SDK.Com.Kernel.Models.Company;
using Employee = TORBETOR.SDK.Com.Kernel.Models.Employee;
using Payslip = TORBETOR.SDK.Com.Kernel.Models.Payslip;
using User = TORBETOR.SDK.Com.Kernel.Models.User;

namespace TORBETOR.Tests
{
    /// <summary>
    /// The using aliases above make Company, Employee, Payslip and User mean the Com model classes,
    /// not the same-named entities in TORBETOR.SDK.Kernel.Models, which is imported too.
    /// </summary>
    public class LocalRecordsTests : DatabaseTest
    {
        [Fact]
        public void Initialize_CreatesTheDatabaseWithEveryTable_AndASecondProviderThrows()
        {
            var factory = new DbConnectionFactory();
            // The database file must not exist yet, so Initialize is the step that creates it
            // along with every table.
            Assert.False(File.Exists(DatabaseFile));

            factory.Initialize();

            Assert.True(File.Exists(DatabaseFile));
            using (var db = new Context())
            {
                Assert.Empty(db.Companies.ToList());
                Assert.Empty(db.CompanyAddresses.ToList());
                Assert.Empty(db.ConnectedBridges.ToList());
                Assert.Empty(db.Users.ToList());
                Assert.Empty(db.UserRoles.ToList());
                Assert.Empty(db.Employees.ToList());
                Assert.Empty(db.EmployeeAddresses.ToList());
                Assert.Empty(db.EmployeePhoneNumbers.ToList());
                Assert.Empty(db.EmployeeEmailAddresses.ToList());
                Assert.Empty(db.Payslips.ToList());
                Assert.Empty(db.PayslipPayments.ToList());
                Assert.Empty(db.PayslipDeductions.ToList());
                Assert.Empty(db.PayslipBenefits.ToList());
                Assert.Empty(db.PayslipCompanyContributions.ToList());
                Assert.Empty(db.PayslipAnnualLeaves.ToList());
                Assert.Empty(db.Settings.ToList());
            }
            Assert.True(factory.ProviderInitialized);
            // Assert.Throws needs exactly Exception, not a subclass, so both provider setters must
            // throw plain Exception once a provider is in place.
            Assert.Throws<Exception>(() => factory.SetVDbProvider());
            Assert.Throws<Exception>(() => factory.SetSqlProvider("Server=payroll;Database=TORBETOR;Integrated Security=true"));
        }

        [Fact]
        public void Company_IsStoredWhole_SavedAgainOnlyWhenChanged_AndLosesOnlyItsAddresses()
        {
            var company = NewCompany("C1");
            // A second address is added beside the one the company was built with, so the stored
            // company must hold both.
            ICompanyAddress second = company.AddAddress();
            second.Line1 = "PO Box 12";
            company.Save();

            // GetCompany brings back the addresses, users and bridge with the company, which the
            // following asserts read.
            var stored = new Company().GetCompany(company.Id);
            Assert.Equal(new[] { "1 Main Road", "PO Box 12" }, stored.Addresses.Select(a => a.Line1).OrderBy(l => l));
            Assert.Equal("admin", stored.Users.Single().PayrollUserName);
            Assert.Equal("Administrator", new User(company.Id).SearchForUserByPayrollUserId("U1").Roles.Single().RoleName);
            Assert.Equal("PAYROLL", ((IConnectedBridge)stored.ConnectedBridgeInfo).ProductCode);
            Assert.Equal((int)TORBETOR.SDK.Kernel.SyncStatus.Saved, ((ICompany)stored).SyncStatus);
            Assert.Equal(company.Id, new Company().GetCompanyByIdentifier("C1").Id);

            var stamp = stored.DTStamp;
            stored.Save();
            Assert.Equal(stamp, new Company().GetCompany(company.Id).DTStamp);

            ((ICompany)stored).Telephone = "021 555 0100";
            stored.Save();
            var changed = new Company().GetCompany(company.Id);
            Assert.Equal("021 555 0100", ((ICompany)changed).Telephone);
            Assert.True(changed.DTStamp > stamp);

            // DeleteLinkedInfo removes only the addresses; the single user and the PAYROLL bridge
            // stay.
            changed.DeleteLinkedInfo();
            var bare = new Company().GetCompany(company.Id);
            Assert.Empty(bare.Addresses);
            Assert.Single(bare.Users);
            Assert.Equal("PAYROLL", ((IConnectedBridge)bare.ConnectedBridgeInfo).ProductCode);
        }

        [Fact]
        public void CompanyChange_IsACompanyFieldAddressUserOrBridgeField_NotAnUncomparedField()
        {
            var company = NewCompany("C2");
            company.Save();
            var stamp = new Company().GetCompany(company.Id).DTStamp;

            var loaded = new Company().GetCompany(company.Id);
            ((ICompany)loaded).ExternalId = "not compared";
            // ExternalId is not among the compared fields, so this save does not move DTStamp.
            loaded.Save();
            Assert.Equal(stamp, new Company().GetCompany(company.Id).DTStamp);

            loaded = new Company().GetCompany(company.Id);
            ((ICompanyAddress)loaded.Addresses[0]).PostalCode = "7700";
            // An address field, a user field and a bridge field each count as a change, and each
            // is written, as the reads that follow show.
            loaded.Save();
            Assert.Equal("7700", new Company().GetCompany(company.Id).Addresses[0].PostalCode);

            loaded = new Company().GetCompany(company.Id);
            loaded.Users[0].PayrollUserName = "payroll-admin";
            loaded.Save();
            Assert.Equal("payroll-admin", new Company().GetCompany(company.Id).Users[0].PayrollUserName);

            loaded = new Company().GetCompany(company.Id);
            loaded.ConnectedBridgeInfo.Expires = new DateTime(2027, 6, 30);
            loaded.Save();
            Assert.Equal(new DateTime(2027, 6, 30), new Company().GetCompany(company.Id).ConnectedBridgeInfo.Expires);
        }

        [Fact]
        public void Employees_AreStoredWithChildren_FoundByIdIdentifierAndCode_AndLoseTheirChildren()
        {
            var company = NewCompany("C3");
            company.Save();
            var withIdentifier = NewEmployee(company, "E1", "001");
            // This employee has a null identifier and is looked up by its code below.
            var withoutIdentifier = NewEmployee(company, null, "002");
            withIdentifier.Save();
            withoutIdentifier.Save();

            var stored = new Employee().GetEmployee(withIdentifier.Id);
            Assert.Equal("12 Long Street", ((IEmployeeAddress)stored.Addresses.Single()).AddressLine1);
            Assert.Equal("0821234567", ((IEmployeePhoneNumber)stored.PhoneNumbers.Single()).Number);
            Assert.Equal("001@example.com", ((IEmployeeEmailAddress)stored.EmailAddresses.Single()).EmailAddress);
            var search = new Employee(company.Id);
            Assert.Equal(withIdentifier.Id, search.GetEmployeeByIdentifier("E1").Id);
            Assert.Equal(withoutIdentifier.Id, search.GetEmployeeByCode("002").Id);
            // Code 001 belongs to the employee with identifier E1, and a lookup by code does not
            // return it.
            Assert.Null(search.GetEmployeeByCode("001"));

            var stamp = stored.DTStamp;
            stored.Save();
            Assert.Equal(stamp, new Employee().GetEmployee(withIdentifier.Id).DTStamp);

            IEmployee noEndDate = new Employee().GetEmployee(withIdentifier.Id);
            // Assigning the read value back leaves it at DateTime.MinValue, so an employee saved
            // without an end date reads and keeps MinValue.
            noEndDate.WorkEndDate = noEndDate.WorkEndDate;
            Assert.Equal(DateTime.MinValue, noEndDate.WorkEndDate);

            stored.DeleteLinkedInfo();
            var bare = new Employee().GetEmployee(withIdentifier.Id);
            Assert.Empty(bare.Addresses);
            Assert.Empty(bare.PhoneNumbers);
            Assert.Empty(bare.EmailAddresses);

#pragma warning disable 618
            // DeleteEmployee is marked obsolete; it deletes by code and returns true, after which
            // GetEmployee gives null for that id.
            Assert.True(search.DeleteEmployee("002"));
#pragma warning restore 618
            Assert.Null(new Employee().GetEmployee(withoutIdentifier.Id));
        }

        [Fact]
        public void EmployeeChange_IsAComparedFieldOrChild_NotTheSyncStatus()
        {
            var company = NewCompany("C4");
            company.Save();
            var employee = NewEmployee(company, "E1", "001");
            employee.Save();
            var stamp = new Employee().GetEmployee(employee.Id).DTStamp;

            IEmployee loaded = new Employee().GetEmployee(employee.Id);
            // SyncStatus is not compared, so this save keeps the old DTStamp.
            loaded.SyncStatus = 1;
            loaded.Save();
            Assert.Equal(stamp, new Employee().GetEmployee(employee.Id).DTStamp);

            loaded = new Employee().GetEmployee(employee.Id);
            ((IEmployeeEmailAddress)loaded.EmailAddresses[0]).EmailAddress = "001@EXAMPLE.com";
            // Only the letter case of the email differs, yet the new address is written, so the
            // comparison is case-sensitive.
            loaded.Save();
            Assert.Equal("001@EXAMPLE.com", ((IEmployeeEmailAddress)new Employee().GetEmployee(employee.Id).EmailAddresses[0]).EmailAddress);

            loaded = new Employee().GetEmployee(employee.Id);
            ((IEmployeePhoneNumber)loaded.PhoneNumbers[0]).IsMainNumber = false;
            // A change to the bool IsMainNumber on a phone row is written as well.
            loaded.Save();
            Assert.False(((IEmployeePhoneNumber)new Employee().GetEmployee(employee.Id).PhoneNumbers[0]).IsMainNumber);
        }

        [Fact]
        public void Payslip_IsStoredWithEveryLine_FoundByIdReferenceAndEmployee_AndLosesItsLines()
        {
            var company = NewCompany("C5");
            company.Save();
            var employee = NewEmployee(company, "E1", "001");
            employee.Save();
            var payslip = NewPayslip(employee, "2026-11/001");
            payslip.Save();

            // GetPaysplip, spelled as it stands, loads the payslip with its five kinds of lines.
            var stored = new Payslip().GetPaysplip(payslip.Id);
            Assert.Equal("Basic salary", ((IPayslipPayment)stored.Payments.Single()).Description);
            // Each line kind holds exactly one row, and the totals asserted are the ones the
            // payslip was built with.
            Assert.Equal(4500, ((IPayslipDeduction)stored.Deductions.Single()).Total);
            Assert.Equal("Medical aid", ((IPayslipBenefit)stored.Benefits.Single()).Description);
            Assert.Equal(250, ((IPayslipCompanyContribution)stored.CompanyContributions.Single()).Total);
            Assert.Equal(10, ((IPayslipAnnualLeave)stored.AnnualLeaves.Single()).TotalToDate);
            Assert.Equal(25000, stored.TotalGross);
            Assert.Equal(payslip.Id, new Payslip().GetPayslipByReference("2026-11/001").Id);
            Assert.Equal(payslip.Id, new Payslip().GetPayslipByEmpAndReference("2026-11/001", Guid.Parse(employee.Id)).Id);
            // The reference matches, but an unknown employee id gives null.
            Assert.Null(new Payslip().GetPayslipByEmpAndReference("2026-11/001", Guid.NewGuid()));

            stored.DeletePayslipLines();
            var bare = new Payslip().GetPaysplip(payslip.Id);
            Assert.Empty(bare.Payments);
            Assert.Empty(bare.Deductions);
            Assert.Empty(bare.Benefits);
            Assert.Empty(bare.CompanyContributions);
            Assert.Empty(bare.AnnualLeaves);
        }

        [Fact]
        public void PayslipRef_DerivesTheSameIdForTheSameReference()
        {
            // Id comes from Ref alone: equal references give equal ids, different references give
            // different ones, and here the id is not the empty Guid.
            var first = new Payslip { Ref = "2026-11/001" };
            var again = new Payslip { Ref = "2026-11/001" };
            var other = new Payslip { Ref = "2026-12/001" };

            Assert.Equal(first.Id, again.Id);
            Assert.NotEqual(first.Id, other.Id);
            Assert.NotEqual(Guid.Empty.ToString(), first.Id);
        }

        [Fact]
        public void DeleteOldPayslips_RemovesThatCompanysUpToDatePayslipsUpToThePeriodForThatFrequency()
        {
            var company = NewCompany("C6");
            company.Save();
            var other = NewCompany("C7");
            other.Save();
            var employee = NewEmployee(company, "E1", "001");
            employee.Save();
            var otherEmployee = NewEmployee(other, "E1", "001");
            otherEmployee.Save();
            // Saved sets SyncStatus before Save, so each payslip is stored with the status it is
            // given.
            Payslip Saved(Employee e, string reference, int period, int frequency, int status)
            {
                var p = NewPayslip(e, reference, period, frequency);
                ((IPayslip)p).SyncStatus = status;
                p.Save();
                return p;
            }
            var old = Saved(employee, "old", 10, 3, 1);
            var current = Saved(employee, "current", 11, 3, 1);
            var weekly = Saved(employee, "weekly", 10, 1, 1);
            var pending = Saved(employee, "pending", 10, 3, 2);
            var otherCompanys = Saved(otherEmployee, "other", 10, 3, 1);

            // Period 10, frequency 3 and company C6 together with status 1 match only old. current
            // has period 11, weekly has frequency 1, pending has status 2, and other belongs to
            // C7, so each of them is kept.
            new Payslip().DeleteOldPayslips(10, 3, "C6");

            Assert.Null(new Payslip().GetPayslipByReference("old"));
            Assert.NotNull(new Payslip().GetPayslipByReference("current"));
            Assert.NotNull(new Payslip().GetPayslipByReference("weekly"));
            Assert.NotNull(new Payslip().GetPayslipByReference("pending"));
            Assert.NotNull(new Payslip().GetPayslipByReference("other"));
        }

        [Fact]
        public void Users_AreStoredWithRoles_FoundByIdAndName_AndLogInWithTheRightPasswordOnly()
        {
            var company = NewCompany("C8");
            company.Save();
            var user = new User(company.Id);
            user.PayrollUserId = "U7";
            user.PayrollUserName = "clerk";
            user.Active = true;
            user.SageIdUUId = Guid.NewGuid().ToString();
            // SetPasswordHash stores a hash, and GetPasswordHash gives the same value for the same
            // password, which is how the stored value is checked below.
            user.SetPasswordHash("s3cret-password");
            user.AddRole().RoleName = "Payroll clerk";
            user.Save();

            var search = new User(company.Id);
            Assert.Equal("Payroll clerk", search.SearchForUserByPayrollUserId("U7").Roles.Single().RoleName);
            Assert.Equal("U7", search.SearchForUserByPayrollUserName("clerk").PayrollUserId);
            // The user was saved with Active set, so an active user is found.
            Assert.NotNull(search.GetActiveByPayrollUserId());
            Assert.Equal(user.GetPasswordHash("s3cret-password"), search.SearchForUserByPayrollUserName("clerk").PayrollUserPassword);
            Assert.NotNull(Users.LogInUser("clerk", "s3cret-password", Guid.Parse(company.Id)));
            Assert.Null(Users.LogInUser("clerk", "wrong", Guid.Parse(company.Id)));
        }

        [Fact]
        public void LogIn_UpgradesAShortPlainStoredPasswordToItsHash()
        {
            var company = NewCompany("C9");
            company.Save();
            // PayrollUserPassword is set directly, so the plain text is stored as given.
            var user = new User(company.Id) { PayrollUserId = "U8", PayrollUserName = "legacy", PayrollUserPassword = "plain123" };
            user.Save();

            Assert.NotNull(Users.LogInUser("legacy", "plain123", Guid.Parse(company.Id)));

            // After a successful log-in the stored value is the SHA-256 hash of the password in
            // place of the plain text.
            Assert.Equal(HashUtil.Sha256("plain123"), new User(company.Id).SearchForUserByPayrollUserName("legacy").PayrollUserPassword);
        }
    }
}
