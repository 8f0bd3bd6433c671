/*
 * Carries the license service's JSON reply; Checker tests IsSuccess, then copies EncryptedData,
 * SKU and LicenseKey into the stored data row.
 */
namespace JobCustomerPortal
{
    public class GetTrialPluginResponse
    {
        public string LicenseKey { get; set; }
        public string EncryptedData { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
        public string LicenseStatus { get; set; }
        public string Message { get; set; }
    }
}
