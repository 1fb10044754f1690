/*
 * Runs the SupportForm extension with a JSON configuration of four keys. The reply combines the
 * organization's details, the calling user's record, the enabled-user count and the configured
 * PowerPack values. The organization and user fields are filled even when the configuration check
 * fails, so a partial configuration still returns them, alongside Success false.
 */
using PluginHost;
using TelriNia.Xrm.PowerPack.PowerHashTag.Plugins;
using TelriNia.Xrm.PowerPack.Registration;
using Xunit;

namespace TelriNia.Tests
{
    public class SupportFormTests
    {
        private const string SupportPageUrl = "https://support.contoso.example/pht";
        private const string FeaturePortalUrl = "https://portal.contoso.example/pht";

        [Fact]
        public void SupportForm_RepliesWithTheOrganizationUserAndPowerPack()
        {
            var org = Program.SeedOrganization();
            var configuration = "{\"feature_code\":\"PHT\",\"powerpack_name\":\"PowerHashTag\",\"support_page_url\":\"" + SupportPageUrl + "\",\"feature_portal_url\":\"" + FeaturePortalUrl + "\"}";

            var reply = Json.Parse(Program.RunExtension(org, new ExtensionPlugin(configuration, null), "SupportForm", ""));

            Assert.Equal("true", (string)reply.Element("Success"));
            Assert.Equal(org.OrganizationId.ToString(), (string)reply.Element("OrgId"));
            Assert.Equal(org.UniqueName, (string)reply.Element("OrgName"));
            Assert.Equal(org.OrganizationVersion, (string)reply.Element("OrgVersion"));
            Assert.Equal(org.WebApplicationUrl, (string)reply.Element("InternalUrl"));
            // UserCount arrives as the string "2", the same figure UserCount.GetCount returns on
            // this seed.
            Assert.Equal("2", (string)reply.Element("UserCount"));
            Assert.Equal(Program.CallerId.ToString(), (string)reply.Element("UserId"));
            Assert.Equal("Alex", (string)reply.Element("UserFirstName"));
            Assert.Equal("Smith", (string)reply.Element("UserLastName"));
            Assert.Equal("alex.smith@contoso.example", (string)reply.Element("UserEmailAddress"));
            Assert.Equal("PHT", (string)reply.Element("FeatureCode"));
            Assert.Equal("PowerHashTag", (string)reply.Element("PowerPackName"));
            Assert.Equal("1.0.0.0", (string)reply.Element("PowerPackVersion"));
            Assert.Equal(SupportPageUrl, (string)reply.Element("SupportPageUrl"));
            Assert.Equal(FeaturePortalUrl, (string)reply.Element("FeaturePortalUrl"));
        }

        [Fact]
        public void SupportForm_WithAMissingKey_FailsNamingTheKeys_AndStillFillsTheOrganizationAndUser()
        {
            // feature_portal_url is left out. The error message still lists all four required
            // keys, not only the missing one.
            var configuration = "{\"feature_code\":\"PHT\",\"powerpack_name\":\"PowerHashTag\",\"support_page_url\":\"" + SupportPageUrl + "\"}";

            var reply = Json.Parse(Program.RunExtension(Program.SeedOrganization(), new ExtensionPlugin(configuration, null), "SupportForm", ""));

            Assert.Equal("false", (string)reply.Element("Success"));
            Assert.Contains("Parameter feature_code, powerpack_name, support_page_url, feature_portal_url Not Found", (string)reply.Element("ErrorMessage"));
            // OrgName and the user fields are still filled, so the organization and user lookups
            // run apart from the configuration check.
            Assert.Equal("contoso", (string)reply.Element("OrgName"));
            Assert.Equal("Alex", (string)reply.Element("UserFirstName"));
        }

        [Fact]
        public void UserCount_CountsTheEnabledUsers()
        {
            // On the seeded organization GetCount returns 2, the same figure SupportForm reports
            // as UserCount.
            Assert.Equal(2, UserCount.GetCount(Program.SeedOrganization()));
        }
    }
}
