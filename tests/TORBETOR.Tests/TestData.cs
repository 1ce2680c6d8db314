/*
 * Gives every database test its own empty database file and builds the records the sync tests
 * save: a company with an address, a user with a role and a bridge; an employee with an address,
 * phone number and e-mail; and a payslip with one line of each kind. The connection string is
 * shared static state that each test constructor overwrites, so parallel test runs are switched
 * off for the whole assembly.
 */
using System;
using System.IO;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using Xunit;
using Company = TORBETOR.SDK.Com.Kernel.Models.Company;
using Employee = TORBETOR.SDK.Com.Kernel.Models.Employee;
using Payslip = TORBETOR.SDK.Com.Kernel.Models.Payslip;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORBETOR.Tests
{
    /// <summary>
    /// Each test gets its own database file, with VistaDB chosen through the COM
    /// DbConnectionFactory as the payroll program chooses it.
    /// </summary>
    [Trait("Category", "Database")]
    public abstract class DatabaseTest
    {
        /// <summary>
        /// A new Guid per test instance gives each test a new file in a shared temp folder.
        /// </summary>
        protected readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), "torbetor-tests", Guid.NewGuid().ToString("N") + ".vdb6");

        protected DatabaseTest()
        {
            var factory = new DbConnectionFactory();
            // The provider is set only when the factory reports it is not yet initialized, so
            // repeated constructors skip it.
            if (!factory.ProviderInitialized)
            {
                factory.SetVDbProvider();
            }
            // Set in every constructor, so later contexts open this test's file.
            Context.DbConnectionFactory.ConnectionString = "Data Source=" + DatabaseFile;
        }

        /// <summary>A company with one address, one user with a role, and its bridge, not yet saved.</summary>
        protected static Company NewCompany(string identifier, string siteCode = "SITE-1")
        {
            var company = new Company();
            ICompany c = company;
            c.Id = Guid.NewGuid().ToString();
            c.CompanyIdentifier = identifier;
            c.Name = "Acme " + identifier;
            c.SiteCode = siteCode;
            c.ProductID = 1;
            c.CountryCode = "ZA";
            c.Active = true;
            // Companies start opted in, so tests that need a company that is not opted in set that
            // themselves.
            c.TORBETOROptIn = true;
            ICompanyAddress address = company.AddAddress();
            address.Line1 = "1 Main Road";
            address.City = "Cape Town";
            address.PostalCode = "8001";
            address.Country = "ZA";
            var user = company.AddUser();
            user.PayrollUserId = "U1";
            user.PayrollUserName = "admin";
            user.Email = identifier.ToLowerInvariant() + "@example.com";
            user.Active = true;
            user.SyncActive = true;
            // Each user gets a fresh UUId. The desktop test uses it to name the registry key.
            user.SageIdUUId = Guid.NewGuid().ToString();
            user.AddRole().RoleName = "Administrator";
            // The bridge fields are filled in before the first save, and the sync reads the
            // product name back later.
            IConnectedBridge bridge = company.ConnectedBridgeInfo;
            bridge.ProductName = "Payroll";
            bridge.ProductCode = "PAYROLL";
            bridge.ProductLicenseType = "Standard";
            bridge.LicenseProvider = "Reseller";
            bridge.Version = "1.0";
            bridge.Locale = "en-ZA";
            return company;
        }

        /// <summary>An employee of the company with an address, a phone number and an e-mail, not yet saved.</summary>
        protected static Employee NewEmployee(Company company, string identifier, string code)
        {
            var employee = new Employee(company.Id);
            IEmployee e = employee;
            e.Id = Guid.NewGuid().ToString();
            e.EmployeeIdentifier = identifier;
            e.EmployeeCode = code;
            e.Name = "Employee " + code;
            // The first names are longer than two characters, so a default employee passes the
            // rule that the short-name test breaks.
            e.FirstNames = "Thandi";
            e.LastNames = "Nkosi";
            // The id and tax numbers are non-empty so that the 422 test can see them cleared.
            e.IdNumber = "8001015009087";
            e.TaxNumber = "0123456789";
            e.WorkStartDate = new DateTime(2020, 3, 1);
            IEmployeeAddress address = employee.AddAddress();
            address.Type = "Residential";
            address.AddressLine1 = "12 Long Street";
            address.City = "Cape Town";
            address.PostalCode = "8000";
            IEmployeePhoneNumber phone = employee.AddPhoneNumber();
            phone.Type = "Mobile";
            phone.Number = "0821234567";
            phone.IsMainNumber = true;
            IEmployeeEmailAddress email = employee.AddEmailAddress();
            email.Type = "Work";
            email.EmailAddress = code + "@example.com";
            email.IsMainEmail = true;
            return employee;
        }

        /// <summary>A payslip of the employee with one line of every kind, marked for sync, not yet saved.</summary>
        protected static Payslip NewPayslip(Employee employee, string reference, int periodNumber = 11, int payFrequency = 3)
        {
            // The payslip is added through the employee, which ties it to that employee.
            var payslip = employee.AddPayslip();
            IPayslip p = payslip;
            p.Ref = reference;
            p.PeriodNumber = periodNumber;
            p.PayFrequency = payFrequency;
            p.PaymentMethod = 3;
            // Marked Saved so that the next pass picks it up.
            p.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
            p.PayPeriodFrom = new DateTime(2026, 11, 1);
            p.PayPeriodTo = new DateTime(2026, 11, 30);
            // The totals agree with each other: 160 hours at 156.25 gives the 25000 payment, which
            // is the gross, and 25000 minus 5000 in deductions gives the 20000 net.
            p.TotalGross = 25000;
            p.TotalDeductions = 5000;
            p.TotalNettSalary = 20000;
            IPayslipPayment payment = payslip.AddPayment();
            payment.Description = "Basic salary";
            payment.Hours = 160;
            payment.Rate = 156.25;
            payment.Total = 25000;
            IPayslipDeduction deduction = payslip.AddDeduction();
            deduction.Description = "PAYE";
            deduction.Total = 4500;
            IPayslipBenefit benefit = payslip.AddBenefit();
            benefit.Description = "Medical aid";
            benefit.Total = 1200;
            IPayslipCompanyContribution contribution = payslip.AddCompanyContribution();
            contribution.Description = "UIF";
            contribution.Total = 250;
            IPayslipAnnualLeave leave = payslip.AddAnnualLeave();
            leave.Description = "Annual leave";
            leave.TotalPeriod = 1.25;
            leave.TotalToDate = 10;
            return payslip;
        }
    }
}
