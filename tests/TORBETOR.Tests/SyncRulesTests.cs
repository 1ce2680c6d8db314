/*
 * Pins down how the sync picks records and reacts to each cloud status code. Each test starts from
 * one saved company with one employee and one payslip. SendEmployee and SendPayslip first apply
 * the test's changes to the stored row. They then point a service at a ScriptedCloud, run a single
 * sync call against it and return the row as stored afterwards, together with the requests the
 * cloud received. Assertions on SyncStatus, RetryCount and the returned ids are read from that
 * stored row, not from the copy that was sent.
 */
using System;
using System.Data.Entity;
using System.Linq;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo;
using TORBETOR.SDK.Kernel.Repo.Services;
using Xunit;
using Employee = TORBETOR.SDK.Kernel.Models.Employee;
using Payslip = TORBETOR.SDK.Kernel.Models.Payslip;

namespace TORBETOR.Tests
{
    public class SyncRulesTests : CloudTest
    {
        private readonly SDK.Com.Kernel.Models.Company company;
        private readonly Guid employeeId;
        private readonly Guid payslipId;

        /// <summary>
        /// Cloud settings are written before any record is created, and the two Guids are kept so
        /// that every test can reload the same rows.
        /// </summary>
        public SyncRulesTests()
        {
            WriteSettings(Sync.AuthType.Cloud);
            company = NewCompany("R1");
            company.Save();
            var employee = NewEmployee(company, "E1", "001");
            employee.Save();
            var payslip = NewPayslip(employee, "2026-11/001");
            payslip.Save();
            employeeId = Guid.Parse(employee.Id);
            payslipId = Guid.Parse(payslip.Id);
        }

        /// <summary>
        /// The employee is loaded with its addresses, phone numbers and e-mail addresses and
        /// without change tracking. The sync therefore gets a detached snapshot, and the outcome is
        /// read back separately through Stored.
        /// </summary>
        private static Employee LoadEmployee(Context db, Guid id)
        {
            return db.Employees.Include(e => e.Addresses).Include(e => e.PhoneNumbers).Include(e => e.EmailAddresses)
                .AsNoTracking().Single(e => e.Id == id);
        }

        private (Employee Stored, ScriptedCloud Cloud) SendEmployee(Action<Employee> arrange, params (int, string)[] script)
        {
            // The arrange step runs before the cloud exists, so it changes only the stored
            // starting state and never the script.
            Update(employeeId, arrange);
            using (var cloud = new ScriptedCloud(script))
            using (var db = new Context())
            {
                var service = new EmployeeService("token");
                service.ServiceSettings.APIDomainUrl = cloud.Url;
                // Wait blocks until the sync call finishes, so by the time the row is read back
                // every scripted answer has been handled. The cloud is returned after disposal,
                // because only its request list is used.
                new Sync().SyncEmployeeChanges(db, service, Guid.NewGuid(), LoadEmployee(db, employeeId), "PayrollProfessional").Wait();
                return (Stored<Employee>(employeeId.ToString()), cloud);
            }
        }

        private (Payslip Stored, ScriptedCloud Cloud) SendPayslip(Action<Payslip> arrange, params (int, string)[] script)
        {
            // Every payslip send first gives the employee a fresh ErmId, so the payslip always
            // belongs to an employee that already has one.
            Update(employeeId, (Employee e) => e.ErmId = Guid.NewGuid());
            Update(payslipId, arrange);
            using (var cloud = new ScriptedCloud(script))
            using (var db = new Context())
            {
                var service = new PayslipService("token");
                service.ServiceSettings.APIDomainUrl = cloud.Url;
                var storedCompany = Stored(company);
                // The tenant is set only on the loaded company copy handed to SyncPayslip.
                storedCompany.TenantId = Guid.NewGuid();
                var payslip = db.Payslips.Include(p => p.PayslipPayments).Include(p => p.PayslipDeductions).Include(p => p.PayslipBenefits)
                    .Include(p => p.PayslipCompanyContributions).Include(p => p.PayslipAnnualLeaves).AsNoTracking().Single(p => p.Id == payslipId);
                new Sync().SyncPayslip(db, service, storedCompany, LoadEmployee(db, employeeId), payslip).Wait();
                return (Stored<Payslip>(payslipId.ToString()), cloud);
            }
        }

