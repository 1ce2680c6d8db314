/*
 * Exposes the base user role model to COM through IUserRole and gives its Id as a string; User
 * fills these objects from base roles and converts them back before saving.
 */
using TORBETOR.SDK.Kernel.Security.Crypto;
using System;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("9CA71955-4DA5-455F-8E6A-5368F8579776")]
    public class UserRole: TORBETOR.SDK.Kernel.Models.UserRole, Interfaces.IUserRole
    {
        public string Id => base.Id.ToString();
        public UserRole() { }

    }
}
