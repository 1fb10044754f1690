/*
 * Runs the Diagnostic extension through Program.RunExtension on a seeded in-memory organization
 * and reads each JSON reply back as XML. The first '|'-separated part of the parameter string
 * picks the action: "assembly" lists the registered steps, "set" stores a mode for each step, and
 * "get" reads the modes back. Both "set" and "get" take a settings-table description as their last
 * part. Helper methods turn a reply into "id mode" strings and read the marker that "set" writes
 * into a step user's domain name.
 */
using System.Linq;
using System.Xml.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PluginHost;
using TelriNia.Xrm.PowerPack.PowerHashTag.Plugins;
using Xunit;

namespace TelriNia.Tests
{
    public class DiagnosticExtensionTests
    {
        /// <summary>
        /// Names the settings table and its name and value columns. "set" and "get" both receive
        /// this as their last '|' part.
        /// </summary>
        private const string Config = "{\"Table\":\"poht_solutionconfigsetting\",\"NameField\":\"poht_settingname\",\"ValueField\":\"poht_settingvalue\"}";

        private static XElement Diagnostic(InMemoryOrganizationService org, string parameters)
        {
            // Both constructor arguments are null, so the plug-in runs with no configuration.
            // Diagnostic still succeeds that way, whereas SupportForm throws.
            return Json.Parse(Program.RunExtension(org, new ExtensionPlugin(null, null), "Diagnostic", parameters));
        }

        /// <summary>
        /// Each listed step's id with its mode.
        /// </summary>
        private static string[] Modes(XElement reply)
        {
            // A reply without Steps gives an empty array rather than an error, because Descendants
            // then yields nothing.
            return reply.Descendants("Steps").Elements("item").Select(step => (string)step.Element("Id") + " " + (string)step.Element("IsDiagnosticMode")).ToArray();
        }

        private static string[] ExpectedModes(bool step3, bool step4)
        {
            // The first character of each template is the seeded step number. For example, "3
            // true" becomes SeededId(5, 3) followed by " true". Steps 2 and 5 are always false,
            // and seeded step 1 is absent from the list.
            return new[] { "2 false", "3 " + (step3 ? "true" : "false"), "4 " + (step4 ? "true" : "false"), "5 false" }
                .Select(mode => Program.SeededId(5, mode[0] - '0') + mode.Substring(1)).ToArray();
        }

        /// <summary>
        /// Step 3 has no impersonating user; step 4's user already holds a PowerPack element.
        /// </summary>
        private static string Set(bool step3, bool step4)
        {
            // Doubled braces are literal braces for string.Format, so each formatted step is one
            // JSON object. The mode goes in unquoted, as a JSON boolean.
            var step = "{{\"Id\":\"{0}\",\"Name\":\"{1}\",\"EntityLogicalName\":\"{2}\",\"MessageName\":\"{3}\",\"IsDiagnosticMode\":{4}}}";
            return "set|[{\"Name\":\"TelriNia.Xrm.HashTags.Plugins\",\"Plugins\":[{\"Name\":\"UserDefinedPlugin\",\"Steps\":["
                + string.Format(step, Program.SeededId(5, 3), "UserDefinedPlugin: Create of account", "account", "Create", step3 ? "true" : "false")
                + "]}]},{\"Name\":\"TelriNia.Xrm.PostProcessing.Plugins\",\"Plugins\":[{\"Name\":\"ServiceWatchDog\",\"Steps\":["
                + string.Format(step, Program.SeededId(5, 4), "ServiceWatchDog: Update of contact", "contact", "Update", step4 ? "true" : "false")
                + "]}]}]|" + Config;
        }

        private static string PowerPackId(InMemoryOrganizationService org, int step)
        {
            // If "set" left the step without an impersonating user, this line fails on a null
            // reference. The call therefore also checks that step 3 gained a user.
            var user = org.Retrieve("sdkmessageprocessingstep", Program.SeededId(5, step), new ColumnSet("impersonatinguserid")).GetAttributeValue<EntityReference>("impersonatinguserid");
            // The domain name must parse as one XML element, and its id attribute carries the
            // step's mode as "true" or "false".
            var domainName = XElement.Parse(org.Retrieve("systemuser", user.Id, new ColumnSet("domainname")).GetAttributeValue<string>("domainname"));
            Assert.Equal("PowerPack", domainName.Name.LocalName);
            return (string)domainName.Attribute("id");
        }

