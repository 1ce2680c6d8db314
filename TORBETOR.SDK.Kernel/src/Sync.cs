/*
 * Pushes locally stored companies, their users, employees and payslips to remote account, employee
 * and payslip services, and records each outcome back on the local rows. SyncChanges prunes old
 * data, loads the active companies and hands each one in turn to SyncCompanyChanges. That method
 * checks the company and signs in either a desktop user (stored token refresh, else an interactive
 * browser login) or the application itself (a client-credentials token cached on the Setting row).
 * It then provisions or updates the business, sends the feature opt-in, and pages employees and
 * then payslips through their own send loops. Most send loops keep SyncStatus, RetryCount,
 * StatusCode, Error and a stored X_Key on the row they send and save that row after each attempt,
 * so a later run resumes from what was stored. One instance shares the client built in the
 * constructor and the _provisionRateLimited flag across all the companies it handles.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Auth0.OidcClient;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Models.DTO;
using TORBETOR.SDK.Kernel.Models.DTO.CB;
using TORBETOR.SDK.Kernel.Models.DTO.Services;
using TORBETOR.SDK.Kernel.Repo.Services;
using TORBETOR.SDK.Kernel.Utilities;
using IdentityModel.OidcClient;
using Newtonsoft.Json;
using Sage.CloudID.OAuthClient;
using Sage.CloudID.OAuthClient.WinForms;
using Employee = TORBETOR.SDK.Kernel.Models.Employee;
using User = TORBETOR.SDK.Kernel.Models.User;
using Payslip = TORBETOR.SDK.Kernel.Models.Payslip;

namespace TORBETOR.SDK.Kernel.Repo
{
    /// <summary>
    /// One instance is meant to be reused across companies. The OIDC client built once in the
    /// constructor serves both the token refresh and the interactive login. The rate-limit flag set
    /// by ProvisionBusiness affects only companies handled later by the same instance.
    /// </summary>
    public class Sync
    {
        /// <summary>
        /// Created from the factory in the constructor. SignInUser uses it to refresh tokens and
        /// ClientSignIn uses it to run the browser login.
        /// </summary>
        IAuth0Client client;
        Auth0WinFormsClientFactory factory;

        /// <summary>
        /// Compared with company.RetryCount. A company left SubmittedToServer at or above this
        /// count is skipped at the start of SyncCompanyChanges. A 409 or 403 from provisioning, or
        /// an invalid site code, sets the count straight to this value.
        /// </summary>
        private const int MaxCompanyRetryCount = 12;
        /// <summary>
        /// Employees whose RetryCount has reached this value are left out of every employee query
        /// here. A 422 with no ID fields to clear sets the count to it, which ends sending for that
        /// employee.
        /// </summary>
        private const int MaxEmployeeRetryCount = 12;
        /// <summary>
        /// Caps payslip RetryCount in the payslip query. SyncPayslip also derives its per-call
        /// attempt count from it as 16 / 4 = 4.
        /// </summary>
        private const int MaxPayslipRetryCount = 16;

        /// <summary>
        /// Only the Cloud auth type reads it, as the client secret of the client-credentials
        /// request in M2MSignIn.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Reads Globals.CurrentSettings here, so settings must be loaded before an instance is
        /// made. ClientSignIn searches for the window title passed to SignInWebBrowser. The scopes
        /// include offline_access, the OpenID Connect scope that asks for the refresh token
        /// SignInUser later uses.
        /// </summary>
        public Sync(string clientSecret = null)
        {
            ClientSecret = clientSecret;

            factory = new Auth0WinFormsClientFactory(Globals.CurrentSettings.CloudIDDomain,
                Globals.CurrentSettings.CloudClientID, 
                "openid offline_access email profile user:full", new SignInWebBrowser("Sign in with Sage ID",
                    1024,
                    768));
                client = factory.CreateClientInstance();
        }

        /// <summary>
        /// Chosen by casting setting.AuthType. A stored value other than 1 or 2 matches neither
        /// branch in SyncCompanyChanges, so no one signs in and that company is not synced.
        /// </summary>
        public enum AuthType
        {
            Desktop = 1,
            Cloud = 2
        }

        /// <summary>
        /// Stored as plain ints on company, user, employee and payslip rows, so the numeric values
        /// must stay as they are. For employees, payslips and business updates, ModifiedByClient
        /// restarts a row with a new key and zero retries. AddUser and UpdateExpireDate select the
        /// provisioning and expiry branches of the company sync.
        /// </summary>
        public enum SyncStatus
        {
            UpToDate = 1,
            ModifiedByClient = 2,
            SubmittedToServer = 3,
            FailedToSubmit = 4,
            AddUser = 5,
            UpdateExpireDate = 6
        }

        /// <summary>
        /// Set only after a 429 from ProvisionBusiness. While it is true, the internal company sync
        /// returns true at once and the feature update is skipped, for this company and every later
        /// one handled by this instance.
        /// </summary>
        private bool _provisionRateLimited;

        /// <summary>
        /// Sequential entry point. It prunes old companies and payslips, then syncs each active
        /// company one after another, each in a context of its own.
        /// </summary>
        public async Task SyncChanges(CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var db = new Context())
            {
                // Each company is synced in its own context built from this connection string,
                // read before the connection is first opened.
                var conStr = db.Database.Connection.ConnectionString;
                // Runs before the active companies are read, so pruned companies are not synced.
                // It is given a default token, so cancelling the caller's token does not stop this
                // step.
                Companies.DeleteOldCompanies(db, 60, 5, default(CancellationToken));

                // Read untracked with addresses, bridges and users, because each company is
                // handled later in another context where the sync methods attach it explicitly.
                // Only Active companies are included.
                var registeredCompanies = db.Companies
                    .Include(c => c.Addresses)
                    .Include(c => c.ConnectedBridges)
                    .Include(c => c.Users)
                    .Where(x => x.Active)
                    .AsNoTracking()
                    .ToList();

                // First throws when the Settings table is empty, so one row is required. The same
                // untracked Setting object goes to every company, so a token that M2MSignIn caches
                // on it while syncing one company is reused for the next without another request.
                var setting = db.Settings.AsNoTracking().First();

                // Uses the retention days from the global settings and the caller's cancellation
                // token, unlike the company pruning above.
                Payslips.DeleteOldPayslips(db, Globals.CurrentSettings.PSDeleteDays, 3000, cancellationToken);


                // Companies are awaited one at a time. An exception escaping one company's sync
                // ends this loop, and the remaining companies wait for the next run.
                foreach (var company in registeredCompanies)
                    await SyncCompanyChanges(conStr, company, setting, cancellationToken);
            }
        }

        /// <summary>
        /// Gives each company a short-lived context of its own, disposed when that company's sync
        /// ends, so entities tracked for one company cannot clash with another's.
        /// </summary>
        public async Task SyncCompanyChanges(string connectionString, Company company, TORBETOR.SDK.Kernel.Models.Setting setting, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var db = new Context(connectionString))
            {
                await SyncCompanyChanges(db, company, setting, cancellationToken);
            }
        }

        /// <summary>
        /// Per-company pipeline. Several conditions can end the method early: cancellation between
        /// stages, a failed sign-in, a failed company sync, a missing TenantId, or TORBETOROptIn
        /// set to false. Employees are sent before payslips, so employees created in this run
        /// already carry the ErmId that the payslip paging requires.
        /// </summary>
        public async Task SyncCompanyChanges(Context db, Company company, TORBETOR.SDK.Kernel.Models.Setting setting,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Page size for both the employee loop and the payslip loop, which also pages through
            // employees.
            var maxEmpRecords = 100;
            // Most payslips fetched per page of employees. Extra payslips for that page wait for a
            // later run, because the next page moves on to the next employees.
            var maxPayslipRecords = 200;
            var authType = (AuthType)setting.AuthType;
            // The services start without a token. AuthToken is set on each one only after sign-in
            // succeeds, just before its first use.
            var accService = new AccountService(string.Empty);
            var empService = new EmployeeService(string.Empty);
            var payService = new PayslipService(string.Empty);

            var companyId = company.Id;
            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Starting sync for company {company.Name} (ID: {companyId})");

            if (cancellationToken.IsCancellationRequested)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId}");
                return;
            }

            // A company stuck at SubmittedToServer that has used its retry budget is skipped
            // before sign-in. A 409 or 403 makes ProvisionBusiness set RetryCount to this cap
            // while the status stays SubmittedToServer, so such a company stops here on every
            // later run until its status changes.
            if (company.SyncStatus == (int)SyncStatus.SubmittedToServer && company.RetryCount >= MaxCompanyRetryCount)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Max retry count reached for company {companyId}. SyncStatus: {company.SyncStatus}, RetryCount: {company.RetryCount}");
                return;
            }

            // A name under two characters deactivates the company, and the Active filter in
            // SyncChanges then leaves it out of later runs. A failed save is only logged.
            if (company.Name.Length < 2)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Company name too short for company {companyId}. Marking as inactive.");
                company.Active = false;
                // AddOrUpdate matches the untracked object by key, so the existing row is updated
                // rather than a new one inserted.
                db.Companies.AddOrUpdate(company);
                try
                {
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    Logs.LogExceptionEventViewer(ex.ProcessException());
                }

                return;
            }

            // Companies with country code ZA need at least one local employee. Without one, "No
            // Employees" is stored and the sync stops. This save has no try, so a failure here
            // propagates to the caller.
            if (company.CountryCode == "ZA")
            {
                // Fetches only the ids and counts them in memory.
                if (db.Employees.Where(e => e.CompanyId == company.Id).Select(e => e.Id).ToList().Count == 0)
                {
                    company.Error = "No Employees";
                    db.Companies.AddOrUpdate(company);
                    db.SaveChanges();
                    return;
                }
            }

            // userSignedIn becomes true only when a sign-in path produced a non-empty access
            // token. user is the row later used for provisioning.
            var userSignedIn = false;
            var accessToken = string.Empty;
            User user = null;

            if (cancellationToken.IsCancellationRequested)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId} before user sign-in");
                return;
            }

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Starting authentication for company {companyId}. AuthType: {authType}");

            if (authType == AuthType.Desktop)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Attempting Desktop authentication for company {companyId}");
                // May refresh a stored token or open the interactive login. It returns the user
                // row read after that, and that row's SageIdAccessTokenReg becomes the bearer
                // token.
                var (isSuccess, result) = await SignInRegisterUser(companyId);
                if (isSuccess)
                {
                    accessToken = result.SageIdAccessTokenReg;
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        userSignedIn = isSuccess;
                        user = result;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Desktop authentication successful for company {companyId}");
                    }
                    else
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncCompanyChanges: Desktop authentication returned blank access token for company {companyId}");
                    }
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Desktop authentication failed for company {companyId}");
                }
            }
            else if (authType == AuthType.Cloud)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Attempting Cloud (M2M) authentication for company {companyId}");
                // Returns the cached token from the Setting row while it is unexpired, otherwise
                // requests a new one. The company's first user becomes the acting user; it is null
                // when the company has no users, and ProvisionBusiness then returns false.
                var (isSuccess, token) = await M2MSignIn(setting, ClientSecret);
                accessToken = token;
                user = company.Users.FirstOrDefault();
                if (isSuccess && !string.IsNullOrEmpty(accessToken))
                {
                    userSignedIn = true;
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cloud authentication successful for company {companyId}");
                }
                else if (isSuccess && string.IsNullOrEmpty(accessToken))
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncCompanyChanges: Cloud authentication returned blank access token for company {companyId}");
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cloud authentication failed for company {companyId}");
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId} after authentication");
                return;
            }

            if (userSignedIn)
            {
                if (string.IsNullOrEmpty(accessToken))
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncCompanyChanges: AccessToken is null or empty for company {companyId} despite successful sign-in. Aborting sync.");
                    return;
                }

                accService.AuthToken = accessToken;

                var success = true;
                // Company data is pushed when the company is not UpToDate, or when its acting user
                // is marked ModifiedByClient. The second case lets a company that already has a
                // tenant run provisioning again to add that user.
                if (company.SyncStatus != (int) SyncStatus.UpToDate || user?.SyncStatus == (int) SyncStatus.ModifiedByClient)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Syncing company data for company {companyId}. Company SyncStatus: {company.SyncStatus}, User SyncStatus: {user?.SyncStatus}");
                    // Returns false only when provisioning or the expiry update reports failure,
                    // or an update throws. A rate-limited instance, a 409 or an invalid site code
                    // returns true and lets the sync go on.
                    success = await SyncCompanyChanges(db, accService, company, user, authType);
                    if (success)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Company data sync completed successfully for company {companyId}");
                    }
                    else
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncCompanyChanges: Company data sync failed for company {companyId}");
                    }
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Skipping company data sync for company {companyId}. Company SyncStatus: {company.SyncStatus}");
                }

                // A failed company sync stops this company here, before the TenantId check and the
                // employee and payslip stages.
                if (!success)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Aborting sync for company {companyId} due to errors");
                    return;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId} after company data sync");
                    return;
                }

                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Refreshing company data for company {companyId}");
                // Re-read from the database so the stages below use what the company sync saved,
                // such as a TenantId from provisioning.
                company = Companies.GetCompany(db, companyId);
               
                // Without a TenantId the company has not been provisioned yet, so the employee and
                // payslip stages are skipped.
                if (company.TenantId != null)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Company {companyId} has TenantId: {company.TenantId}");

                    if (cancellationToken.IsCancellationRequested)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId} in TenantId section");
                        return;
                    }

                    if (!_provisionRateLimited)
                    {
                        // TORBETOROptInStatusCode holds the status of the last feature call. Once
                        // a 204 is stored, the call is not sent again on later runs.
                        if (company.TORBETOROptInStatusCode != (int)HttpStatusCode.NoContent)
                        {
                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Updating TORBETOR feature for company {companyId}. TORBETOROptInStatusCode: {company.TORBETOROptInStatusCode}");
                            if (cancellationToken.IsCancellationRequested)
                            {
                                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Cancellation requested for company {companyId} before UpdateTORBETORFeature");
                                return;
                            }

                            // The context is cleared so the Attach inside UpdateTORBETORFeature cannot
                            // clash with an instance already tracked under the same key.
                            db.DetachAllEntities();
                            // Sends the company's current opt-in value and saves the returned
                            // status code and any error on the company row.
                            await UpdateTORBETORFeature(db, accService, company);
                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: TORBETOR feature updated for company {companyId}. TORBETOROptIn: {company.TORBETOROptIn}");
                        }
                        else
                        {
                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: TORBETOR feature already successfully updated for company {companyId}");
                        }
                    }
                    else
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Provision rate limited for company {companyId}");
                    }

                    // A company that is not opted in gets no employee or payslip sync, whether or
                    // not its feature update was sent on this run.
                    if (!company.TORBETOROptIn)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: TORBETOR opt-in is false for company {companyId}. Aborting sync.");
                        return;
                    }


                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Starting employee sync for company {companyId}");
                    // EmpRecords is the size of the current page, and EmpTotalRecords is the
                    // offset for the next page.
                    var EmpRecords = 0;
                    var EmpTotalRecords = 0;
                    empService.AuthToken = accessToken;
                    // A snapshot of pending employees is taken once and paged in memory, so rows
                    // saved during the loop do not shift later pages. Employees with no
                    // EmployeeIdentifier, or at the retry cap, are not sent.
                    var employeeCompleteList = db.Employees.Where(x => x.CompanyId == companyId && x.SyncStatus != (int)SyncStatus.UpToDate && x.RetryCount < MaxEmployeeRetryCount && !string.IsNullOrEmpty(x.EmployeeIdentifier)).AsNoTracking().ToList();
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Found {employeeCompleteList.Count} employees to sync for company {companyId}");
                    // The first bridge's product name is passed to every employee send and handed
                    // to CreateEmployeeDto. It decides whether an employee without an ErmId is
                    // created at once or looked up first. First requires the company to have a
                    // bridge.
                    var source = company.ConnectedBridges.First().ProductName ;
                    do
                    {
                        // Example with 250 pending employees: pages of 100, 100 and 50 leave the
                        // offset at 250, and the fourth Take returns 0, which ends the loop.
                        var employees = employeeCompleteList.OrderBy(x => x.Id).Skip(EmpTotalRecords).Take(maxEmpRecords).ToList();
                        EmpRecords = employees.Count();
                        EmpTotalRecords += EmpRecords;
                        if (EmpRecords == 0)
                            break;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployees: Processing batch of {EmpRecords} employees for company {companyId} (Total processed: {EmpTotalRecords})");
                        // Re-queries the page ids with a narrower filter and loads the address,
                        // phone and email collections. Only ModifiedByClient rows, or
                        // SubmittedToServer rows under the cap, pass. An employee without an ErmId
                        // must also be unterminated, so a page can shrink here.
                        var employeesWithAddresses = await GetCompanyEmployees(db, employees, companyId);
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployees: Employees to sync {employeesWithAddresses.Count()} from GetCompanyEmployees");

                        // A failure for one employee is recorded on its row and does not stop the
                        // others. Only cancellation ends this loop early.
                        foreach (var emp in employeesWithAddresses)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployees: Cancellation requested for company {companyId} during employee sync");
                                return;
                            }

                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployees: Syncing employee {emp.Id} for company {companyId}");
                            success = await SyncEmployeeChanges(db, empService, company.TenantId.Value, emp, source, cancellationToken);
                            // Pauses 300 ms between employees and, below, one second between pages
                            // to space out the requests.
                            await Task.Delay(300);
                        }

                        await Task.Delay(1000);

                    } while (EmpRecords > 0);
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployees: Completed employee sync for company {companyId}. Total employees processed: {EmpTotalRecords}");

                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Starting payslip sync for company {companyId}");
                    var records = 0;
                    var totalRecords = 0;
                    payService.AuthToken = accessToken;
                    // Read after the employee stage, so employees created in this run are included
                    // with their new ErmId. All of the company's employees are loaded, but only
                    // those with an ErmId are paged below.
                    var employeesCompleteList = db.Employees.Include(e => e.Addresses)
                        .Where(x => x.CompanyId == companyId)
                        .AsNoTracking()
                        .ToList();

                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Found {employeesCompleteList.Count} employees with payslips to sync for company {companyId}");

                    do
                    {
                        // Only employees already known to the remote service (ErmId set) can carry
                        // payslips. Paging mirrors the employee loop and uses the same page size.
                        var employees = employeesCompleteList.Where(x => x.ErmId != null).OrderBy(x => x.Id).Skip(totalRecords).Take(maxEmpRecords).ToList();
                        records = employees.Count();
                        totalRecords += records;

                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Processing batch of {records} employees for payslip sync, company {companyId} (Total processed: {totalRecords})");

                        if (records == 0)
                            break;

                        // Example: a page of 100 employees with 350 pending payslips yields 200
                        // here. The next page skips to the following employees, so the other 150
                        // wait for a later run.
                        var empPayslips = await GetCompanyPayslips(db, employees, maxPayslipRecords);

                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Retrieved {empPayslips.Count} payslips to sync for company {companyId}");

                        foreach (var (payslip, emp) in empPayslips)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Cancellation requested for company {companyId} during payslip sync");
                                return;
                            }

                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Syncing payslip {payslip.Id} for employee {emp.Id}, company {companyId}");
                            // The outcome is stored on the payslip row. Sending moves on to the
                            // next payslip after 500 ms whatever the outcome was.
                            await SyncPayslip(db, payService, company, emp, payslip, cancellationToken);
                            await Task.Delay(500);
                        }

                        await Task.Delay(1000);

                    } while (records > 0);
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslips: Completed payslip sync for company {companyId}. Total payslips processed across {totalRecords} employees");
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Company {companyId} has no TenantId. Skipping employee and payslip sync.");
                }
            }
            else
            {
                Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncCompanyChanges: User not signed in for company {companyId}. Aborting sync.");
            }

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncCompanyChanges: Completed sync for company {company.Name} (ID: {companyId})");
        }

        /// <summary>
        /// Client-credentials sign-in. A token whose stored expiry is still in the future is reused
        /// as it is. Otherwise a new token is requested and stored with its expiry on the Setting
        /// row; for example, an expires_in of 3600 stores an expiry one hour from now. On failure
        /// it returns (false, null) and nothing is saved.
        /// </summary>
        public async Task<(bool, string)> M2MSignIn(Setting setting, string ClientSecret)
        {
            using (var db = new Context())
            {
                // There is no safety margin: a token due to expire one second from now is still
                // returned.
                if (setting.M2MTokenExpiry > DateTime.Now)
                    return (true, setting.M2MAccessToken);

                var accService = new AccountService(string.Empty);

                var request = new AuthRequest
                {
                    audience = setting.Audience,
                    client_id = setting.CloudClientID,
                    grant_type = "client_credentials",
                    client_secret = ClientSecret
                };

                var authResult = await accService.GetM2MToken(request);
                if (authResult.Success)
                {
                    var accessToken = authResult.Payload.access_token;
                    setting.M2MAccessToken = accessToken;
                    setting.M2MTokenExpiry = DateTime.Now.AddSeconds(authResult.Payload.expires_in);
                    // AddOrUpdate writes the untracked setting by key in this method's own
                    // context.
                    db.Settings.AddOrUpdate(setting);
                    db.SaveChanges();
                    return (true, accessToken);
                }

                return (false, null);
            }
        }

        /// <summary>
        /// Desktop sign-in. It tries each eligible user of the company, latest TokenExpiry first,
        /// and returns the first one SignInUser signs in, freshly read. Users lacking either
        /// registered token are passed over. It returns (false, null) when none succeeds.
        /// </summary>
        public async Task<(bool, User)> SignInRegisterUser(Guid companyId)
        {
            var result = (false, (User) null);
            var success = false;
            using (var db = new Context())
            {
                // Registry subkey names come back in Guid.ToString() form, lower case with
                // hyphens, and are matched against SageIdUUId in the query. Only users registered
                // for the current Windows user on this machine are tried.
                var localusers = GetLocalUserSageID();
                var users = db.Users
                    .Where(x => x.CompanyId == companyId && x.SyncActive && localusers.Contains(x.SageIdUUId) && x.Active && !x.Remove)
                    .OrderByDescending(x => x.TokenExpiry).ToList();

                foreach (var user in users)
                {
                    if (user.SageIdAccessTokenReg != null && user.SageIdRefreshTokenReg != null)
                    {
                        // May open the interactive login for this user when the refresh fails.
                        success = await SignInUser(user.Id);
                        if (success)
                        {
                            result.Item1 = success;
                            // Read untracked: the tracked copy still holds the tokens from before the
                            // refresh that SignInUser stored.
                            result.Item2 = db.Users.AsNoTracking().Where(x => x.Id == user.Id).FirstOrDefault();
                            return result;
                        }
                    }
                }

                result.Item1 = false;
                result.Item2 = null;

                return result;
            }
        }

        /// <summary>
        /// Returns up to maxEmpRecords pending employees of a company, untracked, with their
        /// address, phone and email collections. Each must have an identifier and either an ID
        /// number or a passport number.
        /// </summary>
        internal async Task<List<Employee>> GetCompanyEmployees(Context db, Guid companyId, int maxEmpRecords)
        {
            return await db.Employees
                .Where(x => x.CompanyId == companyId && !string.IsNullOrEmpty(x.EmployeeIdentifier) &&
                            (!string.IsNullOrEmpty(x.IdNumber) || !string.IsNullOrEmpty(x.PassportNumber)) && (x.SyncStatus == (int)SyncStatus.ModifiedByClient ||
                             (x.SyncStatus == (int)SyncStatus.SubmittedToServer && x.RetryCount < MaxEmployeeRetryCount)))
                .Include(e => e.Addresses)
                .Include(e => e.PhoneNumbers)
                .Include(e => e.EmailAddresses)
                .Take(maxEmpRecords)
                .AsNoTracking()
                .ToListAsync();
        }

        internal async Task<List<Employee>> GetCompanyEmployees(Context db, List<Employee> employees, Guid companyId)
        {
            var empIds = employees.Select(x => x.Id).ToList();
            // Used as a ceiling: a WorkEndDate beyond it counts as no end date.
            var maxDate = new DateTime(9998, 1, 1);
            // Because && binds tighter than ||, the termination test reads: (no termination code,
            // no reason and no real end date) or an ErmId exists. A terminated employee is
            // therefore still sent when already known remotely, but one without an ErmId is not.
            return await db.Employees
                .Where(x => x.CompanyId == companyId && !string.IsNullOrEmpty(x.EmployeeIdentifier) &&
                            (x.SyncStatus == (int)SyncStatus.ModifiedByClient || (x.SyncStatus == (int)SyncStatus.SubmittedToServer && x.RetryCount < MaxEmployeeRetryCount)) &&
                             (string.IsNullOrEmpty(x.TerminationCode) && string.IsNullOrEmpty(x.TerminationReason) && (x.WorkEndDate == null || x.WorkEndDate > maxDate) || x.ErmId != null)  &&
                            empIds.Contains(x.Id))
                .Include(e => e.Addresses)
                .Include(e => e.PhoneNumbers)
                .Include(e => e.EmailAddresses)
                .AsNoTracking()
                .ToListAsync();
        }

        /// <summary>
        /// Returns up to maxPayslipRecords pending payslips for the given employees, each paired in
        /// memory with its employee object from the list. The query has no ordering, so which
        /// payslips fall inside the limit is not fixed.
        /// </summary>
        internal async Task<List<(Payslip, Employee)>> GetCompanyPayslips(Context db, List<Employee> employees, int maxPayslipRecords)
        {
            var empIds = employees.Select(x => x.Id).ToList();

            var payslips = (await db.Payslips
                .Where(x => (x.SyncStatus == (int)SyncStatus.ModifiedByClient || (x.SyncStatus == (int)SyncStatus.SubmittedToServer && x.RetryCount < MaxPayslipRetryCount)) && empIds.Contains(x.EmployeeId))
                .Include(e => e.PayslipCompanyContributions)
                .Include(e => e.PayslipPayments)
                .Include(e => e.PayslipDeductions)
                .Include(e => e.PayslipAnnualLeaves)
                .Include(e => e.PayslipBenefits)
                .Take(maxPayslipRecords)
                .AsNoTracking()
                .ToListAsync()).Join(employees, p => p.EmployeeId, e => e.Id, (p, e) => (p, e)).ToList();

            return payslips;
        }

        /// <summary>
        /// Chooses one of three company actions: provisioning, the subscription expiry update, or a
        /// plain business update. It returns false only when provisioning or the expiry update
        /// reports failure, or an update throws.
        /// </summary>
        internal async Task<bool> SyncCompanyChanges(Context db, AccountService accService, Company company, User user,
            AuthType authType)
        {
            // After a 429 on provisioning, nothing about the company is sent. Returning true still
            // lets the employee and payslip sync go on.
            if (_provisionRateLimited)
                return true;

            // Provisioning is needed in any of these cases: the bridge has no BusinessId or no
            // ProductSubscriptionId, the status is AddUser, or an expiry update is pending for a
            // company without a TenantId.
            var success = !company.ConnectedBridges.First().BusinessId.HasValue || company.SyncStatus == (int) SyncStatus.AddUser ||
                          !company.ConnectedBridges.First().ProductSubscriptionId.HasValue ||
                          (company.SyncStatus == (int) SyncStatus.UpdateExpireDate && !company.TenantId.HasValue);

            // A company that already has a TenantId is provisioned again only for a user marked
            // ModifiedByClient, and only then is its status set to AddUser in memory, so that a
            // pending expiry update still reaches its branch below.
            if (!success && company.TenantId.HasValue)
            {
                success = user?.SyncStatus == (int) SyncStatus.ModifiedByClient;
                if (success)
                    company.SyncStatus = (int)SyncStatus.AddUser;
            }

            if (success)
            {
                var validSiteCode = true;
                // The site code is checked only for companies not yet holding a TenantId.
                if (company.TenantId == null)
                    validSiteCode = await ScsHelper.IsValidSitecode(company.SiteCode, company.ProductID);

                // A stored 409 or an invalid site code stops provisioning from being tried. The
                // company is set UpToDate with RetryCount at the cap, its users are cleared to 0,
                // and true is returned so the caller carries on.
                if (company.StatusCode == (int)HttpStatusCode.Conflict || !validSiteCode)
                {
                    company.SyncStatus = (int)SyncStatus.UpToDate;
                    company.RetryCount = MaxCompanyRetryCount;
                    if (!validSiteCode)
                    {
                        company.Error = "Invalid SiteCode for the Product";
                        company.StatusCode = 422;
                    }

                    foreach (var u in company.Users)
                    {
                        // 0 is not a SyncStatus member. Setting it clears ModifiedByClient, so
                        // these users no longer trigger provisioning.
                        u.SyncStatus = 0;
                        db.Users.Attach(u);
                        db.Entry(u).State = System.Data.Entity.EntityState.Modified;
                    }

                    db.Companies.Attach(company);
                    db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    return true;
                }

                // Sends the provisioning request and returns whether it reached a 201.
                success = await ProvisionBusiness(db, accService, company, user, authType);
            }
            else if (company.SyncStatus == (int)SyncStatus.UpdateExpireDate && company.TenantId != null)
            {
                try
                {
                    // Desktop companies use the CB endpoint and Cloud companies the ORG endpoint.
                    var updateResult = await UpdateSubscriptionExpiresDate(db, accService, company,
                        authType == AuthType.Desktop);

                    if (updateResult)
                    {
                        // Other companies that share the site code and still wait for an expiry
                        // update are marked UpToDate too, so one successful call serves them all.
                        // The current company was already saved as UpToDate, so the status filter
                        // leaves it out.
                        var companiesToUpdate = db.Companies
                            .Where(c => c.SyncStatus == (int)SyncStatus.UpdateExpireDate &&
                                       c.SiteCode.Equals(company.SiteCode))
                            .ToList();
                        foreach (var comp in companiesToUpdate)
                        {
                            comp.SyncStatus = (int)SyncStatus.UpToDate;
                            comp.DTStamp = DateTime.Now;
                        }

                        if (companiesToUpdate.Any())
                        {
                            await db.SaveChangesAsync();
                        }
                    }

                    return updateResult;
                }
                catch (Exception ex)
                {
                    Logs.LogExceptionEventViewer(ex.ProcessException());
                    return false;
                }
            }
            else
            {
                // Plain business update for a company that is already provisioned. Reaching the
                // end of this branch without an exception returns true, whatever the update calls
                // returned; each call stores its own outcome on the company row.
                try
                {
                    if (authType == AuthType.Desktop)
                        await UpdateBusinessCB(db, accService, company);
                    else
                    {
                        // The business is updated and then its address. The address call runs
                        // whatever the business call returned.
                        await UpdateBusinessORG(db, accService, company);
                        await UpdateBusinessAddressORG(db, accService, company);
                    }

                }
                catch (Exception ex)
                {
                    Logs.LogExceptionEventViewer(ex.ProcessException());
                    return false;
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Sends one employee and records the outcome on its row. It returns false only on
        /// cancellation or a failed save. API failures still return true, because the row's status,
        /// RetryCount and Error carry the result to the next run.
        /// </summary>
        internal async Task<bool> SyncEmployeeChanges(Context db, EmployeeService empService, Guid tenantId, Employee employee, string source, CancellationToken cancellation = default)
        {
            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Starting sync for employee {employee.Id} (Code: {employee.EmployeeCode}), TenantId: {tenantId}, Source: {source}");
            // Allows up to four send attempts in this call. This counter is separate from
            // employee.RetryCount, which persists across runs.
            var retryCount = 4;

            var success = false;

            // Employees with a Name, LastNames or FirstNames under two characters get TORBETOROptIn set
            // to false and are never sent. Returning true keeps the batch going.
            if (employee.Name.Length < 2 || employee.LastNames.Length < 2 || employee.FirstNames.Length < 2)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} has invalid name fields. Marking TORBETOROptIn as false. Name: '{employee.Name}', LastNames: '{employee.LastNames}', FirstNames: '{employee.FirstNames}'");
                employee.TORBETOROptIn = false;
                db.Employees.Attach(employee);
                db.Entry(employee).State = System.Data.Entity.EntityState.Modified;
                try
                {
                    db.SaveChanges();
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} saved successfully with TORBETOROptIn=false");
                    return true;
                }
                catch (Exception ex)
                {
                    var exception = ex.ProcessException();
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Exception saving employee {employee.Id} with invalid name", exception.Message, exception.StackTrace);
                    Logs.LogExceptionEventViewer(exception);
                    return false;
                }
            }

            // The key is replaced when the employee was edited locally, has no key, or got a
            // status of 400 or more on its last call; otherwise the stored key is reused. Example:
            // a row left SubmittedToServer with StatusCode 202 is resent under the same key.
            var x_key = Guid.NewGuid();
            if (employee.SyncStatus == (int)SyncStatus.ModifiedByClient || employee.X_Key == null ||
                employee.StatusCode >= 400)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Generating new X_Key for employee {employee.Id}. SyncStatus: {employee.SyncStatus}, StatusCode: {employee.StatusCode}");
                if (employee.SyncStatus == (int)SyncStatus.ModifiedByClient)
                {
                    employee.RetryCount = 0; 
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Reset retry count for employee {employee.Id}");
                }
                employee.X_Key = x_key;
            }

            else
            {
                x_key = employee.X_Key.Value;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Using existing X_Key for employee {employee.Id}: {x_key}");
            }

            // Set before the first call so that any save below records the row as sent.
            employee.SyncStatus = (int)SyncStatus.SubmittedToServer;
            var result = new ApiResult<Guid>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var isCreateEmployee = false;

            if (cancellation.IsCancellationRequested)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Cancellation requested for employee {employee.Id}");
                return false;
            }

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} marked as SubmittedToServer. ErmId: {employee.ErmId}");

            // When the source is PayrollProfessional, an employee without an ErmId is created
            // directly, with no lookup.
            if (employee.ErmId == null && source.Equals("PayrollProfessional"))
            {
                isCreateEmployee = true;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} will be created (PayrollProfessional source, no ErmId)");
            }
            else if (employee.ErmId == null)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Checking if employee {employee.Id} (Code: {employee.EmployeeCode}) exists in ERM");
                // Looks up remote employees by EmployeeCode in the tenant. The returned status
                // code is kept on the row whatever the outcome.
                var getEmpResult = await empService.GetEmployee(employee.EmployeeCode, tenantId.ToString());
                employee.StatusCode = (int)getEmpResult.StatusCode;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: GetEmployee check for employee {employee.Id}. StatusCode: {getEmpResult.StatusCode}, Success: {getEmpResult.Success}, Records: {getEmpResult.Payload?.Count ?? 0}");
                
                // Each returned record is checked in order. One without External sets create and
                // is skipped. One whose External.Id matches the identifier supplies the ErmId and
                // stops the loop. Any other record sets create, so with no match the employee is
                // created.
                if (getEmpResult.Success && getEmpResult.Payload?.Count > 0)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} exists in ERM. Checking for matching EmployeeIdentifier: {employee.EmployeeIdentifier}");
                    foreach (var emp in getEmpResult.Payload)
                    {
                        if (emp.External == null)
                        {
                            isCreateEmployee = true;
                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} - ERM record has no External ID, will create new");
                            continue;
                        }

                        var employeeIdentifier = employee.EmployeeIdentifier;
                        // Identifiers under three characters are compared with a PAS prefix, so
                        // identifier 12 is matched as PAS12. The comparison ignores case.
                        if (employee.EmployeeIdentifier.Length < 3)
                            employeeIdentifier = $"PAS{employee.EmployeeIdentifier}";
                            
                        if (employeeIdentifier.Equals(emp.External.Id, StringComparison.CurrentCultureIgnoreCase))
                        {
                            employee.ErmId = emp.Id;
                            isCreateEmployee = false;
                            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} matched with ERM record. ErmId: {employee.ErmId}");
                            break;
                        }

                        isCreateEmployee = true;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} - External ID mismatch (Expected: {employeeIdentifier}, Found: {emp.External.Id})");
                    }
                    // Saved at once so a found ErmId persists even if the send below fails.
                    employee.RetryCount = 0;
                    db.Employees.Attach(employee);
                    db.Entry(employee).State = System.Data.Entity.EntityState.Modified;
                    try
                    {
                        db.SaveChanges();
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} saved after ERM check. isCreateEmployee: {isCreateEmployee}");
                    }
                    catch (Exception ex)
                    {
                        var exception = ex.ProcessException();
                        Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Exception saving employee {employee.Id} after ERM check", exception.Message, exception.StackTrace);
                        Logs.LogExceptionEventViewer(exception);
                        return false;
                    }
                }

                else if (!getEmpResult.Success)
                {
                    // A failed lookup counts one retry, is saved, and returns without sending, so
                    // the next run tries the lookup again. A 429 first pauses 500 ms.
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: GetEmployee check failed for employee {employee.Id}. StatusCode: {getEmpResult.StatusCode}, Message: {getEmpResult.Message}");
                    employee.Error = $"GetEmployee Check: {getEmpResult.Message}";
                    employee.SyncStatus = (int)SyncStatus.SubmittedToServer;
                    employee.RetryCount++;
                    if (getEmpResult.StatusCode == (HttpStatusCode)429)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Rate limited (429) for employee {employee.Id}. Waiting 500ms");
                        await Task.Delay(500);
                    }
                    db.Employees.Attach(employee);
                    db.Entry(employee).State = System.Data.Entity.EntityState.Modified;
                    try
                    {
                        db.SaveChanges();
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} saved after failed GetEmployee check");
                    }
                    catch (Exception ex)
                    {
                        var exception = ex.ProcessException();
                        Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Exception saving employee {employee.Id} after failed check", exception.Message, exception.StackTrace);
                        Logs.LogExceptionEventViewer(exception);
                        return false;
                    }
                    return true;
                }
                else
                {
                    // A successful lookup with no records means the employee does not exist
                    // remotely yet.
                    isCreateEmployee = true;
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} not found in ERM. Will create new employee");
                }
            }
            else
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} has ErmId: {employee.ErmId}. Will update existing employee");
            }

            // get the transactionRequest payload
            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Creating employee DTO for employee {employee.Id}");
            // Built once and reused by every attempt below.
            var empPayload = empService.CreateEmployeeDto(employee, source);
           
            do
            {
                if (cancellation.IsCancellationRequested)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Cancellation requested for employee {employee.Id} in retry loop");
                    return false;
                }

                // Both counters move on each attempt. The branches below undo or add to
                // employee.RetryCount.
                retryCount--;
                employee.RetryCount++;

                if (isCreateEmployee)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Creating employee {employee.Id} via API. Retry count: {employee.RetryCount}");
                    result = await empService.CreateEmployee(x_key.ToString(), tenantId.ToString(), empPayload);
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Updating employee {employee.Id} (ErmId: {employee.ErmId}) via API. Retry count: {employee.RetryCount}");
                    // The update path needs an ErmId, taken from the row or from the lookup above.
                    result = await empService.UpdateEmployee(x_key.ToString(), employee.ErmId.ToString(), tenantId.ToString(), empPayload);
                }

                employee.StatusCode = (int)result.StatusCode;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: API response for employee {employee.Id}. StatusCode: {result.StatusCode}, Success: {result.Success}, Remaining retries: {retryCount}");

                if (result.Success)
                {
                    // 202 means the request is still being processed. The loop waits RetryAfter
                    // and sends again under the same key while attempts remain. The row stays
                    // SubmittedToServer, so a later run also reuses the key.
                    if (result.StatusCode == HttpStatusCode.Accepted)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} accepted (202). Waiting {result.RetryAfter}ms before retry");
                        await Task.Delay(result.RetryAfter);
                    }
                    else if (result.StatusCode == HttpStatusCode.Created)
                    {
                        // The new remote id is stored. Later sends of this employee then take the
                        // update path, and its payslips can be sent.
                        var ermId = result.Payload;
                        employee.ErmId = ermId;
                        employee.SyncStatus = (int)SyncStatus.UpToDate;
                        employee.Error = null;
                        success = true;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} created successfully (201). ErmId: {employee.ErmId}");
                    }
                    else if (result.StatusCode == HttpStatusCode.NoContent)
                    {
                        employee.SyncStatus = (int)SyncStatus.UpToDate;
                        employee.Error = null;
                        success = true;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} updated successfully (204)");
                    }
                    else
                    {
                        // Any other success status stores the message and waits one second before
                        // the next attempt.
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} unexpected success status {result.StatusCode}. Message: {result.Message}");
                        await Task.Delay(1000);
                        employee.Error = result.Message;
                    }
                }
                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    // 408 and 429 end this call without counting, because the decrement cancels
                    // the one made above. The stored status is 400 or more, so the next run gets a
                    // new key.
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} encountered retriable error. StatusCode: {result.StatusCode}, Message: {result.Message}");
                    await Task.Delay(500);
                    result.FatalError = true;
                    employee.RetryCount--;
                    employee.Error = result.Message;
                }
                else if (result.StatusCode == HttpStatusCode.NotFound ||
                         result.StatusCode == HttpStatusCode.Conflict)
                {
                    // 404 and 409 end this call and keep the attempt counted.
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} NotFound or Conflict ({result.StatusCode}). Message: {result.Message}");
                    result.FatalError = true;
                    employee.Error = result.Message;
                    
                }
                else if (result.StatusCode == (HttpStatusCode)422)
                {
                    // 422 Unprocessable Entity - parameter issue, likely invalid ID fields
                    var hasIdNumber = !string.IsNullOrEmpty(employee.IdNumber);
                    // When an ID number or tax number is present, each present one is cleared, the
                    // row goes back to ModifiedByClient with zero retries, and the next run
                    // resends without them. With neither present, RetryCount jumps to the cap,
                    // which keeps the employee out of later queries.
                    var hasTaxNumber = !string.IsNullOrEmpty(employee.TaxNumber);
                    
                    if (hasIdNumber || hasTaxNumber)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} - 422 Unprocessable Entity. Clearing IdNumber: {hasIdNumber}, TaxNumber: {hasTaxNumber}");
                        result.FatalError = true;
                        employee.Error = "Remove IdNumber and TaxNumber - 422 Unprocessable Entity";
                        if (hasIdNumber)
                            employee.IdNumber = string.Empty;
                        if (hasTaxNumber)
                            employee.TaxNumber = string.Empty;
                        employee.SyncStatus = (int)SyncStatus.ModifiedByClient;
                        employee.RetryCount = 0;
                        retryCount = 0;
                    }
                    else
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Employee {employee.Id} - 422 Unprocessable Entity (no ID fields to clear). Message: {result.Message}");
                        result.FatalError = true;
                        employee.Error = $"422 Unprocessable Entity: {result.Message}";
                        employee.RetryCount = MaxEmployeeRetryCount;
                        retryCount = 0;
                    }
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Employee {employee.Id} failed with error. StatusCode: {result.StatusCode}, Message: {result.Message}");
                    // Any other failure counts twice, once above and once here, and ends the call.
                    // Example: RetryCount 3 becomes 5.
                    employee.Error = result.Message;
                    employee.RetryCount++;
                    retryCount = 0;
                }
                // Saved after each attempt, so the result of every completed attempt is stored
                // even if a later attempt is cancelled.
                employee.DTStamp = DateTime.Now;
                db.Employees.Attach(employee);
                db.Entry(employee).State = System.Data.Entity.EntityState.Modified;
                try
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Saving employee {employee.Id} to database. SyncStatus: {employee.SyncStatus}, RetryCount: {employee.RetryCount}, Error: {employee.Error}");
                    db.SaveChanges();
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Employee {employee.Id} saved successfully to database");
                }
                catch (Exception ex)
                {
                    var exception = ex.ProcessException();
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncEmployeeChanges: Exception saving employee {employee.Id} to database", exception.Message, exception.StackTrace);
                    Logs.LogExceptionEventViewer(exception);
                    return false;
                }

                // Stops on success or a fatal result. Otherwise the loop runs while attempts
                // remain and ends with the row still SubmittedToServer.
                if (result.FatalError || success)
                {
                    if (result.FatalError)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Breaking retry loop for employee {employee.Id} due to fatal error");
                    }
                    break;
                }
            } while (retryCount > 0);

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncEmployeeChanges: Completed sync for employee {employee.Id}. Success: {success}, Final SyncStatus: {employee.SyncStatus}, Final RetryCount: {employee.RetryCount}, Final ErmId: {employee.ErmId}");

            return true;
        }

        /// <summary>
        /// Makes sure the user has a usable registered token. A token with a future TokenExpiry is
        /// accepted without a call. An expired token, or one with no expiry, is refreshed. A
        /// refresh error, any exception, or no stored token at all falls back to the interactive
        /// ClientSignIn.
        /// </summary>
        public async Task<bool> SignInUser(Guid userId)
        {
            using (var db = new Context())
            {
                // Tracked, so the refreshed values below are saved through this context.
                var user = db.Users.Where(x => x.Id == userId).FirstOrDefault();
                if (!string.IsNullOrEmpty(user.SageIdAccessTokenReg))
                {
                    // Refresh runs only when TokenExpiry is null or already past. Otherwise the stored
                    // token is accepted as it is.
                    var checkExpiry = DateTime.Now;
                    // The explicit null test is needed because comparing a null TokenExpiry with <
                    // yields false.
                    if (user.TokenExpiry < checkExpiry || user.TokenExpiry == null)
                    {
                        try
                        {
                            var loginTask = await client.RefreshTokenAsync(user.SageIdRefreshTokenReg);
                            if (loginTask.IsError)
                                return await ClientSignIn(user);

                            // The refresh may return a new refresh token, so both registered
                            // tokens are replaced and the other two token fields are cleared.
                            user.SageIdRefreshTokenReg = loginTask.RefreshToken;
                            user.SageIdAccessTokenReg = loginTask.AccessToken;
                            user.SageIdRefreshToken = null;
                            user.SageIdAccessToken = null;
                            user.TokenExpiry = loginTask.AccessTokenExpiration.LocalDateTime;
                            user.UpdateDTS(DateTime.Now);

                            // Other user rows with the same SageIdUUId receive the same tokens and
                            // expiry, so one refresh covers them all.
                            var allUsers = db.Users
                                .Where(x => !x.Id.Equals(user.Id) && x.SageIdUUId.Equals(user.SageIdUUId)).ToList();
                            foreach (var u in allUsers)
                            {
                                u.SageIdAccessTokenReg = user.SageIdAccessTokenReg;
                                u.SageIdRefreshTokenReg = user.SageIdRefreshTokenReg;
                                u.SageIdRefreshToken = null;
                                u.SageIdAccessToken = null;
                                u.TokenExpiry = user.TokenExpiry;
                                u.UpdateDTS(DateTime.Now);
                                db.Users.AddOrUpdate(u);
                            }

                            db.Users.AddOrUpdate(user);
                            db.SaveChanges();
                            return true;
                        }
                        catch (Exception)
                        {
                            return await ClientSignIn(user);
                        }
                    }

                    // The stored token has not expired yet.
                    return true;
                }

                return await ClientSignIn(user);
            }
        }

        /// <summary>
        /// Interactive browser login for a user whose token could not be refreshed. It tells the
        /// user why, starts the login, raises the browser window, then checks the returned identity
        /// against the row. It stores the new tokens on every row with the same SageIdUUId. It
        /// returns false when the login is cancelled, fails, or belongs to another identity.
        /// </summary>
        internal async Task<bool> ClientSignIn(User user)
        {
            // Read only for its name, used in the messages below.
            Company comp;
            using (var db = new Context())
                comp = db.Companies.Where(x => x.Id == user.CompanyId).FirstOrDefault();

            // Only users with an email get the explanatory message before the browser opens.
            if (!string.IsNullOrEmpty(user.Email))
            {
                // A hidden, topmost 1 by 1 form is shown so it can own the message box and keep it
                // above other windows. The form hides itself on Load and is disposed once the box
                // is closed.
                using (var form = new Form())
                {
                    form.TopMost = true;
                    form.ShowInTaskbar = false;
                    form.Size = new Size(1, 1);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.Load += (s, e) => { form.Hide(); };
                    form.Show();
                    MessageBox.Show(form,
                        "The Sage Account login for the company, " + comp.Name + ", requires the user, " + user.Email +
                        ", to renew the Sage Account token for the sync process to continue.",
                        "Sage Account login", MessageBoxButtons.OK, MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);
                }
            }


            // Login starts without being awaited so the loop below can find the browser window and
            // bring it forward, until the login ends. The title searched for must match the one
            // given to SignInWebBrowser in the constructor.
            var loginTask = client.LoginAsync(new { audience = Globals.CurrentSettings.Audience });

            var found = false;

            // Polls every two seconds. The loop ends as soon as the window has been raised once or
            // the login task has finished.
            while (!found && !loginTask.IsCompleted)
            {
                await Task.Delay(2000);
                found = WindowHelper.BringWindowToFront("Sign in with Sage ID");
            }

            LoginResult result;
            try
            {
                result = await loginTask;
            }
            catch (Exception ex)
            {
                // Exceptions from the login are shown to the user and end the sign-in with false.
                MessageBox.Show("An error occurred validating the Sage Account token. Please try again.\n\n" + ex.Message, "Sign in Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (!string.IsNullOrEmpty(result.Error))
            {
                // A cancel by the user ends quietly; other errors are shown.
                if (result.Error == "UserCancel")
                    return false;

                MessageBox.Show("Login exception encountered when trying to login. " + result.ErrorDescription, result.Error,
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }

            // When the result has no user, no fields change, yet the row is still saved below and
            // true is returned.
            if (result.User != null)
            {
                var claim = result.User.Claims;
                // Takes the identity id from the first identity_ids claim whose value starts with
                // the expected prefix, keeping the text after the last '|'.
                var sageId = claim.Where(x => x.Type.Equals("https://sage.com/sci/identity_ids") && x.Value.StartsWith("SageID|")).Select(x => x.Value).FirstOrDefault().Split('|').Last();

                // A row with no identity takes the new one. A row bound to a different identity is
                // refused, so another account cannot overwrite its tokens.
                if (user.SageIdUUId == null)
                {
                    user.SageIdUUId = sageId;
                }
                else if (user.SageIdUUId != sageId)
                {
                    MessageBox.Show("The Sage Account login for " + comp.Name + " is " + user.Email +". This user is required to renew the Sage Account token.", "Login Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }

                user.FirstName = claim.Where(x => x.Type.Equals("given_name")).Select(x=>x.Value).FirstOrDefault();
                user.LastName = claim.Where(x => x.Type.Equals("family_name")).Select(x => x.Value).FirstOrDefault();
                // The family-name initial comes first, then the given-name initial, upper-cased: a
                // family name starting with s and a given name starting with a gives SA. A missing
                // name adds nothing.
                user.Initials = (user.LastName?.Substring(0, 1) + user.FirstName?.Substring(0, 1)).ToUpper();
                user.Email = claim.Where(x => x.Type.Equals("email")).Select(x => x.Value).FirstOrDefault();
                user.SageIdRefreshTokenReg = result.RefreshToken;
                user.SageIdAccessTokenReg = result.AccessToken;
                user.SageIdRefreshToken = null;
                user.SageIdAccessToken = null;
                user.TokenExpiry = result.AccessTokenExpiration.LocalDateTime;
                user.DTStamp = DateTime.Now;
            }

            // A fresh context writes the user by key and copies its tokens and expiry onto every
            // row sharing its SageIdUUId, in one SaveChanges.
            using (var db = new Context())
            {
                db.Users.AddOrUpdate(user);
                var allUsers = db.Users.Where(x => x.SageIdUUId.Equals(user.SageIdUUId)).ToList();
                foreach (var u in allUsers)
                {
                    u.SageIdAccessTokenReg = user.SageIdAccessTokenReg;
                    u.SageIdRefreshTokenReg = user.SageIdRefreshTokenReg;
                    u.SageIdRefreshToken = null;
                    u.SageIdAccessToken = null;
                    u.TokenExpiry = user.TokenExpiry;
                    u.UpdateDTS(DateTime.Now);
                }

                db.SaveChanges();
            }
            return true;
        }

        /// <summary>
        /// Creates the business, account and subscription remotely, then stores the returned ids on
        /// the bridge and company and marks the company and user UpToDate. It makes up to four
        /// attempts and saves the company row after each. It returns true only after a 201.
        /// </summary>
        internal async Task<bool> ProvisionBusiness(Context db, AccountService accService, Company company, User user,
            AuthType authType)
        {
            var success = false;
            var retryCount = 4;

            // Provisioning needs the acting user (the account owner, and the row marked UpToDate
            // below). A company without users has none, so it is not provisioned.
            if (user == null)
                return false;

            var extId = string.Empty;
            AccountProvision bpd;

            // Desktop requests need both Application and Provider on the licence; without them
            // nothing is sent.
            if (authType == AuthType.Desktop)
            {
                bpd = accService.CreateCBProvisionDto(company, user);
                if (bpd.Licence.Application == null || bpd.Licence.Provider == null)
                    return false;
            }
            else
            {
                // Cloud requests carry an external id. It is the AccountId of another provisioned
                // company with the same site code, otherwise the account owner's id looked up by
                // the user's email. If that lookup fails, the id stays empty.
                var comp = db.Companies.Where(x => x.SiteCode.Equals(company.SiteCode) && x.TenantId != null).AsNoTracking().FirstOrDefault();

                if (comp != null)
                {
                    var connBridge = db.ConnectedBridges.Where(x => x.CompanyId.Equals(comp.Id)).AsNoTracking().FirstOrDefault();
                    var accountId = connBridge.AccountId;
                    extId = accountId.ToString();
                }
                else
                {
                    var accOwnerResult = await accService.GetAccountOwnerByEmail(user.Email);
                    if (accOwnerResult.Success)
                    {
                        var accOwner = accOwnerResult.Payload.Id;
                        extId = accOwner.ToString();
                    }
                }

                bpd = accService.CreateORGProvisionDto(db, company, user, extId);
            }

            var result = new ApiResult<AccountProvisionResult>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();
            // Unlike the update loops, the stored key is reused only when the last status was 202.
            // Any other case gets a new key and a zero retry count.
            if (company.X_Key == null || company.StatusCode != (int)HttpStatusCode.Accepted)
            {
                company.RetryCount = 0;
                company.X_Key = x_key;
            }

            else
                x_key = company.X_Key.Value;

            company.SyncStatus = (int)SyncStatus.SubmittedToServer;

            do
            {
                // Desktop and Cloud call different provisioning endpoints, each with the same key
                // and payload on every attempt.
                result = authType == AuthType.Desktop ? await accService.ProvisionAccountCB(x_key, bpd) : await accService.ProvisionAccountORG(x_key, bpd);

                retryCount--;
                company.RetryCount++;
                company.StatusCode = (int)result.StatusCode;
                if (result.Success)
                {
                    if (result.StatusCode == HttpStatusCode.Accepted)
                    {
                        // A 202 waits RetryAfter plus three more seconds before the next attempt
                        // under the same key.
                        await Task.Delay(result.RetryAfter);
                        await Task.Delay(3000);
                    }
                    else if (result.StatusCode == HttpStatusCode.Created)
                    {
                        // On 201 the returned ids go to the first bridge, which is attached as
                        // modified so they are saved with the company.
                        var payload = result.Payload;
                        var connBridge = company.ConnectedBridges.First();
                        connBridge.DTStamp = DateTime.Now;
                        connBridge.BusinessId = payload.BusinessId;
                        connBridge.AccountId = payload.AccountId;
                        connBridge.ProductSubscriptionId = payload.ProductSubscriptionId;
                        connBridge.UpdateDTS(DateTime.Now);
                        db.ConnectedBridges.Attach(connBridge);
                        db.Entry(connBridge).State = System.Data.Entity.EntityState.Modified;

                        company.ExternalId = payload.BusinessId.ToString();

                        // The TenantId comes from the first product instance when there is one,
                        // otherwise from the payload itself.
                        if (payload.ProductInstances.Count > 0)
                        {
                            var productInstance = payload.ProductInstances[0];
                            company.TenantId = productInstance.TenantId;
                            connBridge.ProductInstanceId = productInstance.Id;
                        }
                        else
                            company.TenantId = payload.TenantId;

                        company.SyncStatus = (int)SyncStatus.UpToDate;
                        company.Error = null;
                        success = true;

                       

                        // The matching instance from company.Users is used, so attaching the
                        // company below meets a single object for each user key.
                        user = company.Users.Where(x => x.Id == user.Id).FirstOrDefault();
                        user.SyncStatus = (int)SyncStatus.UpToDate;
                        db.Users.Attach(user);
                        // Only the status is written (and UserId below): this copy's tokens can be
                        // older than those a sign-in stored during this run.
                        db.Entry(user).Property(x => x.SyncStatus).IsModified = true;

                        // Cloud payloads also carry a business address id and a user id.
                        if (authType == AuthType.Cloud)
                        {
                            if (payload.BusinessAddressIds.Count > 0 && company.Addresses.Any())
                            {
                                // The address is attached as changed, like the bridge and the
                                // user above, so that its new id is stored.
                                var address = company.Addresses.First();
                                address.ExternalId = payload.BusinessAddressIds.First();
                                db.CompanyAddresses.Attach(address);
                                db.Entry(address).State = System.Data.Entity.EntityState.Modified;
                            }
                            user.UserId = payload.UserId;
                        }
                    }
                }
                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    // After a 429 this instance stops all provisioning and TORBETOR feature calls for
                    // every remaining company, and nothing in this class clears the flag. Employee
                    // and payslip sync still run.
                    if (result.StatusCode == (HttpStatusCode)429)
                        _provisionRateLimited = true;
                    else
                        await Task.Delay(500);
                    result.FatalError = true;
                    // The decrement cancels the count made above, so a timeout or rate limit does
                    // not use up the retry budget.
                    company.RetryCount--;
                    company.Error = result.Message;
                }
                else if (result.StatusCode == HttpStatusCode.NotFound)
                {
                    // A 404 ends provisioning for this run without counting the attempt.
                    result.FatalError = true;
                    company.RetryCount--;
                    company.Error = result.Message;
                }
                else if (result.StatusCode == HttpStatusCode.Conflict || result.StatusCode == HttpStatusCode.Forbidden)
                {
                    result.FatalError = true;
                    // 409 and 403 set the count to the cap while the status stays
                    // SubmittedToServer. The check at the start of SyncCompanyChanges then skips
                    // this company from that point on.
                    company.RetryCount = MaxCompanyRetryCount;
                    company.Error = result.Message;
                }
                else
                {
                    // Any other failure counts twice and ends the loop.
                    company.Error = result.Message;
                    company.RetryCount++;
                    retryCount = 0;
                }

                // Saved after each attempt, outside any try, so a save error propagates to the
                // caller.
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Desktop business update, with up to four attempts under one key. 202 waits and resends.
        /// 204 marks the company UpToDate. 408 and 429 end the call without counting. Any other
        /// failure waits one second, counts twice and ends the call. The company row is saved after
        /// every attempt.
        /// </summary>
        internal async Task<bool> UpdateBusinessCB(Context db, AccountService accService, Company company)
        {

            var retryCount = 4;
            var success = false;
            var busUpdateDto = accService.CreateBusinessUpdateDto(company);
            ApiResult<string> result = new ApiResult<string>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();
            // Same key rule as for employees: a new key after a local edit, with no key stored, or
            // after a status of 400 or more. The count restarts only after a local edit.
            if (company.SyncStatus == (int)SyncStatus.ModifiedByClient || company.X_Key == null ||
                company.StatusCode >= 400)
            {
                if (company.SyncStatus == (int) SyncStatus.ModifiedByClient)
                    company.RetryCount = 0;

                company.X_Key = x_key;
            }
            else
                x_key = company.X_Key.Value;

            company.SyncStatus = (int)SyncStatus.SubmittedToServer;

            do
            {
                result = await accService.UpdateBusinessCB(x_key, busUpdateDto);

                retryCount--;
                company.RetryCount++;
                company.StatusCode = (int)result.StatusCode;
                if (result.Success)
                {
                    if (result.StatusCode == HttpStatusCode.Accepted)
                        await Task.Delay(result.RetryAfter);
                    else if (result.StatusCode == HttpStatusCode.NoContent)
                    {
                        company.SyncStatus = (int)SyncStatus.UpToDate;
                        company.Error = null;
                        success = true;
                    }
                }
                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    await Task.Delay(500);
                    result.FatalError = true;
                    company.RetryCount--;
                    company.Error = result.Message;
                }
                else
                {
                    await Task.Delay(1000);
                    company.Error = result.Message;
                    company.RetryCount++;
                    retryCount = 0;
                }

                company.DTStamp = DateTime.Now;
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Cloud business update, with up to five attempts; ProcessUpdateResponse handles the
        /// outcome of each. A new key, with a zero count, is made only after a local edit or when
        /// none is stored, so a key from a failed call is reused.
        /// </summary>
        internal async Task<bool> UpdateBusinessORG(Context db, AccountService accService, Company company)
        {
            var retryCount = 5;
            var success = false;
            var busUpdateDto = accService.CreateBusinessUpdateDto(company);
            var result = new ApiResult<string>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();



            if (company.SyncStatus == (int)SyncStatus.ModifiedByClient || company.X_Key == null)
            {
                company.RetryCount = 0;
                company.X_Key = x_key;
            }
            else
                x_key = company.X_Key.Value;

            company.SyncStatus = (int)SyncStatus.SubmittedToServer;

            do
            {
                result = await accService.UpdateBusinessORG(x_key, busUpdateDto);
                retryCount--;

                success = await ProcessUpdateResponse(result, company);
                company.DTStamp = DateTime.Now;
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Cloud update of the company's first address, with the same attempt and key rules as
        /// UpdateBusinessORG. When it follows that call, as in the company sync, it sends under the
        /// key that call stored.
        /// </summary>
        internal async Task<bool> UpdateBusinessAddressORG(Context db, AccountService accService, Company company)
        {
            var retryCount = 5;
            var success = false;
            var address = company.Addresses.FirstOrDefault();
            // A company with no address has no address to update.
            if (address == null)
                return true;

            // When the address has no remote id, the first address id listed for the bridge's
            // business is fetched and set before the payload is built.
            if (address.ExternalId == null)
            {
                var getIdResult =
                    await accService.GetBusinessAddressId(company.ConnectedBridges.First().BusinessId.ToString());
                address.ExternalId = getIdResult.Payload.FirstOrDefault().Id;
            }

            var busUpdateDto = accService.CreateBusinessUpdateDto(company);
            var result = new ApiResult<string>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();

            if (company.SyncStatus == (int)SyncStatus.ModifiedByClient || company.X_Key == null)
            {
                company.RetryCount = 0;
                company.X_Key = x_key;
            }
            else
                x_key = company.X_Key.Value;

            company.SyncStatus = (int)SyncStatus.SubmittedToServer;

            do
            {
                result = await accService.UpdateBusinessAddress(x_key, busUpdateDto);
                retryCount--;

                success = await ProcessUpdateResponse(result, company);
                company.DTStamp = DateTime.Now;
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Shared outcome handling for the ORG update loops. It counts the attempt and stores the
        /// status. 202 waits RetryAfter. 204 marks the company UpToDate and returns true. 408 and
        /// 429 mark the result fatal and undo the count. Any other failure waits one second and
        /// stores the message but leaves the loop running, so the caller tries again.
        /// </summary>
        private async Task<bool> ProcessUpdateResponse<T>(ApiResult<T> result, Company company)
        {
            var success = false;
            company.RetryCount++;
            company.StatusCode = (int)result.StatusCode;
            if (result.Success)
            {
                if (result.StatusCode == HttpStatusCode.Accepted)
                    await Task.Delay(result.RetryAfter);
                else if (result.StatusCode == HttpStatusCode.NoContent)
                {
                    company.SyncStatus = (int)SyncStatus.UpToDate;
                    company.Error = null;
                    success = true;
                }
            }
            else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                     result.StatusCode == (HttpStatusCode)429)
            {
                await Task.Delay(500);
                result.FatalError = true;
                company.RetryCount--;
            }
            else
            {
                await Task.Delay(1000);
                company.Error = result.Message;
            }


            return success;
        }

        internal async Task<bool> UpdateTORBETORFeature(Context db, AccountService accService, Company company)
        {
            // There are two attempts under one new key per call, sending the company's current
            // TORBETOROptIn value.
            var retryCount = 2;
            var success = false;
            var result = new ApiResult<string>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();
            // Cleared before the first call and overwritten with each response, so the stored code
            // is that of the last attempt.
            company.TORBETOROptInStatusCode = 0;
            do
            {
                result = await accService.UpdateTORBETORFeature(x_key, company, company.TORBETOROptIn);
                retryCount--;
                company.TORBETOROptInStatusCode = (int)result.StatusCode;
                // Only 204 counts as done. 408 and 429 end the call, and other results wait 500 ms
                // and try once more. RetryCount and X_Key are not touched.
                if (result.Success)
                {
                    if (result.StatusCode == HttpStatusCode.NoContent)
                    {
                        company.Error = null;
                        success = true;
                    }
                }
                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    await Task.Delay(500);
                    result.FatalError = true;
                    company.Error = $"UpdateTORBETORFeature: {result.Message}";
                }
                else
                {
                    await Task.Delay(500);
                    company.Error = $"UpdateTORBETORFeature: {result.Message}";
                }

                company.DTStamp = DateTime.Now;
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Sends the subscription expiry for the company, with up to four attempts under one new
        /// key. ConnectedBridge picks the CB endpoint (Desktop) or the ORG endpoint. RetryCount and
        /// StatusCode are not touched.
        /// </summary>
        internal async Task<bool> UpdateSubscriptionExpiresDate(Context db, AccountService accService, Company company,
            bool ConnectedBridge)
        {
            var retryCount = 4;
            var success = false;
            var result = new ApiResult<string>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();
            do
            {
                if (ConnectedBridge)
                    result = await accService.UpdateExpiresCB(x_key, company);
                else
                    result = await accService.UpdateExpiresORG(x_key, company);

                retryCount--;

                if (result.Success)
                {
                    if (result.StatusCode == HttpStatusCode.NoContent)
                    {
                        company.SyncStatus = (int)SyncStatus.UpToDate;
                        company.Error = null;
                        success = true;
                    }
                }

                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    await Task.Delay(500);
                    result.FatalError = true;
                    company.Error = $"UpdateSubscriptionDate: {result.Message}";
                }

                else if (result.StatusCode == HttpStatusCode.Forbidden)
                {
                    // A 403 is handled like a 204: the company is marked UpToDate and the update
                    // counts as done.
                    company.SyncStatus = (int)SyncStatus.UpToDate;
                    company.Error = null;
                    success = true;
                }

                else
                {
                    // Other failures wait one second and try again while attempts remain.
                    await Task.Delay(1000);
                    company.Error = $"UpdateSubscriptionDate: {result.Message}";
                }

                company.DTStamp = DateTime.Now;
                db.Companies.Attach(company);
                db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                db.SaveChanges();
            } while (!(result.FatalError || success) && retryCount > 0);

            return success;
        }

        /// <summary>
        /// Sends one payslip, creating it when no EvPayrollId is stored and updating it otherwise.
        /// Key and retry rules match the employee send. Unlike SyncEmployeeChanges, it returns
        /// whether the payslip reached a finished state in this call.
        /// </summary>
        internal async Task<bool> SyncPayslip(Context db, PayslipService payService, Company company, Employee employee,
            Payslip payslip, CancellationToken cancellation = default)
        {
            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Starting sync for payslip {payslip.Id}, employee {employee.Id}, company {company.Id}");
            // Four attempts in this call, a quarter of the payslip retry cap.
            var retryCount = MaxPayslipRetryCount/4;

            var success = false;

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Creating payslip DTO for payslip {payslip.Id}");
            var payslipDto = payService.CreatePayslipDto(company, employee, payslip);

            var result = new ApiResult<TORBETOR.SDK.Kernel.Models.DTO.CB.IdResult>(false, string.Empty, HttpStatusCode.OK, isFatal: false);
            var x_key = Guid.NewGuid();
            if (payslip.SyncStatus == (int)SyncStatus.ModifiedByClient || payslip.X_Key == null ||
                payslip.StatusCode >= 400)
            {
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Generating new X_Key for payslip {payslip.Id}. SyncStatus: {payslip.SyncStatus}, StatusCode: {payslip.StatusCode}");
                if (payslip.SyncStatus == (int)SyncStatus.ModifiedByClient)
                {
                    payslip.RetryCount = 0;
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Reset retry count for payslip {payslip.Id}");
                }
                payslip.X_Key = x_key;
            }
            else
            {
                x_key = payslip.X_Key.Value;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Using existing X_Key for payslip {payslip.Id}: {x_key}");
            }

            payslip.SyncStatus = (int)SyncStatus.SubmittedToServer;
            // Recorded when the payslip is handed to the API in this call, before any response.
            payslip.DateSent = DateTime.Now;
            // Callers pass only employees with an ErmId, because the payslip paging filters on it.
            var ermId = employee.ErmId.ToString();
            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} marked as SubmittedToServer. ErmId: {ermId}, TenantId: {company.TenantId}");

            do
            {
                if (cancellation.IsCancellationRequested)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Cancellation requested for payslip {payslip.Id}");
                    return false;
                }

                if (payslip.EvPayrollId == null)
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Creating new payslip {payslip.Id} via API. Retry count: {payslip.RetryCount}");
                    result = await payService.CreatePayslip(x_key, ermId, company.TenantId.ToString(), payslipDto);
                }
                else
                {
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Updating existing payslip {payslip.Id} (EvPayrollId: {payslip.EvPayrollId}) via API. Retry count: {payslip.RetryCount}");
                    result = await payService.UpdatePayslip(x_key, ermId, company.TenantId.ToString(),
                        payslip.EvPayrollId.ToString(), payslipDto);
                }

                retryCount--;
                payslip.RetryCount++;
                payslip.StatusCode = (int)result.StatusCode;
                Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: API response for payslip {payslip.Id}. StatusCode: {result.StatusCode}, Success: {result.Success}, Remaining retries: {retryCount}");

                if (result.Success)
                {
                    if (result.StatusCode == HttpStatusCode.Accepted)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} accepted (202). Waiting {result.RetryAfter}ms before retry");
                        await Task.Delay(result.RetryAfter);
                    }
                    else if (result.StatusCode == HttpStatusCode.Created)
                    {
                        // A 201 returns the new remote id, stored as EvPayrollId so later sends
                        // update instead of create.
                        var payrollId = result.Payload;

                        payslip.EvPayrollId = payrollId.Id;
                        payslip.SyncStatus = (int)SyncStatus.UpToDate;
                        payslip.Error = null;
                        success = true;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} created successfully (201). EvPayrollId: {payslip.EvPayrollId}");
                    }
                    else if (result.StatusCode == HttpStatusCode.NoContent)
                    {
                        payslip.SyncStatus = (int)SyncStatus.UpToDate;
                        payslip.Error = null;
                        success = true;
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} updated successfully (204)");
                    }
                }
                else if (result.StatusCode == HttpStatusCode.RequestTimeout ||
                         result.StatusCode == HttpStatusCode.NotFound ||
                         result.StatusCode == (HttpStatusCode)429)
                {
                    // 408, 404 and 429 end this call without counting the attempt. With a stored
                    // status of 400 or more, the next run uses a new key.
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} encountered retriable error. StatusCode: {result.StatusCode}, Message: {result.Message}");
                    await Task.Delay(1000);
                    result.FatalError = true;
                    payslip.RetryCount--;
                    payslip.Error = result.Message;
                }
                else if (result.StatusCode == HttpStatusCode.Conflict)
                {
                    // On 409 the remote payslip is taken to exist under the local Id. That Id
                    // becomes EvPayrollId and the row returns to ModifiedByClient with zero
                    // retries, so the next run sends an update under a new key.
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} conflict detected (409). Marking for update");
                    payslip.EvPayrollId = payslip.Id;
                    payslip.SyncStatus = (int)SyncStatus.ModifiedByClient;
                    payslip.RetryCount = 0;
                    success = true;
                }
                else
                {
                    // Any other failure counts twice and ends the call.
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncPayslip: Payslip {payslip.Id} failed with error. StatusCode: {result.StatusCode}, Message: {result.Message}");
                    payslip.Error = result.Message;
                    payslip.RetryCount++;
                    retryCount = 0;
                }

                payslip.DTStamp = DateTime.Now;
                try
                {
                    // A cancellation here returns before saving, so this attempt's response is not
                    // stored.
                    if (cancellation.IsCancellationRequested)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Cancellation requested before saving payslip {payslip.Id}");
                        return false;
                    }
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Saving payslip {payslip.Id} to database. SyncStatus: {payslip.SyncStatus}, RetryCount: {payslip.RetryCount}");
                    db.Payslips.Attach(payslip);
                    db.Entry(payslip).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();
                    Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Payslip {payslip.Id} saved successfully to database");
                }
                catch (Exception ex)
                {
                    var exception = ex.ProcessException();
                    Logs.LogDebugWrite(NLog.LogLevel.Error, $"SyncPayslip: Exception saving payslip {payslip.Id} to database", exception.Message, exception.StackTrace);
                    Logs.LogExceptionEventViewer(exception);
                    // A failed save ends the loop, and the method then returns whatever success
                    // holds.
                    break;
                }

                if (result.FatalError || success)
                {
                    if (result.FatalError)
                    {
                        Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Breaking retry loop for payslip {payslip.Id} due to fatal error");
                    }
                    break;
                }
            } while (retryCount > 0);

            Logs.LogDebugWrite(NLog.LogLevel.Info, $"SyncPayslip: Completed sync for payslip {payslip.Id}. Success: {success}, Final SyncStatus: {payslip.SyncStatus}, Final RetryCount: {payslip.RetryCount}");

            return success;
        }

        /// <summary>
        /// Lists the user ids registered for the current Windows user. SignInRegisterUser tries
        /// only company users whose SageIdUUId appears in this list.
        /// </summary>
        internal List<string> GetLocalUserSageID()
        {
            var userSageIds = new List<string>();

            // Subkey names under HKCU\Software\TORBETOR that parse as GUIDs are returned. Other names
            // are ignored, and a missing key gives an empty list.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TORBETOR"))
            {
                if (key != null)
                {
                    foreach (var subkey in key.GetSubKeyNames())
                    {
                        if (Guid.TryParse(subkey, out var guid))
                        {
                            // Re-formatted through Guid.ToString(), so braces or upper case in a
                            // subkey name are normalised.
                            userSageIds.Add(guid.ToString());

                        }
                    }
                }
            }

            return userSageIds;
        }

        /// <summary>
        /// Maps the same base and extra strings to the same GUID string. A base that parses as a
        /// GUID is first written in D form, so different spellings of one GUID give the same
        /// result. Any other base is used as it is.
        /// </summary>
        internal string CreateDeterministicGuid(string baseValue, string extra)
        {
            string normalizedBase;
            if (Guid.TryParse(baseValue, out var guid))
            {
                normalizedBase = guid.ToString("D");
            }
            else
            {
                normalizedBase = baseValue;
            }

            var input = normalizedBase + extra;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // The SHA-1 hash of the UTF-8 input is 20 bytes. Its first 16 bytes become the
                // GUID bytes unchanged, with no version or variant bits set.
                var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                var guidBytes = new byte[16];
                Array.Copy(hash, guidBytes, 16);
                // The Guid byte-array constructor reads the first three groups little-endian, so
                // in the string form those groups appear byte-reversed relative to the hash.
                var newGuid = new Guid(guidBytes);
                return newGuid.ToString("D");
            }
        }
    }
}
