using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerHashTag.Extensions;
using TelriNia.Xrm.PowerPack.Registration;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Plugins
{
    /// <summary>
    /// The plug-in behind the custom action that the web resources run. It creates the extension
    /// named in the input parameter "Extension", runs it with "Params" and returns its JSON reply
    /// in the output parameter "Result".
    /// </summary>
    public class ExtensionPlugin : IPlugin
    {
        /// <summary>
        /// The step's unsecure configuration: feature_code, powerpack_name, support_page_url and
        /// feature_portal_url. Null when the step has no configuration.
        /// </summary>
        private readonly Dictionary<string, string> _configParams;

        public ExtensionPlugin(string unsecureConfig, string secureConfig)
        {
            if (!String.IsNullOrWhiteSpace(unsecureConfig))
            {
                using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(unsecureConfig)))
                {
                    var settings = new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true };
                    _configParams = (Dictionary<string, string>)new DataContractJsonSerializer(typeof(Dictionary<string, string>), settings).ReadObject(stream);
                }
            }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var extensionName = context.InputParameters.Contains("Extension") ? context.InputParameters["Extension"] as string : null;
            var strParams = context.InputParameters.Contains("Params") ? context.InputParameters["Params"] as string : null;

            POExtension extension;
            switch (extensionName)
            {
                case "HashTag":
                    extension = new HashTagExtension();
                    break;
                case "Diagnostic":
                    extension = new DiagnosticExtension();
                    break;
                case "SupportForm":
                    extension = new SupportFormExtension(_configParams);
                    break;
                default:
                    throw new InvalidPluginExecutionException("Unknown extension: " + (extensionName ?? "null"));
            }
            context.OutputParameters["Result"] = extension.Execute(strParams, serviceProvider, service);
        }
    }
}
