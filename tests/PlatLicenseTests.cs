/*
 * Checks that the PlatLicense singleton refuses every query of the licence library: a module is
 * not licensed, data and full-info calls return 1 with null outputs, the lock id is zero, and no
 * exception is recorded.
 */
using Xunit;

namespace VALRELIO.Services.AccessGate.Api.Tests
{
    /// <summary>
    /// Runs on the stand-in licence library of stubs/, which refuses every licence.
    /// </summary>
    public class PlatLicenseTests
    {
        [Fact]
        public void StandInLicenceLibraryRefusesEveryQuery()
        {
            PlatLicense license = PlatLicense.Instance;
            byte dataType;
            string data;
            string xml;

            Assert.Equal("localhost", license.LicenseServerAddress);
            Assert.Equal(0, license.GetModuleLicensed(1, 2));
            // Result 1 comes with a null data string, so callers must check the result before
            // using data.
            Assert.Equal(1, license.GetModuleLicenseData(1, 2, out dataType, out data));
            Assert.Null(data);
            Assert.Equal(1, license.GetFullLicenseInfo(2052, out xml));
            Assert.Null(xml);
            // The lock id is unsigned, hence the 0u literal.
            Assert.Equal(0u, license.GetLicenseLockID(license.LicenseServerAddress));
            // A null LastException shows the refusals arrive as return codes, not as recorded
            // failures.
            Assert.Null(license.LastException);
        }
    }
}
