/*
 * Tests DCSigner end to end against a certificate store and event log kept under a new temporary
 * folder for each run. Parallel runs are turned off because every test empties and refills the
 * same CurrentUser My store and swaps Console input or output. The static constructor redirects
 * the store and log before any store access, imports John's and Jane's PFX files and trusts only
 * John's. Holding then sets up each signer with the certificates a test needs and the line the
 * picker will read.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DCSigningActiveX.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using DCSigningActiveX.Models;
    using Xunit;

    public class DCSignerTests
    {
        /// <summary>
        /// A random folder name, so each run starts with an empty store and log.
        /// </summary>
        static readonly string Home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        static readonly X509Certificate2 John, Jane;

        // The tests' own store and event log under a temporary folder, set before the first store access.
        static DCSignerTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            // Event log entries go to files under the same folder, and the unset-content test
            // reads back the last Application entry from there.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Home, "log"));
            John = Import("john.pfx");
            Jane = Import("jane.pfx");

            // John's certificate is trusted; Jane's is not.
            X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(John);
            root.Close();
        }

        // certmgr puts the certificate into the tests' store with its private key.
        static X509Certificate2 Import(string pfx)
        {
            pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pfx);
            // Adds the PFX to the My store, unlocked with the password test.
            ProcessStartInfo start = new ProcessStartInfo("certmgr", "-add -c -p test My " + pfx) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process certmgr = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall certmgr.
                certmgr.StandardOutput.ReadToEnd();
                certmgr.WaitForExit();
            }
            return new X509Certificate2(pfx, "test");
        }

        // Leaves only the given certificates in the store and lets the picker read the typed line.
        static DCSigner Holding(string typed, params X509Certificate2[] certificates)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(new X509Certificate2Collection(store.Certificates));
            store.AddRange(new X509Certificate2Collection(certificates));
            store.Close();
            // An empty string makes the picker's ReadLine return null, so no number parses and
            // nothing is chosen.
            Console.SetIn(new StringReader(typed));
            return new DCSigner { Content = "text to sign" };
        }

        [Fact]
        public void SignTakesTheOnlyCertificateWithoutAskingAndVerifies()
        {
            DCSigner signer = Holding("", John);
            string signature = signer.Sign();
            // The signature must contain at least one line break.
            Assert.Contains("\n", signature);
            Assert.True(signer.Verify(signature));
        }

        [Fact]
        public void VerifyRejectsACorruptedUntrustedOrNonBase64Signature()
        {
            DCSigner signer = Holding("", John);
            byte[] signed = Convert.FromBase64String(signer.Sign());
            // Flipping one bit near the end of the signed data must make verification fail.
            signed[signed.Length - 10] ^= 1;
            Assert.False(signer.Verify(Convert.ToBase64String(signed)));
            Assert.False(signer.Verify("not base64!"));

            DCSigner untrusted = Holding("", Jane);
            // Jane's certificate is not in Root, so even her own valid signature fails.
            Assert.False(untrusted.Verify(untrusted.Sign()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VerifyChecksTheSignatureAgainstContent(bool detached)
        {
            DCSigner signer = Holding("", John);
            // Runs once with the content inside the signature and once detached; either way a
            // changed Content must fail.
            signer.IsDetached = detached;
            string signature = signer.Sign();
            Assert.True(signer.Verify(signature));
            signer.Content = "other text";
            Assert.False(signer.Verify(signature));
        }

        [Fact]
        public void GetInfoReadsTheCertificate()
        {
            CertificateInfo info = Holding("", John).GetInfo();
            Assert.Equal(John.SerialNumber, info.SerialNo);
            Assert.Equal("Example Ltd", info.CompanyName);
            Assert.Equal("John Smith", info.CustomerName);
            Assert.Equal("john@example.test", info.Email);
            // Expiry is the NotAfter date as day-month-year, for example 31-12-2030.
            Assert.Equal(John.NotAfter.ToString("dd-MM-yyyy"), info.Expiry);
        }

        [Fact]
        public void GetCertificatePropertyReadsTheSubject()
        {
            DCSigner signer = new DCSigner();
            string subject = "E=jane@example.test, CN=Jane Doe, O=Other Co, C=US";
            Assert.Equal("Other Co", signer.GetCertificateProperty(subject, DCSigner.CertificatePropertyType.CompanyNmae));
            Assert.Equal("Jane Doe", signer.GetCertificateProperty(subject, DCSigner.CertificatePropertyType.CustomerName));
            Assert.Equal("jane@example.test", signer.GetCertificateProperty(subject, DCSigner.CertificatePropertyType.Email));
        }

        [Fact]
        public void SafeForScriptingByUntrustedCallersAndData()
        {
            DCSigner signer = new DCSigner();
            Guid riid = typeof(IDCSigner).GUID;
            int supportedOptions, enabledOptions;
            Assert.Equal(0, signer.GetInterfaceSafetyOptions(ref riid, out supportedOptions, out enabledOptions));
            // 3 is the IObjectSafety flags for untrusted caller (1) and untrusted data (2)
            // together, and a return of 0 is S_OK.
            Assert.Equal(3, supportedOptions);
            Assert.Equal(3, enabledOptions);
            Assert.Equal(0, signer.SetInterfaceSafetyOptions(ref riid, 3, 3));
        }

        [Fact]
        public void SignThrowsAFailureForUnsetContent()
        {
            DCSigner signer = Holding("", John);
            signer.Content = null;
            Exception thrown = Assert.Throws<Exception>(() => signer.Sign());
            // Sign must also have logged the failure: the newest Application entry has to be an
            // error that repeats the thrown message after the DCSigner.Sign prefix.
            EventLogEntry logged = new EventLog("Application").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal(EventLogEntryType.Error, logged.EntryType);
            Assert.Equal("DCSigner.Sign: " + thrown.Message, logged.Message);
        }

        [Fact]
        public void SeveralCertificatesGoToThePicker()
        {
            StringWriter screen = new StringWriter();
            Console.SetOut(screen);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(Convert.FromBase64String(Holding("2\n", John, Jane).Sign()));
            // Takes the subject the picker printed as choice 2 instead of assuming the store's
            // order, then checks that the CMS signer used that certificate.
            string typed = screen.ToString().Split('\n').Single(line => line.StartsWith("2. ")).Substring(3).Trim();
            Assert.Equal(typed, signedCms.SignerInfos[0].Certificate.Subject);

            // An empty reply cancels: Sign returns the word Cancelled, while GetInfo throws it.
            Assert.Equal("Cancelled", Holding("", John, Jane).Sign());
            Assert.Equal("Cancelled", Assert.Throws<Exception>(() => Holding("", John, Jane).GetInfo()).Message);
        }

        [Fact]
        public void NoCertificateGivesAnEmptySignatureAndAGetInfoFailure()
        {
            // With no certificate at all, Sign returns an empty string but GetInfo throws.
            Assert.Equal("", Holding("").Sign());
            Assert.Equal("No Certificate Found", Assert.Throws<Exception>(() => Holding("").GetInfo()).Message);
        }
    }
}
