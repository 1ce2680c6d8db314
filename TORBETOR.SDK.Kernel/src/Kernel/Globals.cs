using System.Data.Entity;
using System.Linq;
using TORBETOR.SDK.Kernel.Models;

namespace TORBETOR.SDK.Kernel
{
    public static class Globals
    {
        /// <summary>The scheme of the Authorization header sent to the cloud.</summary>
        public const string AuthorizationName = "Bearer";

        /// <summary>The settings row, read afresh on each use.</summary>
        public static Setting CurrentSettings
        {
            get
            {
                using (var db = new Context())
                {
                    return db.Settings.AsNoTracking().FirstOrDefault();
                }
            }
        }

        /// <summary>The public key token of this (strong-named) kernel assembly.</summary>
        public static byte[] GetAssemblyPK()
        {
            return typeof(Globals).Assembly.GetName().GetPublicKeyToken();
        }
    }
}
