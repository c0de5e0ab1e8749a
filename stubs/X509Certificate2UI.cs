// Stand-in for the Windows certificate dialog (X509Certificate2UI), which Mono does not implement.
// It does the dialog's work on the console; src/DCSigningActiveX.csproj compiles it in only off Windows.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine("{0}. {1}", i + 1, certificates[i].Subject);
            }

            X509Certificate2Collection selected = new X509Certificate2Collection();
            int number;
            if (int.TryParse(Console.ReadLine(), out number) && number >= 1 && number <= certificates.Count)
            {
                selected.Add(certificates[number - 1]);
            }

            return selected;
        }
    }
}