        [Fact]
        public void Sync_SelectsPendingEmployeesAndPayslipsBelowTheirRetryCeilings()
        {
            var companyId = Guid.Parse(company.Id);
            // Each tuple holds SyncStatus, RetryCount, termination code and whether an ErmId is
            // set. Only 0, 1 and 5 are expected back. Status 3 is picked at retry 11 but not at
            // 12, status 1 is never picked, and a terminated employee is picked only when it
            // already has an ErmId (4 versus 5).
            var employees = new[] { (2, 0, "", false), (3, 11, "", false), (3, 12, "", false), (1, 0, "", false), (2, 0, "RES", false), (2, 0, "RES", true) }
                .Select((s, i) =>
                {
                    var e = NewEmployee(company, "S" + i, "10" + i);
                    ((SDK.Com.Kernel.Models.Interfaces.IEmployee)e).TerminationCode = s.Item3;
                    e.Save();
                    Update(Guid.Parse(e.Id), (Employee x) => { x.SyncStatus = s.Item1; x.RetryCount = s.Item2; x.ErmId = s.Item4 ? Guid.NewGuid() : (Guid?)null; });
                    return Guid.Parse(e.Id);
                }).ToArray();
            // Payslip tuples hold SyncStatus and RetryCount. All of them belong to employee 0,
            // which is selected, so only their own values decide. Status 3 passes at 15 and not at
            // 16, and status 1 is left out.
            var payslips = new[] { (2, 0), (3, 15), (3, 16), (1, 0) }
                .Select((s, i) =>
                {
                    var p = NewPayslip(new SDK.Com.Kernel.Models.Employee().GetEmployee(employees[0].ToString()), "P" + i);
                    p.Save();
                    Update(Guid.Parse(p.Id), (Payslip x) => { x.SyncStatus = s.Item1; x.RetryCount = s.Item2; });
                    return Guid.Parse(p.Id);
                }).ToArray();

            using (var db = new Context())
            {
                var all = db.Employees.Where(e => employees.Contains(e.Id)).AsNoTracking().ToList();
                var selectedEmployees = new Sync().GetCompanyEmployees(db, all, companyId).Result.Select(e => e.Id);
                // Both sides are sorted, so the selection order does not matter, only the set.
                Assert.Equal(new[] { employees[0], employees[1], employees[5] }.OrderBy(g => g), selectedEmployees.OrderBy(g => g));
                var selectedPayslips = new Sync().GetCompanyPayslips(db, all, 200).Result.Select(p => p.Item1.Id);
                Assert.Equal(new[] { payslips[0], payslips[1] }.OrderBy(g => g), selectedPayslips.OrderBy(g => g));
            }
        }

        [Fact]
        public void Sync_SendsNoEmployeesOfACompanyNotOptedIn_WhoseFeatureWasAlreadyStored()
        {
            var companyId = Guid.Parse(company.Id);
            // The company already has a tenant, is up to date and is stored as not opted in with a
            // 204 opt-in result. Its bridge is given business and subscription ids, so the sync
            // sees a company that is already provisioned.
            Update<SDK.Kernel.Models.Company>(companyId, c => { c.TenantId = Guid.NewGuid(); c.SyncStatus = 1; c.TORBETOROptIn = false; c.TORBETOROptInStatusCode = 204; });
            using (var db = new Context())
            {
                var bridge = db.ConnectedBridges.Single(b => b.CompanyId == companyId);
                bridge.BusinessId = Guid.NewGuid();
                bridge.ProductSubscriptionId = Guid.NewGuid();
                db.SaveChanges();
            }

            new Sync(Secret).SyncChanges().Wait();

            // The employee still having status 2 after a full sync shows that none of this
            // company's employees were sent.
            Assert.Equal(2, Stored<Employee>(employeeId.ToString()).SyncStatus);
        }

