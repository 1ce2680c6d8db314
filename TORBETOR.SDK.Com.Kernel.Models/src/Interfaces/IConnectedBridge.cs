/*
 * Declares the dual COM interface for a connected bridge record: product, locale, version, licence
 * and expiry values that callers may set, and identifiers, keys and the stamp, which are
 * read-only.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("EF5BC2A8-728C-42C9-977D-B9F9AA11665A")]
    public interface IConnectedBridge
    {
        /// <summary>
        /// Ids start at 1 here rather than 0, so no member becomes the default dispatch member that
        /// DispId 0 would make.
        /// </summary>
        [DispId(1)]
        String BusinessId { get; }
        [DispId(2)]
        String Locale { get; set; }
        [DispId(3)]
        String ProductName { get; set; }
        [DispId(4)]
        String ProductCode { get; set; }
        [DispId(5)]
        String Version { get; set; }
        [DispId(6)]
        String ProductLicenseType { get; set; }
        [DispId(7)]
        String AccountId { get; }
        [DispId(8)]
        String ProductInstanceId { get; }
        [DispId(9)]
        String LicenseProvider { get; set; }
        [DispId(10)]
        String SFCompanyId { get; }
        [DispId(11)]
        String SFAuthSigningKey { get; }
        [DispId(12)]
        DateTime DTStamp { get; }
        [DispId(13)]
        DateTime Expires { get; set; }
        [DispId(14)]
        String ProductSubscriptionId { get; }
    }
}
