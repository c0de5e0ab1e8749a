/*
 * Creates the control, asks for its scripting safety options on the IDCSigner interface as a
 * browser would, then signs the first command-line argument. It verifies the result and prints the
 * signer certificate's details. Any exception from signing, verifying or reading the certificate
 * ends the run with only its message printed.
 */
namespace DCSigningActiveX.Example
{
    using System;
    using DCSigningActiveX.Models;

    // Does the browser's part: asks whether the control is safe for scripting, then scripts it through IDCSigner as a page does.
    class Program
    {
        static void Main(string[] args)
        {
            DCSigner control = new DCSigner();
            // Safety options are asked for one interface at a time, so the IDCSigner GUID names
            // the interface that pages script.
            Guid riid = typeof(IDCSigner).GUID;
            int supportedOptions, enabledOptions;
            control.GetInterfaceSafetyOptions(ref riid, out supportedOptions, out enabledOptions);
            Console.WriteLine("Safety options: supported {0}, enabled {1}", supportedOptions, enabledOptions);

            IDCSigner signer = control;
            // Without an argument Content stays null, so Sign throws and the catch below prints
            // the message.
            signer.Content = args.Length > 0 ? args[0] : null;
            try
            {
                string signature = signer.Sign();
                Console.WriteLine("Signature:");
                Console.WriteLine(signature);
                Console.WriteLine("Verify: {0}", signer.Verify(signature));

                CertificateInfo info = signer.GetInfo();
                Console.WriteLine("Serial number: {0}", info.SerialNo);
                Console.WriteLine("Company: {0}", info.CompanyName);
                Console.WriteLine("Name: {0}", info.CustomerName);
                Console.WriteLine("Email: {0}", info.Email);
                Console.WriteLine("Expiry: {0}", info.Expiry);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
