/*
 * Stateless COM entry point whose one method forwards to the static
 * Surveys.UploadInactiveCompanies with no checks, so any exception reaches the caller.
 */
using System;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Models;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Kernel.Repo;
namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("cf43d3be-be09-4a0d-8c21-9d937a7624ca")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class Survey: ISurvey
    {
        public void UploadInactiveCompanies()
        {
            Surveys.UploadInactiveCompanies();
        }
    }
}
