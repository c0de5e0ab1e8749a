/*
 * Certificate details filled by GetInfo, all held as strings, including the formatted expiry date.
 */
namespace DCSigningActiveX.Models
{
    public class CertificateInfo
    {
        public string SerialNo { get; set; }       
        public string Email { get; set; }
        public string CompanyName { get; set; }       
        public string CustomerName { get; set; }
        public string Expiry { get; set; }
    }
}
