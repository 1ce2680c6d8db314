// Does the part of the payroll program that loads the SDK through COM (that program is not on
// this machine): chooses the database, points the cloud at this machine, keeps a company with its
// employees and a payslip, runs the sync and prints what each record holds afterwards.
using System;
using System.IO;
using System.Linq;
using Payroll.LANMETRA;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;
using Company = TORBETOR.SDK.Com.Kernel.Models.Company;
using Employee = TORBETOR.SDK.Com.Kernel.Models.Employee;
using Payslip = TORBETOR.SDK.Com.Kernel.Models.Payslip;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The print below reads Context.DbConnectionFactory, so it relies on these calls
            // having set the provider.
            var factory = new DbConnectionFactory();
            factory.SetVDbProvider();
            factory.Initialize();
            Console.WriteLine($"Database: {Context.DbConnectionFactory.ConnectionString}");

            using (var db = new Context())
            {
                // The first settings row is reused, or one is added when the table is empty, so
                // repeated runs keep a single row. DbSet.Add returns the added entity, and
                // SaveChanges writes either case.
                var setting = db.Settings.FirstOrDefault() ?? db.Settings.Add(new Setting());
                setting.AuthType = (int)Sync.AuthType.Cloud;
                setting.CloudAPIDomain = "localhost";
                setting.CloudIDDomain = "localhost";
                setting.CloudClientID = "payroll-sdk";
                setting.Audience = "https://localhost/api";
                setting.PSDeleteDays = 90;
                db.SaveChanges();
            }

            var company = new Company();
            ICompany c = company;
            c.Id = Guid.NewGuid().ToString();
            // A timestamp down to the second keeps identifiers from earlier runs apart. Two runs
            // within the same second would share one.
            c.CompanyIdentifier = "EX-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            c.Name = "Example Trading";
            c.SiteCode = "SITE-EXAMPLE";
            c.ProductID = 1;
            c.CountryCode = "ZA";
            c.Active = true;
            c.TORBETOROptIn = true;
            ICompanyAddress address = company.AddAddress();
            address.Line1 = "1 Main Road";
            address.City = "Cape Town";
            address.PostalCode = "8001";
            address.Country = "ZA";
            var user = company.AddUser();
            user.PayrollUserId = "1";
            user.PayrollUserName = "admin";
            user.Email = "admin@example.com";
            user.Active = true;
            user.AddRole().RoleName = "Administrator";
            IConnectedBridge bridge = company.ConnectedBridgeInfo;
            bridge.ProductName = "Payroll";
            bridge.ProductCode = "PAYROLL";
            bridge.ProductLicenseType = "Standard";
            company.Save();

            // ToArray runs the Select once, which saves each employee here before the payslip and
            // the sync are created. Left lazy, employees[0] and the foreach below would each build
            // and save fresh employees.
            var employees = new[] { ("E001", "Thandi", "Nkosi"), ("E002", "Pieter", "van Wyk") }.Select(e =>
            {
                var employee = new Employee(company.Id);
                IEmployee ie = employee;
                ie.Id = Guid.NewGuid().ToString();
                ie.EmployeeIdentifier = e.Item1;
                ie.EmployeeCode = e.Item1;
                ie.FirstNames = e.Item2;
                ie.LastNames = e.Item3;
                ie.Name = e.Item2 + " " + e.Item3;
                ie.IdNumber = "8001015009087";
                IEmployeeAddress home = employee.AddAddress();
                home.Type = "Residential";
                home.AddressLine1 = "12 Long Street";
                home.City = "Cape Town";
                IEmployeePhoneNumber phone = employee.AddPhoneNumber();
                phone.Number = "0821234567";
                phone.IsMainNumber = true;
                IEmployeeEmailAddress email = employee.AddEmailAddress();
                // The local part of the address is the lower-cased code, so E001 gives e001.
                email.EmailAddress = e.Item1.ToLowerInvariant() + "@example.com";
                email.IsMainEmail = true;
                employee.Save();
                return employee;
            }).ToArray();

            var payslip = employees[0].AddPayslip();
            IPayslip p = payslip;
            // The reference starts with the company identifier and ends with the employee code. It
            // is used again below to find the stored payslip.
            p.Ref = c.CompanyIdentifier + "/2026-11/E001";
            p.PeriodNumber = 11;
            p.PayFrequency = 3;
            // The lines agree with the totals: one payment of 25000 less one deduction of 4500
            // gives the nett 20500.
            p.TotalGross = 25000;
            p.TotalNettSalary = 20500;
            p.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
            IPayslipPayment salary = payslip.AddPayment();
            salary.Description = "Basic salary";
            salary.Total = 25000;
            IPayslipDeduction paye = payslip.AddDeduction();
            paye.Description = "PAYE";
            paye.Total = 4500;
            payslip.Save();

            // Wait blocks Main until the sync finishes and rethrows any failure wrapped in an
            // AggregateException.
            new Sync("example-secret").SyncChanges().Wait();

            // Each record is read back by id or reference, so the output shows what the sync left
            // stored rather than the objects built above.
            ICompany stored = new Company().GetCompany(company.Id);
            Console.WriteLine($"Company {stored.CompanyIdentifier} '{stored.Name}': SyncStatus {stored.SyncStatus}, StatusCode {stored.StatusCode}, Error '{stored.Error}', bridge business '{stored.ConnectedBridgeInfo.BusinessId}'");
            foreach (var employee in employees)
            {
                IEmployee e = new Employee().GetEmployee(employee.Id);
                Console.WriteLine($"Employee {e.EmployeeCode} {e.Name}: SyncStatus {e.SyncStatus}, {e.Addresses.Length} address, {e.PhoneNumbers.Length} phone, {e.EmailAddresses.Length} e-mail");
            }
            var storedPayslip = new Payslip().GetPayslipByReference(p.Ref);
            // The line count adds payments and deductions, so this payslip shows 2.
            Console.WriteLine($"Payslip {storedPayslip.Ref}: SyncStatus {((IPayslip)storedPayslip).SyncStatus}, gross {storedPayslip.TotalGross}, {storedPayslip.Payments.Length + storedPayslip.Deductions.Length} lines, EvPayrollId '{storedPayslip.EvPayrollId}'");

            // GetTempFileName creates both files empty. The input gets two lines of text for
            // ProcessFile to sign into the output.
            var input = Path.GetTempFileName();
            var output = Path.GetTempFileName();
            File.WriteAllText(input, "EMP|E001|25000.00\nEMP|E002|18000.00\n");
            new UtHMACSHA1().ProcessFile(input, output, "example-seed");
            var signed = File.ReadAllText(output);
            // Forty characters is the length of a 20-byte SHA-1 value in hex. An output shorter
            // than that makes Substring throw.
            Console.WriteLine($"Signed payroll file: HMAC-SHA1 {signed.Substring(signed.Length - 40)}");
        }
    }
}
