using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Repo.Services;

namespace TORBETOR.SDK.Kernel.Repo
{
    public class Surveys
    {
        /// <summary>
        /// Reports each inactive company that the cloud knows (it has a tenant) by switching its
        /// tenant's employment verification feature off, signed in as the sync signs in for the
        /// settings row's AuthType. The answer is recorded on the company as the sync records it.
        /// </summary>
        public static void UploadInactiveCompanies()
        {
            Task.Run(() => UploadInactiveCompaniesAsync()).Wait();
        }

        private static async Task UploadInactiveCompaniesAsync()
        {
            var sync = new Sync();
            var setting = new Context().Settings.AsNoTracking().First();
            foreach (var inactive in Companies.GetCompanies(false))
            {
                var (signedIn, accessToken) = (Sync.AuthType)setting.AuthType == Sync.AuthType.Desktop
                    ? await DesktopSignIn(sync, inactive)
                    : await sync.M2MSignIn(setting, sync.ClientSecret);
                if (!signedIn || string.IsNullOrEmpty(accessToken))
                {
                    continue;
                }

                using (var db = new Context())
                {
                    var company = Companies.GetCompany(db, inactive.Id);
                    company.TORBETOROptIn = false;
                    await sync.UpdateTORBETORFeature(db, new AccountService(accessToken), company);
                }
            }
        }

        private static async Task<(bool, string)> DesktopSignIn(Sync sync, Company company)
        {
            var (signedIn, user) = await sync.SignInRegisterUser(company.Id);
            return (signedIn, user?.SageIdAccessTokenReg);
        }
    }
}
