/*
 * Exposes a COM object that signs the text in Content as a CMS message using a certificate from
 * the current user's personal store. It also checks such a signature against Content and reports
 * details of a chosen certificate. Sign and GetInfo both go through SelectCert, which uses the
 * only usable certificate or else shows a selection dialog. They turn the exceptions it raises
 * into a Cancelled result or into a logged and rethrown error. Callers set Content, and optionally
 * IsDetached and IsSilent, before calling Sign or Verify, because both read them.
 */
namespace DCSigningActiveX
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Pkcs;
    using System.Text;
    using Microsoft.Win32;
    using System.Diagnostics;
    using DCSigningActiveX.Models;

    /// <summary>
    /// Registered under a fixed class GUID and ProgID, with IDCSigner as the default interface and
    /// no generated class interface, so late-bound callers see IDCSigner's members.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3CDC32BD-4FEF-4AE6-B36A-B3A0B6777314")]
    [ProgId("DCSigningActiveX.DCSigner")]
    [ComDefaultInterface(typeof(IDCSigner))]
    public class DCSigner : IDCSigner, IObjectSafety
    {
        public DCSigner()
        {
        }

        /// <summary>
        /// Selects which subject attribute GetCertificateProperty extracts: O, CN or E
        /// respectively.
        /// </summary>
        public enum CertificatePropertyType
        {
            CompanyNmae,	      
            CustomerName,
            Email
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Text that Sign encodes as UTF-8 and signs, and that Verify uses as the expected signed
        /// content.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Matched case-insensitively inside exception messages: the text SelectCert throws when
        /// its dialog is dismissed, the value handed back on cancellation, and the text thrown when
        /// no usable certificate exists.
        /// </summary>
        private const string msg_OperationCancelledByUser = "operation was canceled";
        private const string msg_OperationCancelled = "Cancelled";
        private const string msg_NoCertificateFound = "No Certificate Found";

        /// <summary>
        /// When true, Sign produces a message without embedded content, and Verify must then be
        /// given the same Content to check against.
        /// </summary>
        public bool IsDetached = false;

        /// <summary>
        /// Passed as the silent flag to ComputeSignature, so when true no prompt is shown while
        /// accessing the signing key.
        /// </summary>
        public bool IsSilent = false;


        /// <summary>
        /// Returns the encoded CMS message as base64 with line breaks, or Cancelled on user
        /// cancellation. If no usable certificate exists, it returns an empty string without
        /// logging. Any other failure is logged and rethrown as a plain Exception carrying only the
        /// original message.
        /// </summary>
        public string Sign()
        {
            string returnedString = String.Empty;

            try
            {
                X509Certificate2 selectedCert = SelectCert();

                if (selectedCert == null)
                {
                    returnedString = msg_OperationCancelled;
                }
                else
                {

                    // Encode  content

                    ContentInfo contentInfo = new ContentInfo(Encoding.UTF8.GetBytes(Content));

                    // Digitally sign the content
                    CmsSigner cmsSigner = new CmsSigner(selectedCert);
                    // Certificates in the signer's chain are embedded in the signature except the
                    // root.
                    cmsSigner.IncludeOption = X509IncludeOption.ExcludeRoot;

                    SignedCms signedCms = new SignedCms(contentInfo, IsDetached);

                    signedCms.ComputeSignature(cmsSigner, IsSilent);

                    // Convert signed cms to base64 string.
                    returnedString = System.Convert.ToBase64String(signedCms.Encode(), Base64FormattingOptions.InsertLineBreaks);

                }

            }
            catch (Exception ex)
            {



                // Any exception whose message contains the cancel phrase maps to Cancelled,
                // whether SelectCert threw it or it arose while computing the signature.
                if (ex.Message.IndexOf(msg_OperationCancelledByUser, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    returnedString = msg_OperationCancelled;
                }
                else
                {

                    // A missing certificate falls through silently, leaving the empty string as
                    // the result.
                    if (ex.Message.IndexOf(msg_NoCertificateFound, StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        WriteLog(String.Format("DCSigner.Sign: {0}", ex.Message), EventLogEntryType.Error);
                        throw new Exception(ex.Message);
                    }

                }

            }

            return returnedString;
        }

        /// <summary>
        /// Decodes the base64 message, validates the signature and the signer's certificates
        /// (verifySignatureOnly is false), then requires the signed content to equal UTF-8 of
        /// Content byte for byte. Any exception, such as bad base64, malformed CMS, a bad signature
        /// or an unverifiable certificate, yields false.
        /// </summary>
        public bool Verify(string signedDataInText)
        {
            bool _retVal = true;

            try
            {
                ContentInfo contentInfo = new ContentInfo(Encoding.UTF8.GetBytes(Content));

                // For a detached message, Decode keeps the content supplied here and the signature
                // is checked against it, so IsDetached must match the mode used when signing.
                SignedCms signedCms = new SignedCms(contentInfo, IsDetached);

                byte[] signedBytes = System.Convert.FromBase64String(signedDataInText);

                signedCms.Decode(signedBytes);

                // Verify signature.
                signedCms.CheckSignature(false);

                // The signed content must be Content.
                _retVal = signedCms.ContentInfo.Content.SequenceEqual(contentInfo.Content);
            }

            catch (Exception)
            {
                _retVal = false;
            }
            return _retVal;
        }

        /// <summary>
        /// Lets the user pick a certificate and copies its serial number, O, CN and E subject
        /// values and expiry date into a CertificateInfo. Unlike Sign, cancellation is thrown as
        /// Cancelled, and a missing certificate is logged and rethrown instead of returned.
        /// </summary>
        public CertificateInfo GetInfo()
        {
            CertificateInfo retVal = null;
            try
            {
                X509Certificate2 _certificate = SelectCert();

                if (_certificate == null)
                {
                    throw new Exception(msg_OperationCancelled);
                }
                else
                {
                    retVal = new CertificateInfo();
                    retVal.SerialNo = _certificate.SerialNumber;
                    retVal.CompanyName = GetCertificateProperty(_certificate.Subject, CertificatePropertyType.CompanyNmae);
                    retVal.CustomerName = GetCertificateProperty(_certificate.Subject, CertificatePropertyType.CustomerName);
                    // Local expiry time written as two-digit day, two-digit month and four-digit
                    // year, separated by hyphens.
                    retVal.Expiry = _certificate.NotAfter.ToString("dd-MM-yyyy");
                    retVal.Email = GetCertificateProperty(_certificate.Subject, CertificatePropertyType.Email);
                }               
                
            }
            catch (Exception ex)
            {               
                if (ex.Message.IndexOf(msg_OperationCancelledByUser, StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    throw new Exception(msg_OperationCancelled);
                }
                else
                {
                    WriteLog(ex.Message, EventLogEntryType.Error);
                    throw new Exception(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Splits the subject on commas, trims each piece, and returns the first piece containing
        /// the prefix with every occurrence of that prefix removed. Example: subject "CN=Test User,
        /// O=Example Ltd" with CustomerName gives "Test User". It returns empty when no piece
        /// matches. On an exception, such as a null subject, it logs and returns the subject
        /// unchanged.
        /// </summary>
        public string GetCertificateProperty(string subject, CertificatePropertyType propertyType)
        {
            string returnedString = string.Empty;

            try
            {
                string[] parts = subject.Split(',').Select(a => a.Trim()).ToArray();
                string fragment = string.Empty;

                switch (propertyType)
                {
                    case CertificatePropertyType.CompanyNmae:
                        fragment = parts.Where(a => a.Contains("O=")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(fragment))
                        {
                            returnedString = fragment.Replace("O=", "");
                        }
                        break;
                    case CertificatePropertyType.CustomerName:
                        fragment = parts.Where(a => a.Contains("CN=")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(fragment))
                        {
                            returnedString = fragment.Replace("CN=", "");
                        }
                        break;
                    case CertificatePropertyType.Email:
                        fragment = parts.Where(a => a.Contains("E=")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(fragment))
                        {
                            returnedString = fragment.Replace("E=", "");
                        }
                        break;
                    default:
                        fragment = string.Empty;
                        break;
                }

            }
            catch (Exception ex)
            {
                WriteLog(ex.Message, EventLogEntryType.Error);
                returnedString = subject;
            }

            return returnedString;
        }

        /// <summary>
        /// Keeps certificates in the current user's personal store that are time-valid now and
        /// whose private key can be read. Exactly one such certificate is returned without UI;
        /// otherwise a single-selection dialog is shown, even over an empty list.
        /// </summary>
        public X509Certificate2 SelectCert()
        {
            X509Certificate2 returnValue = null;

            X509Store userCaStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            userCaStore.Open(OpenFlags.ReadOnly);

            // The last argument is false, so this filters on validity period only and does not
            // validate the chain.
            X509Certificate2Collection selectedCerts = userCaStore.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            userCaStore.Close();


            X509Certificate2Collection filteredCollection = new X509Certificate2Collection();


            foreach (X509Certificate2 c in selectedCerts)
            {

                try
                {


                    // Reading PrivateKey can throw for keys this property cannot load; the empty
                    // catch skips such certificates along with those that have no key.
                    if (c.PrivateKey != null)
                    {
                        filteredCollection.Add(c);
                    }
                }
                catch
                {

                }
            }

            if (filteredCollection.Count == 1)
            {
                returnValue = filteredCollection[0];
            }
            else
            {
                X509Certificate2Collection selectedCollection = X509Certificate2UI.SelectFromCollection(filteredCollection, "Select Certificate", "Please select a certificate", X509SelectionFlag.SingleSelection);

                if (selectedCollection.Count > 0)
                {
                    returnValue = selectedCollection[0];
                }
                else
                {
                    // An empty selection means either the list was empty or the user dismissed the
                    // dialog; each case gets its own message.
                    if (filteredCollection.Count < 1)
                    {
                        throw new Exception(msg_NoCertificateFound);
                    }
                    else
                    {
                        throw new Exception(msg_OperationCancelledByUser);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Reports the untrusted-caller and untrusted-data flags as both supported and enabled for
        /// whatever interface ID is asked, returning S_OK.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = (int)m_options;
            pdwEnabledOptions = (int)m_options;
            return 0;
        }

        /// <summary>
        /// Returns S_OK without storing anything, so the reported options stay those in m_options.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return 0;
        }

        /// <summary>
        /// Writes to the event log under the source name given here; if that source is not
        /// registered, WriteEntry tries to create it.
        /// </summary>
        public void WriteLog(string message, EventLogEntryType logType)
        {
            EventLog.WriteEntry("DCSigningActiveX", message, logType);
        }

        /// <summary>
        /// The two flags combine to the value 3 (1 | 2).
        /// </summary>
        private ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA;
    }
}