        private static int Count(InMemoryOrganizationService org, string entityName)
        {
            return org.RetrieveMultiple(new QueryExpression(entityName)).Entities.Count;
        }

        [Fact]
        public void Assembly_ListsTheRegisteredSteps_WithTheDefaultMode_LeavingOutTheExcludedStep()
        {
            var reply = Diagnostic(Program.SeedOrganization(), "assembly");

            Assert.Equal("true", (string)reply.Element("Success"));
            Assert.Equal(ExpectedModes(false, false), Modes(reply));
        }

        [Fact]
        public void Set_StoresEachModeAndTagsTheStepUsers_AndGetReadsThemBack()
        {
            var org = Program.SeedOrganization();

            Assert.Equal("true", (string)Diagnostic(org, Set(false, true)).Element("Success"));
            Assert.Equal(2, Count(org, "poht_solutionconfigsetting"));
            Assert.Equal(4, Count(org, "systemuser"));
            Assert.Equal("false", PowerPackId(org, 3));
            Assert.Equal("true", PowerPackId(org, 4));
            // Step 4 keeps the impersonating user it already had; only its PowerPack marker
            // changes.
            Assert.Equal(Program.StepUserId, org.Retrieve("sdkmessageprocessingstep", Program.SeededId(5, 4), new ColumnSet("impersonatinguserid")).GetAttributeValue<EntityReference>("impersonatinguserid").Id);

            Assert.Equal("true", (string)Diagnostic(org, Set(true, false)).Element("Success"));
            Assert.Equal(2, Count(org, "poht_solutionconfigsetting"));
            // The counts stay at two settings rows and four users. So a second "set" updates the
            // stored rows and the step users rather than adding new ones.
            Assert.Equal(4, Count(org, "systemuser"));
            Assert.Equal("true", PowerPackId(org, 3));
            Assert.Equal("false", PowerPackId(org, 4));

            // "get" now finds the stored rows and reports the modes from the last "set", not the
            // defaults.
            var reply = Diagnostic(org, "get|" + Config);
            Assert.Equal("true", (string)reply.Element("ConfigurationExists"));
            Assert.Equal(ExpectedModes(true, false), Modes(reply));
        }

        [Fact]
        public void Get_WithNoStoredConfiguration_GivesTheDefaults()
        {
            var reply = Diagnostic(Program.SeedOrganization(), "get|" + Config);

            Assert.Equal("true", (string)reply.Element("Success"));
            Assert.Equal("false", (string)reply.Element("ConfigurationExists"));
            Assert.Equal(ExpectedModes(false, false), Modes(reply));
        }

        [Fact]
        public void ErrorPaths_ReplyWithSuccessFalse()
        {
            var org = Program.SeedOrganization();

            // Without the '|' and the config part there is no second field. The exception name
            // comes back in ErrorMessage instead of being thrown.
            var shortGet = Diagnostic(org, "get");
            Assert.Equal("false", (string)shortGet.Element("Success"));
            Assert.Contains("IndexOutOfRangeException", (string)shortGet.Element("ErrorMessage"));

            var unknown = Diagnostic(org, "reset");
            Assert.Equal("false", (string)unknown.Element("Success"));
            // An unknown action leaves ErrorMessage as JSON null, which the JSON-to-XML reader
            // marks with type="null".
            Assert.Equal("null", (string)unknown.Element("ErrorMessage").Attribute("type"));

            // Removing one seeded plug-in type makes the listing fail, and the failure still comes
            // back as a reply.
            org.Delete("plugintype", Program.SeededId(2, 4));
            var unregistered = Diagnostic(org, "assembly");
            Assert.Equal("false", (string)unregistered.Element("Success"));
            Assert.StartsWith("Exception:", (string)unregistered.Element("ErrorMessage"));
        }
    }
}
