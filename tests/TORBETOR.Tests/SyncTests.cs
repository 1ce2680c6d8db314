/*
 * Runs whole sync passes against the cloud and checks both what is stored locally and what the
 * cloud records hold. Each test builds companies with TestData, runs SyncChanges or another entry
 * point, and then reads rows back through Stored and cloud data through Tenant and CloudRecords.
 * Several tests run a second pass after local changes, to show that updates are sent to the ids
 * saved by the first pass.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Com.Kernel.Utils;
using TORBETOR.SDK.Kernel.Repo;
using Xunit;
using Company = TORBETOR.SDK.Com.Kernel.Models.Company;
using Employee = TORBETOR.SDK.Com.Kernel.Models.Employee;
using Payslip = TORBETOR.SDK.Com.Kernel.Models.Payslip;

namespace TORBETOR.Tests
{
    public class SyncTests : CloudTest
    {
        [Fact]
        public void CloudSync_ProvisionsTheCompany_CreatesThenUpdatesItsRecords_AndParksANewCompany()
        {
            WriteSettings(Sync.AuthType.Cloud);
            var company = NewCompany("C1");
            company.Save();
            var employee = NewEmployee(company, "E1", "001");
            ((IEmployeeAddress)employee.AddAddress()).Type = "Reporting";
            employee.Save();
            var payslip = NewPayslip(employee, "2026-11/001");
            payslip.Save();
            GiveTenant(company);
            // C2 gets no tenant and is expected to be parked with an error. C3 is given a tenant
            // after its linked info is deleted and its employee is added.
            var newCompany = NewCompany("C2");
            newCompany.Save();
            NewEmployee(newCompany, "E9", "009").Save();
            var noAddress = NewCompany("C3");
            noAddress.Save();
            new Company().GetCompany(noAddress.Id).DeleteLinkedInfo();
            NewEmployee(noAddress, "E1", "001").Save();
            GiveTenant(noAddress);

            new Sync(Secret).SyncChanges().Wait();

            // After the first pass, the provisioned company has all three bridge ids and an
            // external id on its address, its employee has an ErmId and its payslip has an
            // EvPayrollId.
            var stored = Stored(company);
            var bridge = stored.ConnectedBridges.Single();
            Assert.NotNull(bridge.BusinessId);
            Assert.NotNull(bridge.AccountId);
            Assert.NotNull(bridge.ProductSubscriptionId);
            Assert.NotNull(stored.Addresses.Single().ExternalId);
            Assert.Equal(204, stored.TORBETOROptInStatusCode);
            Assert.Equal(1, Stored<SDK.Kernel.Models.Employee>(employee.Id).SyncStatus);
            Assert.NotNull(Stored<SDK.Kernel.Models.Employee>(employee.Id).ErmId);
            Assert.NotNull(Stored<SDK.Kernel.Models.Payslip>(payslip.Id).EvPayrollId);
            var parked = Stored(newCompany);
            Assert.Equal("Invalid SiteCode for the Product", parked.Error);
            Assert.Null(parked.TenantId);
            var tenant = Tenant(stored.TenantId);
            Assert.True((bool)tenant["features"].Single()["enabled"]);
            Assert.Equal("PASE1", (string)tenant["employees"].Single()["externalId"]);
            Assert.Single(tenant["employees"].Single()["payslips"]);
            Assert.NotNull(Stored(noAddress).ConnectedBridges.Single().BusinessId);

            var changed = new Company().GetCompany(company.Id);
            ((ICompany)changed).Name = "Acme Holdings";
            ((ICompanyAddress)changed.Addresses[0]).City = "Durban";
            changed.Save();
            IEmployee changedEmployee = new Employee().GetEmployee(employee.Id);
            changedEmployee.Position = "Payroll manager";
            changedEmployee.Save();
            IPayslip changedPayslip = new Payslip().GetPaysplip(payslip.Id);
            changedPayslip.TotalGross = 26000;
            // Status 1 is not selected for sending, as the selection rules test shows, so the
            // payslip is marked Saved again for its new gross to go out.
            changedPayslip.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
            changedPayslip.Save();
            var changedNoAddress = new Company().GetCompany(noAddress.Id);
            ((ICompany)changedNoAddress).Name = "Acme Unaddressed";
            changedNoAddress.Save();

            new Sync(Secret).SyncChanges().Wait();

            // The second pass must update the business under the id stored by the first pass, not
            // create a new one.
            var business = CloudRecords()["businesses"].Single(b => (Guid)b["id"] == bridge.BusinessId);
            Assert.Equal("Acme Holdings", (string)business["name"]);
            Assert.Equal("Durban", (string)business["addresses"].Single()["city"]);
            var sentEmployee = Tenant(stored.TenantId)["employees"].Single();
            Assert.Equal("Payroll manager", (string)sentEmployee["body"]["Position"]);
            Assert.Equal(26000m, (decimal)sentEmployee["payslips"].Single()["body"]["TotalGross"]);
            Assert.Equal(1, Stored(company).SyncStatus);
            Assert.Equal(1, Stored<SDK.Kernel.Models.Payslip>(payslip.Id).SyncStatus);
            var noAddressBusinessId = Stored(noAddress).ConnectedBridges.Single().BusinessId;
            Assert.Equal("Acme Unaddressed", (string)CloudRecords()["businesses"].Single(b => (Guid)b["id"] == noAddressBusinessId)["name"]);
        }

        [Fact]
        public void DesktopSync_UsesTheRegisteredUser_RefreshesItsOldToken_AndGoesThroughTheBridge()
        {
            WriteSettings(Sync.AuthType.Desktop);
            var company = NewCompany("D1");
            var user = company.Users[0];
            // An access token that expired an hour ago forces the desktop pass to use the refresh
            // token.
            user.SageIdAccessTokenReg = "expired-access";
            user.SageIdRefreshTokenReg = "refresh-1";
            user.TokenExpiry = DateTime.Now.AddHours(-1);
            company.Save();
            NewEmployee(company, "E1", "001").Save();
            GiveTenant(company);
            // Creates a current-user registry key named after the user's UUId before the desktop
            // pass runs.
            Registry.CurrentUser.CreateSubKey(@"Software\TORBETOR\" + user.SageIdUUId).Close();

            new Sync().SyncChanges().Wait();

            var stored = Stored(company);
            var storedUser = stored.Users.Single();
            Assert.NotEqual("expired-access", storedUser.SageIdAccessTokenReg);
            // The refreshed expiry must lie after the current UTC time.
            Assert.True(storedUser.TokenExpiry > DateTime.UtcNow);
            var bridge = stored.ConnectedBridges.Single();
            var subscription = CloudRecords()["subscriptions"].Single(s => (Guid)s["id"] == bridge.ProductSubscriptionId);
            // The subscription record carries the bridge's product name under bridgeLicence.
            Assert.Equal("Payroll", (string)subscription["bridgeLicence"]["Application"]);

            var changed = new Company().GetCompany(company.Id);
            ((ICompany)changed).Name = "Acme Desktop";
            changed.Save();

            new Sync().SyncChanges().Wait();

            var business = CloudRecords()["businesses"].Single(b => (Guid)b["id"] == bridge.BusinessId);
            Assert.Equal("Acme Desktop", (string)business["name"]);
            Assert.Equal(1, Stored(company).SyncStatus);
        }

        [Fact]
        public void DesktopSignIn_EndsWhenTheSignInWindowIsClosedBeforeItIsBroughtForward()
        {
            WriteSettings(Sync.AuthType.Desktop);
            // ClientSignIn runs on a worker task so that this thread can look for its window.
            var signIn = Task.Run(() => new Sync().ClientSignIn(new SDK.Kernel.Models.User { CompanyId = Guid.NewGuid() }));
            Form window = null;
            // Polls every 50 ms until a sign-in window with a created handle appears, or until the
            // sign-in has already finished. In that second case window stays null and nothing is
            // closed.
            while (window == null && !signIn.IsCompleted)
            {
                Thread.Sleep(50);
                window = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.IsHandleCreated && f.Text == "Sign in with Sage ID");
            }
            // Close is marshalled through Invoke onto the thread that owns the form.
            window?.Invoke(new Action(window.Close));

            // The sign-in must end within 15 seconds and report false.
            Assert.True(signIn.Wait(TimeSpan.FromSeconds(15)));
            Assert.False(signIn.Result);
        }

        [Fact]
        public void SiteExpiry_IsStoredOnEveryActiveCompanyOfTheSite_AndTheNextSyncSendsIt()
        {
            WriteSettings(Sync.AuthType.Cloud);
            // Two companies share one site code and a third has another, so the expiry update can
            // be shown to reach only one site.
            var site = new[] { NewCompany("X1", "SITE-9"), NewCompany("X2", "SITE-9") };
            var otherSite = NewCompany("X3", "SITE-10");
            foreach (var company in site.Append(otherSite))
            {
                company.Save();
                NewEmployee(company, "E1", "001").Save();
                GiveTenant(company);
            }
            new Sync(Secret).SyncChanges().Wait();
            var expires = new DateTime(2027, 12, 31);

            // The site code is passed in lower case and still matches the stored upper-case code.
            new LibUtility().UpdateExpireAllCompanies("site-9", expires);

            Assert.All(site.Select(Stored), c => Assert.Equal(expires, c.ConnectedBridges.Single().Expires));
            // Storing the expiry sets status 6 on each company of the site. The next pass takes
            // them back to 1 and sends the expiry as the licence's expires value.
            Assert.All(site.Select(Stored), c => Assert.Equal(6, c.SyncStatus));
            Assert.Null(Stored(otherSite).ConnectedBridges.Single().Expires);

            new Sync(Secret).SyncChanges().Wait();

            Assert.All(site.Select(Stored), c => Assert.Equal(1, c.SyncStatus));
            var subscriptions = CloudRecords()["subscriptions"];
            foreach (var company in site.Select(Stored))
            {
                var subscription = subscriptions.Single(s => (Guid)s["id"] == company.ConnectedBridges.Single().ProductSubscriptionId);
                Assert.Equal(expires, (DateTime)subscription["licences"].Single()["expires"]);
            }
        }

        [Fact]
        public void Survey_SwitchesTheFeatureOffForInactiveProvisionedCompanies()
        {
            WriteSettings(Sync.AuthType.Cloud);
            var company = NewCompany("S1");
            company.Save();
            NewEmployee(company, "E1", "001").Save();
            GiveTenant(company);
            new Sync(Secret).SyncChanges().Wait();
            // The company is first provisioned by a full pass, then marked inactive locally before
            // the survey runs.
            var inactive = new Company().GetCompany(company.Id);
            inactive.UpdateActive(false);
            inactive.Save();

            new Survey().UploadInactiveCompanies();

            var stored = Stored(company);
            // The survey switches the tenant's feature off and stores the company as not opted in,
            // with a 204 result.
            Assert.False((bool)Tenant(stored.TenantId)["features"].Single()["enabled"]);
            Assert.False(stored.TORBETOROptIn);
            Assert.Equal(204, stored.TORBETOROptInStatusCode);
        }
    }
}
