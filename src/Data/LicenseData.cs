using System;

namespace wellevia.Data
{
    public class LicenseData
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public DateTime EndDate { get; set; }
        public byte[] UserData { get; set; }
        public byte[] SignatureData { get; set; }
    }
}
