// The example host: it does the CRM host's part and no more. It seeds an in-memory organization as an
// installed one holds it, loads the plug-ins and runs what is typed on standard input:
//   <Extension> <Params>     runs ExtensionPlugin as the custom action would, printing "Result"
//   RemoveSolution <name>    deletes the pht_solution of that name through RemoveSolution
// Tracing goes to standard error.
using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerHashTag.Plugins;

namespace PluginHost
{
    public static class Program
    {
        public static readonly Guid CallerId = SeededId(1, 1);
        public static readonly Guid DisabledUserId = SeededId(1, 2);
        public static readonly Guid StepUserId = SeededId(1, 3);

        private static readonly string[] Messages = { "Create", "Update", "Delete" };
        // Each plug-in that DiagnosticExtension names: its assembly and its type name.
        private static readonly string[][] PluginTypes =
        {
            new[] { "TelriNia.Xrm.HashTags.Plugins", "DocumentHashtagProcessing" },
            new[] { "TelriNia.Xrm.HashTags.Plugins", "UserDefinedPlugin" },
            new[] { "TelriNia.Xrm.PostProcessing.Plugins", "ServiceWatchDog" },
            new[] { "TelriNia.Xrm.PostProcessing.Plugins", "PostittoDynamics" }
        };

        public static int Main(string[] args)
        {
            var org = SeedOrganization();
            var extensionPlugin = new ExtensionPlugin(args.Length > 0 ? args[0] : null, null);
            var removeSolution = new RemoveSolution();

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                var space = line.IndexOf(' ');
                var command = space < 0 ? line : line.Substring(0, space);
                var rest = space < 0 ? "" : line.Substring(space + 1);
                try
                {
                    Console.WriteLine(command == "RemoveSolution" ? RunRemoveSolution(org, removeSolution, rest) : RunExtension(org, extensionPlugin, command, rest));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// A context as the server builds it for a call made by the caller.
        /// </summary>
        public static PluginExecutionContext NewContext(InMemoryOrganizationService org, string messageName)
        {
            return new PluginExecutionContext()
            {
                MessageName = messageName,
                UserId = CallerId,
                InitiatingUserId = CallerId,
                OrganizationId = org.OrganizationId,
                OrganizationName = org.UniqueName,
                CorrelationId = Guid.NewGuid(),
                OperationId = Guid.NewGuid(),
                Depth = 1
            };
        }

        /// <summary>
        /// Runs the custom action pht_RunExtension, whose step runs ExtensionPlugin, and returns its
        /// output parameter "Result".
        /// </summary>
        public static string RunExtension(InMemoryOrganizationService org, IPlugin plugin, string extension, string parameters)
        {
            var context = NewContext(org, "pht_RunExtension");
            context.InputParameters["Extension"] = extension;
            context.InputParameters["Params"] = parameters;
            plugin.Execute(new ServiceProvider(context, org));
            return (string)context.OutputParameters["Result"];
        }

        /// <summary>
        /// Runs the Delete of the named pht_solution through the plug-in, with the record as the
        /// pre-image "Image", and deletes it when the plug-in lets it.
        /// </summary>
        public static string RunRemoveSolution(InMemoryOrganizationService org, IPlugin plugin, string name)
        {
            var query = new QueryExpression("pht_solution") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("pht_name", ConditionOperator.Equal, name);
            var solution = org.RetrieveMultiple(query).Entities.FirstOrDefault();
            if (solution == null)
            {
                return "pht_solution " + name + " does not exist";
            }
            var context = NewContext(org, "Delete");
            context.Stage = 20;
            context.PrimaryEntityName = solution.LogicalName;
            context.PrimaryEntityId = solution.Id;
            context.InputParameters["Target"] = solution.ToEntityReference();
            context.PreEntityImages["Image"] = solution;
            plugin.Execute(new ServiceProvider(context, org));
            org.Delete(solution.LogicalName, solution.Id);
            return "deleted";
        }

        /// <summary>
        /// The organization as an installed one holds it, with fixed ids so that a session can name
        /// its records.
        /// </summary>
        public static InMemoryOrganizationService SeedOrganization()
        {
            var org = new InMemoryOrganizationService()
            {
                OrganizationId = SeededId(7, 1),
                UniqueName = "contoso",
                OrganizationVersion = "9.2.24081.195",
                WebApplicationUrl = "https://contoso.crm.example/"
            };
            org.RegisterEntity("account", 1, "accountid", true);
            org.RegisterEntity("contact", 2, "contactid", true);

            Seed(org, "systemuser", CallerId, "firstname", "Alex", "lastname", "Smith", "internalemailaddress", "alex.smith@contoso.example", "isdisabled", false);
            Seed(org, "systemuser", DisabledUserId, "firstname", "Dana", "lastname", "Jones", "isdisabled", true);
            Seed(org, "systemuser", StepUserId, "domainname", "<PowerPack id=\"false\" />", "isdisabled", false);

            Seed(org, "po_powerpack", SeededId(8, 1), "po_name", "PowerHashTag", "po_version", "1.0.0.0");
            Seed(org, "pht_solution", SeededId(6, 1), "pht_name", "Default Solution");
            Seed(org, "pht_solution", SeededId(6, 2), "pht_name", "Marketing");

            for (int i = 0; i < Messages.Length; i++)
            {
                Seed(org, "sdkmessage", SeededId(3, i + 1), "name", Messages[i]);
            }
            for (int i = 0; i < PluginTypes.Length; i++)
            {
                Seed(org, "plugintype", SeededId(2, i + 1), "assemblyname", PluginTypes[i][0], "name", PluginTypes[i][1]);
            }
            // Step 1 is the Create on mcs_documenthashtag that DiagnosticExtension leaves out.
            SeedStep(org, 1, 1, "Create", "mcs_documenthashtag", null);
            SeedStep(org, 2, 1, "Update", "mcs_documenthashtag", null);
            SeedStep(org, 3, 2, "Create", "account", null);
            SeedStep(org, 4, 3, "Update", "contact", StepUserId);
            SeedStep(org, 5, 4, "Delete", "account", null);
            return org;
        }

        /// <summary>
        /// A step with id 55555555-…-n and its message filter 44444444-…-n, as the server holds
        /// them: eventhandler references the plug-in type, sdkmessageid the message.
        /// </summary>
        private static void SeedStep(InMemoryOrganizationService org, int n, int pluginType, string message, string entityName, Guid? impersonatingUserId)
        {
            var pluginTypeRef = new EntityReference("plugintype", SeededId(2, pluginType));
            var messageRef = new EntityReference("sdkmessage", SeededId(3, Array.IndexOf(Messages, message) + 1));
            var filterId = Seed(org, "sdkmessagefilter", SeededId(4, n), "primaryobjecttypecode", entityName, "sdkmessageid", messageRef);
            Seed(org, "sdkmessageprocessingstep", SeededId(5, n),
                "name", string.Format("{0}: {1} of {2}", PluginTypes[pluginType - 1][1], message, entityName),
                "plugintypeid", pluginTypeRef, "eventhandler", pluginTypeRef, "sdkmessageid", messageRef,
                "sdkmessagefilterid", new EntityReference("sdkmessagefilter", filterId),
                "impersonatinguserid", impersonatingUserId.HasValue ? new EntityReference("systemuser", impersonatingUserId.Value) : null);
        }

        /// <summary>
        /// The fixed id of the n-th seeded record of a kind, e.g. kind 5, n 4: 55555555-0000-0000-0000-000000000004.
        /// </summary>
        public static Guid SeededId(int kind, int n)
        {
            return new Guid(string.Format("{0}-0000-0000-0000-{1:D12}", new string((char)('0' + kind), 8), n));
        }

        private static Guid Seed(InMemoryOrganizationService org, string entityName, Guid id, params object[] attributes)
        {
            var entity = new Entity(entityName, id);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null)
                {
                    entity[(string)attributes[i]] = attributes[i + 1];
                }
            }
            return org.Create(entity);
        }
    }
}
