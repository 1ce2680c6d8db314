/*
 * Tests LibUtility's sign-in tokens, its sync feature check and the sign-in state it reads from
 * stored companies and users. The token and feature tests read and write keys under
 * HKEY_CURRENT_USER and leave them changed, so their results depend on the current user's
 * registry.
 */
using System;
using Microsoft.Win32;
using TORBETOR.SDK.Com.Kernel.Utils;
using TORBETOR.SDK.Kernel.Models;
using Xunit;

namespace TORBETOR.Tests
{
    public class SigninTokenTests
    {
        [Fact]
        public void SigninToken_RoundTrips_AndAPayrollTokenReadsTheOneKeptInTheRegistry()
        {
            var lib = new LibUtility();

            var token = lib.CreateSigninToken("C1", "U1", true);
            lib.CreateSigninToken("C2", "U2", false);

            Assert.Equal(new[] { "C1", "U1", "1" }, lib.GetSigninToken(token));
            // The word payroll, even with surrounding spaces, reads the token kept in the
            // registry, which is the later of the two created above; a string that is not a token
            // gives null.
            Assert.Equal(new[] { "C2", "U2", "0" }, lib.GetSigninToken(" payroll "));
            Assert.Null(lib.GetSigninToken("bm90IGEgdG9rZW4="));
        }

        [Fact]
        public void PayrollToken_IsNullWhenNoTokenIsKept()
        {
            var lib = new LibUtility();
            lib.CreateSigninToken("C1", "U1", true);
            // The kept token is the value token under SOFTWARE\TORBETOR; removing that value, and
            // then the whole key, must each give null rather than throw.
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\TORBETOR", true))
            {
                key.DeleteValue("token");
            }

            Assert.Null(lib.GetSigninToken("payroll"));

            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\TORBETOR", false);
            Assert.Null(lib.GetSigninToken("payroll"));
        }
    }

    public class SyncFeatureCheckTests
    {
        [Fact]
        public void TORBETORAvtive_AsksTheRegistrationServiceWhichRefuses()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Connected Services"))
            {
                key.SetValue("TORBETORIndicator", "IND-0001");
            }

            // With the indicator value present the check goes on to the registration service, and
            // the expected answer is false.
            Assert.False(new LibUtility().TORBETORAvtive());
        }

        [Fact]
        public void TORBETORAvtive_ThrowsWithoutTheIndicatorKey()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Connected Services", false);

            Assert.ThrowsAny<Exception>(() => new LibUtility().TORBETORAvtive());
        }
    }

    public class SignInStateTests : DatabaseTest
    {
        [Fact]
        public void SignInState_IsComputedFromTheStoredCompaniesAndUsers()
        {
            var company = NewCompany("C1");
            // The user's token expired 10 days ago, which still counts as an active sign-in below.
            company.Users[0].TokenExpiry = DateTime.Now.AddDays(-10);
            company.Save();
            var lib = new LibUtility();

            // A known user of a known company is not new, an unknown user of that company is, and
            // an unknown company gives false.
            Assert.False(lib.IsNewUserSignIn("C1", "U1"));
            Assert.True(lib.IsNewUserSignIn("C1", "U2"));
            Assert.False(lib.IsNewUserSignIn("NO-SUCH", "U1"));
            Assert.True(lib.ActiveSignIn("C1"));
            Assert.False(lib.ActiveSignIn("NO-SUCH"));
            Assert.False(lib.ShowSageLogin());
        }

        [Fact]
        public void ActiveSignIn_IsFalseForATokenOlderThanTheWindow()
        {
            var company = NewCompany("C1");
            // 46 days past expiry is outside the window, while the 10 days in the test above are
            // inside it.
            company.Users[0].TokenExpiry = DateTime.Now.AddDays(-46);
            company.Save();

            Assert.False(new LibUtility().ActiveSignIn("C1"));
        }
    }
}
