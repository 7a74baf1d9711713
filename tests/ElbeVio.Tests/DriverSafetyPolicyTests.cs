/*
 * Checks DriverSafetyPolicy.Validate, which returns one message for each rule a driver finding
 * breaks, so an empty result means it may be automated. Each automation mode needs its own fields,
 * and the public id must carry the DRV- form.
 */
using System.Linq;
using GarsaTor;
using Xunit;

namespace ElbeVio.Tests
{
    public class DriverSafetyPolicyTests
    {
        /// <summary>
        /// Has every pin the verified_package mode needs: a 64-character hash, signer subject,
        /// 40-character thumbprint and hardware id.
        /// </summary>
        static Finding Verified() => new Finding { Title = "Pkg", PublicId = "DRV-1", AutomationMode = "verified_package", PackageSha256 = new string('a', 64), SignerSubject = "CN=Vendor", SignerThumbprint = new string('b', 40), HardwareId = "PCI\\VEN_1" };

        [Fact]
        public void CompleteItemsPass()
        {
            Assert.Empty(DriverSafetyPolicy.Validate(Verified()));
            // A lower-case "drv-" id is accepted, so the id check ignores letter case.
            Assert.Empty(DriverSafetyPolicy.Validate(new Finding { Title = "W", PublicId = "drv-2", AutomationMode = "winget_package", OemAgentKey = "Vendor.App" }));
            Assert.Empty(DriverSafetyPolicy.Validate(new Finding { Title = "O", PublicId = "DRV-3", AutomationMode = "oem_agent", OemAgentKey = "DELL_DCU" }));
        }

        [Fact]
        public void EachMissingPinIsRefused()
        {
            // Three broken pins, a too-short hash, a non-hex thumbprint and an empty hardware id,
            // give exactly three messages.
            var f = Verified(); f.PackageSha256 = "abc"; f.SignerThumbprint = "zz"; f.HardwareId = "";
            Assert.Equal(3, DriverSafetyPolicy.Validate(f).Count());
            // A null finding gives a single message rather than an exception.
            Assert.Single(DriverSafetyPolicy.Validate(null));
            // An id without the DRV- form is refused with a message naming the DRV-ID.
            Assert.Contains(DriverSafetyPolicy.Validate(new Finding { Title = "X", PublicId = "ID-1", AutomationMode = "windows_update", UpdateIdentity = "u" }), m => m.Contains("DRV-ID"));
            Assert.Single(DriverSafetyPolicy.Validate(new Finding { Title = "W", PublicId = "DRV-4", AutomationMode = "windows_update" }));
            Assert.Single(DriverSafetyPolicy.Validate(new Finding { Title = "O", PublicId = "DRV-5", AutomationMode = "oem_agent", OemAgentKey = "asus" }));
            // A WinGet key that starts with a dash is refused.
            Assert.Single(DriverSafetyPolicy.Validate(new Finding { Title = "W", PublicId = "DRV-6", AutomationMode = "winget_package", OemAgentKey = "-x" }));
            // Manual findings, and findings with no mode, are never automated.
            Assert.Single(DriverSafetyPolicy.Validate(new Finding { Title = "M", PublicId = "DRV-7", AutomationMode = "manual" }));
            Assert.Single(DriverSafetyPolicy.Validate(new Finding { Title = "M", PublicId = "DRV-8" }));
            // The mode name must match exactly, including letter case.
            Assert.NotEmpty(DriverSafetyPolicy.Validate(new Finding { Title = "V", PublicId = "DRV-9", AutomationMode = "Verified_Package" }));
        }
    }
}