        [Fact]
        public void CloudSync_CarriesOnPastCompaniesWithoutUsers()
        {
            var waiting = NewCompany("R2");
            waiting.Save();
            NewEmployee(waiting, "E1", "001").Save();
            GiveTenant(waiting);
            // With every user and role removed, neither company has a user left. SyncChanges must
            // still finish without throwing, and the waiting company must stay without a business
            // id.
            Update<SDK.Kernel.Models.Company>(Guid.Parse(company.Id), c => c.SyncStatus = 1);
            using (var db = new Context())
            {
                db.UserRoles.RemoveRange(db.UserRoles);
                db.Users.RemoveRange(db.Users);
                db.SaveChanges();
            }

            new Sync(Secret).SyncChanges().Wait();

            Assert.Null(Stored(waiting).ConnectedBridges.Single().BusinessId);
        }

        [Fact]
        public void EmployeeWithANameUnderTwoCharacters_IsOptedOutAndNotSent()
        {
            // The script is empty, so any request at all would get a 500 and would show up in
            // Requests.
            var (stored, cloud) = SendEmployee(e => e.FirstNames = "A");

            Assert.False(stored.TORBETOROptIn);
            Assert.Empty(cloud.Requests);
        }

        [Fact]
        public void EmployeeCreated201_StoresItsErmIdAndIsUpToDate()
        {
            var ermId = Guid.NewGuid();
            // The employee has no ErmId yet, so the expected request is a POST. The id in the JSON
            // body of the 201 answer becomes the stored ErmId.
            var (stored, cloud) = SendEmployee(e => { }, (201, $"{{\"id\":\"{ermId}\"}}"));

            Assert.Equal(ermId, stored.ErmId);
            Assert.Equal(1, stored.SyncStatus);
            Assert.Equal("POST", cloud.Requests.Single().Method);
        }

        [Fact]
        public void EmployeeUpdated204_IsUpToDate()
        {
            // Giving the employee an ErmId beforehand turns the send into a PUT, and a 204 answer
            // leaves it up to date with no error.
            var (stored, cloud) = SendEmployee(e => e.ErmId = Guid.NewGuid(), (204, null));

            Assert.Equal(1, stored.SyncStatus);
            Assert.Null(stored.Error);
            Assert.Equal("PUT", cloud.Requests.Single().Method);
        }

        [Fact]
        public void EmployeeConflict409_StopsWithTheAttemptCountedAndStaysSubmitted()
        {
            // A 409 answer is not retried within the run: exactly one request is made, the status
            // becomes 3, one attempt is counted and the error text names the code.
            var (stored, cloud) = SendEmployee(e => { }, (409, "{\"error\":\"exists\"}"));

            Assert.Single(cloud.Requests);
            Assert.Equal(3, stored.SyncStatus);
            Assert.Equal(1, stored.RetryCount);
            Assert.Contains("409", stored.Error);
        }

        [Fact]
        public void EmployeeUnprocessable422_ClearsTheIdAndTaxNumbersForAFreshSend_OrElseRetiresTheEmployee()
        {
            // After the first 422, the id and tax numbers are blanked and the status is set back
            // to 2 with a retry count of 0, ready for another send.
            var (cleared, _) = SendEmployee(e => { }, (422, null));
            Assert.Equal("", cleared.IdNumber);
            Assert.Equal("", cleared.TaxNumber);
            Assert.Equal(2, cleared.SyncStatus);
            Assert.Equal(0, cleared.RetryCount);

            // The second 422 comes with the numbers already blank and sets the retry count to 12.
            // That is the count at which the selection test expects a status-3 employee to be
            // skipped.
            var (retired, _) = SendEmployee(e => { }, (422, null));
            Assert.Equal(12, retired.RetryCount);
        }

