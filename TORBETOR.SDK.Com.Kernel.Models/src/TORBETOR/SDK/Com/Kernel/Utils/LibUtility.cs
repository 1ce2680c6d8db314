/*
 * Gives COM callers sign-in helpers for the payroll program. A company, a payroll user and an
 * all-companies flag are encrypted into a token that is also kept in the current user's registry,
 * and a token is turned back into those three parts. Both steps share the one cipher that the
 * constructor builds from the assembly key. The sign-in checks first choose the VistaDB provider,
 * then query the kernel Context, and answer false on any failure. The rest brings an open sign-in
 * window to the front and writes one expiry date to every active company of a site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using TORBETOR.SDK;
using TORBETOR.SDK.Kernel;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.DbProviders;
using TORBETOR.SDK.Kernel.Security.Crypto;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TORBETOR.SDK.Com.Kernel.Utils
{
    [Guid("CAF86895-A2CD-4C00-B597-1E3DB2218ADE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Serializable]
    public class LibUtility
    {
        /// <summary>
        /// Tokens made by one instance read back in another only when GetAssemblyPK yields the same
        /// bytes for both.
        /// </summary>
        RijndaelCipherWrapper cipher;
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd); // Import the Win32 API function

        public String UserCompanyList { get; set; }

        string CSUSRL = "https://connectedservices.example/";

        public LibUtility()
        {
            byte[] key = Globals.GetAssemblyPK();
            // The 256-bit cipher needs 32 key bytes, so a shorter key is padded. A longer one is
            // used as it stands.
            int length = 32;
            if (key.Length < length)
            {
                String hexstr = HashUtil.ByteArrayToHexString(key);
                byte[] addkey = Encoding.ASCII.GetBytes(hexstr + "fjksdjblsdt");
                byte[] _key = new byte[length];
                Array.Copy(key, _key, key.Length);
                // For an n-byte key, the 32 − n tail bytes come from the key's own hex text plus a
                // fixed suffix, which is 2n + 11 ASCII bytes, enough only when n is at least 7.
                // Example: a 16-byte key has 32 hex characters, so bytes 16 to 31 become its first
                // 16 hex characters.
                int remain = (length - key.Length);
                Array.Copy(addkey, 0, _key, key.Length, remain);
                key = _key;
            }
            // The cipher uses 256-bit blocks, so it takes the first 32 bytes of the third argument
            // as its IV.
            this.cipher = new RijndaelCipherWrapper(256, key, key);
        }

        public String CreateSigninToken(string CompanyIdentifier, string payrollUserId, bool doForAll)
        {
            // String.Format writes the flag as True or False, which GetSigninToken maps to 1 or 0.
            // The parts are split on '|' later, so no field may contain that character.
            string txt = String.Format("{0}|{1}|{2}", CompanyIdentifier, payrollUserId, doForAll);
            var token = this.cipher.EncryptString(txt);
            RegistryKey regKey = Registry.CurrentUser;
            // CreateSubKey opens the key when it exists and creates it otherwise, so each call
            // overwrites the single stored token.
            RegistryKey torbetor = regKey.CreateSubKey("SOFTWARE\\TORBETOR", true);
            torbetor.SetValue("token", token);
            torbetor.Close();
            regKey.Close();
            //return the token
            return token;

        }

        public List<string> GetSigninToken(string token)
        {
            try
            {
                // A token that contains the text payroll (case-sensitive) asks for the stored
                // token instead of being decrypted itself. When nothing is stored the result is
                // null.
                if (token.Trim().Contains("payroll"))
                {
                    RegistryKey regKey = Registry.CurrentUser;
                    RegistryKey torbetor = regKey.OpenSubKey("SOFTWARE\\TORBETOR");
                    // Before any token was created the key does not exist, and there is no token.
                    var val = torbetor?.GetValue("token");
                    torbetor?.Close();
                    regKey.Close();
                    if (val != null)
                    {
                        token = val.ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
                // DecryptString answers null for text that is not Base64 or does not decrypt, and
                // that null is passed on.
                string txt = this.cipher.DecryptString(token.Trim());
                if (txt == null)
                {
                    return null;
                }
                // The plain text needs at least three parts, and fewer throw
                // IndexOutOfRangeException, which the catch rethrows unchanged. Example:
                // ABC|7|False gives ABC, 7 and 0.
                var items = txt.Split(new char[] { '|' });
                string all = "0";
                if (items[2].Contains("True"))
                {
                    all = "1";
                }

                return new List<string>() { items[0], items[1], all };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Conditional drops every call to this method from builds without the DEBUG symbol, so
        /// those builds keep the production address.
        /// </summary>
        [Conditional("DEBUG")]
        protected void SetStagingURL()
        {
            CSUSRL = "https://connectedservices-stg.example/";
        }

        public bool TORBETORAvtive()
        {
            if (Helper.IsTORBETORSyncActive(CSUSRL))
            {
                return true;
            }

            return false;
        }

        public bool IsNewUserSignIn(string CompanyIdentifier, string payrollUserId)
        {
            try
            {
                // SetVDbProvider throws once a provider is set. Swallowing that lets repeat calls
                // keep whichever provider was chosen first.
                try { TORBETORVistaDbEntityConnection.SetVDbProvider(); } catch (Exception ex) { }
                bool connectedToSDCloud = Helper.IsConnectedToInternet("https://connectedservices.example/");
                if (!connectedToSDCloud)
                {
                    return false;
                }
                using (var db = new Context())
                {
                    //chk if this is a new user signin else return false
                    var company = db.Companies.Where(x => x.CompanyIdentifier.Equals(CompanyIdentifier)).FirstOrDefault();
                    if (company == null)
                    {
                        return false;
                    }
                    // New means the company has no active, not-removed user with this payroll id
                    // and a non-empty cloud identity. An unknown company or no connection gives
                    // false, not true.
                    var user = db.Users.Where(x => x.PayrollUserId == payrollUserId && !String.IsNullOrEmpty(x.SageIdUUId) && x.Active && !x.Remove && x.CompanyId == company.Id).FirstOrDefault();
                    if (user == null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool ActiveSignIn(string CompanyIdentifier)
        {
            try
            {
                try { TORBETORVistaDbEntityConnection.SetVDbProvider(); } catch (Exception ex) { }
                using (var db = new Context())
                {
                    var company = db.Companies.Where(x => x.CompanyIdentifier.Equals(CompanyIdentifier)).FirstOrDefault();
                    if (company == null)
                    {
                        return false;
                    }
                    // This uses local time. A user counts when the token expiry is no earlier than
                    // 45 days ago, so a token that ran out 30 days ago still counts. A null expiry
                    // never matches the comparison.
                    var fortyFiveDaysAgo = DateTime.Now.AddDays(-45);
                    var user = db.Users.Where(x => x.Active && !x.Remove && !String.IsNullOrEmpty(x.SageIdUUId) && x.CompanyId == company.Id && x.TokenExpiry >= fortyFiveDaysAgo).FirstOrDefault();
                    if (user == null)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool ShowSageLogin()
        {
            string windowTitle = "Sign in with Sage ID";

            // Enumerate all running processes
            foreach (Process process in Process.GetProcesses())
            {
                // The title match is case-sensitive. The first process with a window handle is
                // brought forward, and true is returned whatever SetForegroundWindow reports.
                if (process.MainWindowTitle.Contains(windowTitle))
                {
                    IntPtr windowHandle = process.MainWindowHandle;
                    if (windowHandle != IntPtr.Zero)
                    {
                        SetForegroundWindow(windowHandle);
                        return true;
                    }
                }
            }
            return false;

        }

        public void UpdateExpireAllCompanies(string siteCode, DateTime expiresDate)
        {
            try
            {
                try { TORBETORVistaDbEntityConnection.SetVDbProvider(); } catch (Exception ex) { }

                var db = new Context();
                // Site codes match case-insensitively because ToUpper is applied to both sides,
                // and only active companies are touched.
                foreach (var comp in db.Companies.Where(x => x.SiteCode.ToUpper() == siteCode.ToUpper() && x.Active))
                {
                    // Each company is reloaded through the COM Company model by identifier and
                    // saved one at a time. The outer catch swallows any failure, so companies
                    // handled before it keep the new date.
                    ICompany company = (new TORBETOR.SDK.Com.Kernel.Models.Company()).GetCompanyByIdentifier(comp.CompanyIdentifier);
                    company.UpdateExpiresDate(expiresDate);
                    company.Save();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
