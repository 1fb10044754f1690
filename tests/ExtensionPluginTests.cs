/*
 * Runs ExtensionPlugin through Program.RunExtension for HashTag, SupportForm and an unknown
 * extension name. The tests check which failures come back as a JSON reply with Success false and
 * which escape as InvalidPluginExecutionException.
 */
using System;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginHost;
using TelriNia.Xrm.PowerPack.PowerHashTag.Plugins;
using Xunit;

namespace TelriNia.Tests
{
    public class ExtensionPluginTests
    {
        [Fact]
        public void HashTagCall_IsRefusedByTheLicenceCheck_AndWritesNoRecord()
        {
            var org = Program.SeedOrganization();
            // The licence check refuses this tag call, so neither the tag table nor the link table
            // gains a row. The tag work itself is called directly in HashTagOperationTests.
            var reply = Json.Parse(Program.RunExtension(org, new ExtensionPlugin(null, null), "HashTag",
                "CreateEntityTag|{\"EntityId\":\"" + Guid.NewGuid() + "\",\"EntityName\":\"account\",\"HashTag\":{\"Name\":\"#vip\"}}"));

            Assert.Equal("false", (string)reply.Element("Success"));
            Assert.False(string.IsNullOrEmpty((string)reply.Element("ErrorMessage")));
            Assert.Empty(org.RetrieveMultiple(new QueryExpression("powerpack_powerhashtag")).Entities);
            Assert.Empty(org.RetrieveMultiple(new QueryExpression("powerpack_entityhashtag")).Entities);
        }

        [Fact]
        public void HashTagCall_WithEmptyParams_RepliesMissingParameters()
        {
            // Unlike SupportForm below, HashTag answers an empty parameter string with a reply
            // rather than by throwing.
            var reply = Json.Parse(Program.RunExtension(Program.SeedOrganization(), new ExtensionPlugin(null, null), "HashTag", ""));

            Assert.Equal("false", (string)reply.Element("Success"));
            Assert.Equal("Missing parameters", (string)reply.Element("ErrorMessage"));
        }

        [Fact]
        public void SupportForm_WithoutConfiguration_Throws()
        {
            // With a null configuration, SupportForm throws instead of replying. A configuration
            // that lacks only one key gets a Success false reply instead, as SupportFormTests
            // shows.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Program.RunExtension(Program.SeedOrganization(), new ExtensionPlugin(null, null), "SupportForm", ""));

            Assert.Equal("Invalid Config Params Passed! Contact Administrator", ex.Message);
        }

        [Fact]
        public void UnknownExtension_Throws()
        {
            // The plug-in does not answer an unknown name with a reply; it throws, and the message
            // carries the name that was given.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Program.RunExtension(Program.SeedOrganization(), new ExtensionPlugin(null, null), "Calendar", ""));

            Assert.Contains("Calendar", ex.Message);
        }
    }
}
