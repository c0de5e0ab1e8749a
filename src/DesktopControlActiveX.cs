/*
 * Declares the COM contracts the signer implements: the dual IDCSigner interface called by
 * scripts, and IObjectSafety, through which a host queries safety options, with the bit flags
 * those options use.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System;
using Microsoft.Win32;
using DCSigningActiveX.Models;



namespace DCSigningActiveX
{
    /// <summary>
    /// Dual, so callers may bind early through the vtable or late through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [Guid("1DC66E97-AABF-4ED9-961C-067E00980739")]

    public interface IDCSigner
    {
        string ErrorMessage { get; set; }
        string Content { get; set; }

        string Sign();
        bool Verify(string signedDataInText);
        CertificateInfo GetInfo();
    }

    /// <summary>
    /// ComImport with an IUnknown base and PreserveSig means the integer results go back to the
    /// host as raw HRESULTs instead of becoming exceptions.
    /// </summary>
    [ComImport, System.Runtime.InteropServices.Guid("EAF92C99-2E63-4070-9F9D-807000B350A4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectSafety
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions);
    }

    [ComVisible(true)]
    [Serializable]
    public enum ObjectSafetyOptions
    {
        /// <summary>
        /// Single-bit values meant to be combined with bitwise OR.
        /// </summary>
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
        INTERFACE_USES_DISPEX = 0x00000004,
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008,
    }    
}
