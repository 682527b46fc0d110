// Stand-in for the maker's licence verifier, which cannot be had here. It refuses every licence
// code: no version, no users, and an error message. No key or setting makes it accept one.
namespace PrileVex.Finance.Common
{
    public static class TAuthorizationVerify
    {
        public static bool VerifyLicenseCode(string CoName, string SN, int SoftID, out LicenseVersion sysVer,
            out int userNumber, out int productModule, out string ErrMsg)
        {
            sysVer = 0;
            userNumber = 0;
            productModule = 0;
            ErrMsg = "授权码无效：本机没有授权校验程序";
            return false;
        }
    }
}
