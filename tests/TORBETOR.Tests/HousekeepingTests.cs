/*
 * Tests the batched clean-up jobs on the local database: deleting old inactive companies, deleting
 * old payslips, and setting one company's employee opt-in flag. Each test saves records and
 * back-dates their DTStamp through Stamp. It then runs the job in its own Context and reads the
 * result back in a fresh one, so nothing cached by the job's context can hide what was written.
 */
using System;
using System.Linq;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;
using Xunit;

namespace TORBETOR.Tests
{
    public class HousekeepingTests : DatabaseTest
    {
        /// <summary>
        /// find looks the entity up in the same Context that saves it, so the new stamp is tracked
        /// and written; the StampedEntity constraint is what gives access to DTStamp.
        /// </summary>
        private static void Stamp<T>(Func<Context, T> find, DateTime stamp) where T : StampedEntity
        {
            using (var db = new Context())
            {
                find(db).DTStamp = stamp;
                db.SaveChanges();
            }
        }

        [Fact]
        public void DeleteOldCompanies_DeletesInactiveCompaniesStampedBeforeTheDays_InBatches()
        {
            var oldInactive = new[] { NewCompany("A1"), NewCompany("A2"), NewCompany("A3") };
            var recentInactive = NewCompany("B1");
            var oldActive = NewCompany("B2");
            foreach (var company in oldInactive.Append(recentInactive))
            {
                ((ICompany)company).Active = false;
            }
            foreach (var company in oldInactive.Append(recentInactive).Append(oldActive))
            {
                company.Save();
            }
            // Back-dating comes after every Save, since saving a changed record moves DTStamp
            // forward. A1 to A3 end up 61 days old and inactive, B1 is inactive but fresh, and B2
            // is old but active.
            foreach (var company in oldInactive.Append(oldActive))
            {
                Stamp(db => db.Companies.Find(Guid.Parse(company.Id)), DateTime.Now.AddDays(-61));
            }

            using (var db = new Context())
            {
                // Sixty days with 2 as the batch size: the three matching companies take two
                // batches, so all three must go for the assertion below to hold.
                Companies.DeleteOldCompanies(db, 60, 2);
            }

            using (var db = new Context())
            {
                Assert.Equal(new[] { "B1", "B2" }, db.Companies.Select(c => c.CompanyIdentifier).OrderBy(i => i).ToArray());
                // Only B1's and B2's bridge rows remain, so deleting a company also deletes its
                // connected bridges.
                Assert.Equal(2, db.ConnectedBridges.Count());
            }
        }

        [Fact]
        public void GetCompanies_ReturnsThoseWithTheActiveFlagThatHaveATenant()
        {
            var inactive = NewCompany("A1");
            ((ICompany)inactive).Active = false;
            var inactiveWithoutTenant = NewCompany("A2");
            ((ICompany)inactiveWithoutTenant).Active = false;
            var active = NewCompany("A3");
            foreach (var company in new[] { inactive, inactiveWithoutTenant, active })
            {
                company.Save();
            }
            // Only A1 and A3 get a tenant; A2 stays without one and is left out of both results
            // although it is inactive.
            foreach (var company in new[] { inactive, active })
            {
                using (var db = new Context())
                {
                    db.Companies.Find(Guid.Parse(company.Id)).TenantId = Guid.NewGuid();
                    db.SaveChanges();
                }
            }

            // false gives the inactive companies and true the active ones, each only among those
            // with a tenant.
            Assert.Equal("A1", Companies.GetCompanies(false).Single().CompanyIdentifier);
            Assert.Equal("A3", Companies.GetCompanies(true).Single().CompanyIdentifier);
        }

        [Fact]
        public void PayslipHousekeeping_DeletesOldPayslips_AndAllOfOneCompanysPayslips_InBatches()
        {
            var company = NewCompany("A1");
            company.Save();
            var other = NewCompany("A2");
            other.Save();
            var employee = NewEmployee(company, "E1", "001");
            employee.Save();
            var otherEmployee = NewEmployee(other, "E1", "001");
            otherEmployee.Save();
            foreach (var reference in new[] { "old-1", "old-2", "old-3", "new" })
            {
                NewPayslip(employee, reference).Save();
            }
            NewPayslip(otherEmployee, "other").Save();
            foreach (var reference in new[] { "old-1", "old-2", "old-3" })
            {
                // Three of the first employee's payslips become 91 days old, one day past the
                // 90-day limit; new and the other company's payslip keep the stamp from saving.
                Stamp(db => db.Payslips.Single(p => p.Ref == reference), DateTime.Now.AddDays(-91));
            }

            using (var db = new Context())
            {
                Payslips.DeleteOldPayslips(db, 90, 2);
            }
            using (var db = new Context())
            {
                Assert.Equal(new[] { "new", "other" }, db.Payslips.Select(p => p.Ref).OrderBy(r => r).ToArray());
            }

            using (var db = new Context())
            {
                // Scoped to the first company with 90 days, this has nothing left to delete: the
                // old payslips are already gone and new is recent.
                Payslips.DeleteCompanyOldPayslips(db, 90, 1, Guid.Parse(company.Id));
            }
            using (var db = new Context())
            {
                Assert.Equal(new[] { "new", "other" }, db.Payslips.Select(p => p.Ref).OrderBy(r => r).ToArray());
            }

            using (var db = new Context())
            {
                // With 0 days every payslip of the company counts as old, so new goes too, while
                // the other company's payslip stays.
                Payslips.DeleteCompanyOldPayslips(db, 0, 1, Guid.Parse(company.Id));
            }
            using (var db = new Context())
            {
                Assert.Equal("other", db.Payslips.Single().Ref);
                // One payment row remains, the one belonging to other, so a payslip's lines are
                // deleted with it.
                Assert.Equal(1, db.PayslipPayments.Count());
            }
        }

        [Fact]
        public void UpdateEmployeeTORBETOROptIn_SetsTheFlagOnEveryEmployeeOfThatCompanyOnly()
        {
            var company = NewCompany("A1");
            company.Save();
            var other = NewCompany("A2");
            other.Save();
            foreach (var code in new[] { "001", "002", "003" })
            {
                NewEmployee(company, "E" + code, code).Save();
            }
            NewEmployee(other, "E001", "001").Save();

            // Three employees with 2 as the batch size take two batches; the other company's
            // employee must keep the flag it was saved with, which is true.
            Employees.UpdateEmployeeTORBETOROptIn(Guid.Parse(company.Id), false, 2);

            using (var db = new Context())
            {
                var companyId = Guid.Parse(company.Id);
                Assert.All(db.Employees.Where(e => e.CompanyId == companyId).ToList(), e => Assert.False(e.TORBETOROptIn));
                Assert.True(db.Employees.Single(e => e.CompanyId != companyId).TORBETOROptIn);
            }
        }
    }
}