        [Fact]
        public void EmployeeThrottled429_StopsWithoutCountingTheAttempt()
        {
            // A 429 answer leaves the status at 3 but does not count the attempt, unlike 409.
            var (stored, cloud) = SendEmployee(e => { }, (429, null));

            Assert.Single(cloud.Requests);
            Assert.Equal(3, stored.SyncStatus);
            Assert.Equal(0, stored.RetryCount);
        }

        [Fact]
        public void EmployeeResend_KeepsItsKeyOnlyWhileSubmittedWithoutAnErrorStatus()
        {
            var key = Guid.NewGuid();
            // The key is read from the X-Idempotency-Key header. It is reused only for status 3
            // together with status code 202. Status 2 with the same code, or status 3 with 500,
            // each send a different key.
            var (_, pending) = SendEmployee(e => { e.SyncStatus = 3; e.X_Key = key; e.StatusCode = 202; e.ErmId = Guid.NewGuid(); }, (204, null));
            var (_, modified) = SendEmployee(e => { e.SyncStatus = 2; e.X_Key = key; e.StatusCode = 202; }, (204, null));
            var (_, failed) = SendEmployee(e => { e.SyncStatus = 3; e.X_Key = key; e.StatusCode = 500; }, (204, null));

            Assert.Equal(key.ToString(), pending.Requests.Single().Key);
            Assert.NotEqual(key.ToString(), modified.Requests.Single().Key);
            Assert.NotEqual(key.ToString(), failed.Requests.Single().Key);
        }

        [Fact]
        public void PayslipCreated201_StoresItsEvPayrollId_AndUpdated204_IsUpToDate()
        {
            var evPayrollId = Guid.NewGuid();
            // The id in the body of the 201 answer is stored as EvPayrollId.
            var (created, _) = SendPayslip(p => { }, (201, $"{{\"id\":\"{evPayrollId}\"}}"));
            Assert.Equal(evPayrollId, created.EvPayrollId);
            Assert.Equal(1, created.SyncStatus);

            // The second send targets the EvPayrollId stored by the first, so its path ends with
            // that id.
            var (updated, cloud) = SendPayslip(p => p.SyncStatus = 2, (204, null));
            Assert.Equal(1, updated.SyncStatus);
            Assert.EndsWith("/ev-payrolls/" + evPayrollId, cloud.Requests.Single().Path);
        }

        [Fact]
        public void PayslipNotFound404_StopsWithoutCountingTheAttempt()
        {
            // A 404 answer on a payslip behaves like a 429 on an employee: one request, status 3,
            // no attempt counted.
            var (stored, cloud) = SendPayslip(p => { }, (404, null));

            Assert.Single(cloud.Requests);
            Assert.Equal(3, stored.SyncStatus);
            Assert.Equal(0, stored.RetryCount);
        }

        [Fact]
        public void PayslipConflict409_TakesItsOwnIdAsEvPayrollIdForAnUpdateNextRun()
        {
            // After a 409, the payslip's own id becomes its EvPayrollId, and status 2 with a retry
            // count of 0 makes the next run send it again.
            var (stored, _) = SendPayslip(p => { }, (409, null));

            Assert.Equal(payslipId, stored.EvPayrollId);
            Assert.Equal(2, stored.SyncStatus);
            Assert.Equal(0, stored.RetryCount);
        }

        [Fact]
        public void PayslipOtherError_CountsTwiceAndStops()
        {
            // Any other error, here 422, adds 2 to the retry count at once. Going by the selection
            // test, a status-3 payslip is skipped from a count of 16.
            var (stored, cloud) = SendPayslip(p => { }, (422, null));

            Assert.Single(cloud.Requests);
            Assert.Equal(2, stored.RetryCount);
            Assert.Equal(3, stored.SyncStatus);
        }
    }
}
