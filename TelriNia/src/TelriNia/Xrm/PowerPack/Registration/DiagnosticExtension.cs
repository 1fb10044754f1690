/*
 * Lets a caller switch a "diagnostic mode" flag on or off for each registered step of a fixed list
 * of plugin assemblies, and read those flags back. Execute reads a pipe-separated command and
 * sends it to one of three paths: "get" reads the metadata together with the stored flags,
 * "assembly" reads the metadata with default flags, and "set" stores the flags and writes them
 * onto each step. Each step's flag is kept in two places. One is a JSON record in a configuration
 * table named by the caller. The other is a PowerPack XML tag in the domain name of the step's
 * impersonating user. The outcome is kept in the success and errorMessage fields, and each path
 * returns the result of ToJSONString.
 */
using Microsoft.Win32;
using TelriNia.Xrm.Common;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Plugin extension whose public state is marked for data-contract serialization, so its flags,
    /// error text and assembly tree can be written out as JSON.
    /// </summary>
    [DataContract]
    public class DiagnosticExtension : POExtension
    {

        /// <summary>
        /// The fixed set of assemblies and plugins this extension manages. The constructor fills
        /// it, and the metadata methods later fill in plugin ids and steps in place.
        /// </summary>
        private readonly List<Assembly> assemblies = new List<Assembly>();
        /// <summary>
        /// Set to true only by a metadata read or a "set" that reaches its end. Nothing in this
        /// class resets it to false except the outer catch in Execute.
        /// </summary>
        private bool success;
        private string errorMessage;
        /// <summary>
        /// Starts true and is cleared only when RetrieveMetadata finds no stored
        /// "DiagnosticConfiguration" record, so a caller can tell that no flags have been saved
        /// yet.
        /// </summary>
        private bool configurationExists = true;

        /// <summary>
        /// Builds the managed list. Each assembly's IsDiagnosticMode is the default flag for any of
        /// its steps that has no stored configuration.
        /// </summary>
        public DiagnosticExtension()
            : base()
        {
            // The DocumentHashtagProcessing plugin lists one excluded step. A registered step
            // whose filter entity is mcs_documenthashtag and whose message is Create is left out
            // of every metadata read.
            assemblies.Add(new Assembly() { Name = "TelriNia.Xrm.HashTags.Plugins", Plugins = new List<Plugin>() { new Plugin() { Name = "DocumentHashtagProcessing", ExcludedSteps = new List<Step>() { new Step() { EntityLogicalName = "mcs_documenthashtag", MessageName = "Create" } } }, new Plugin() { Name = "UserDefinedPlugin" } }, IsDiagnosticMode = false });
            assemblies.Add(new Assembly() { Name = "TelriNia.Xrm.PostProcessing.Plugins", Plugins = new List<Plugin>() { new Plugin() { Name = "ServiceWatchDog" }, new Plugin() { Name = "PostittoDynamics" } }, IsDiagnosticMode = false });
        }
        /// <summary>
        /// The setters on these three properties are empty and throw away any value given to them,
        /// so the backing fields change only inside this class.
        /// </summary>
        [DataMember]
        public bool ConfigurationExists { get { return configurationExists; } set { } }
        [DataMember]
        public bool Success { get { return success; } set { } }
        [DataMember]
        public string ErrorMessage { get { return errorMessage; } set { } }

        [DataMember]
        public List<Assembly> Assemblies { get { return assemblies; } }

        /// <summary>
        /// The strParams forms handled are "get|&lt;config JSON&gt;", "assembly" and
        /// "set|&lt;assemblies JSON&gt;|&lt;config JSON&gt;". Any other string returns straight
        /// away with no query made.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // The tracing service and the execution context both come from the service provider.
            // The context is fetched, but nothing below reads it.
            var tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            try
            {
                // A guard for an empty assembly list. Without it, the loops below would return
                // success without doing anything.
                if (Assemblies == null || Assemblies.Count == 0)
                {
                    errorMessage = "No Assemblies have been defined";
                    return ToJSONString();
                }
                // "get" checks StartsWith, so any string beginning with those letters takes this
                // branch.
                if (strParams.StartsWith("get"))
                {
                    tracer.Trace("Retrieving config record");
                    // If there is no pipe, index 1 is out of range. That exception goes to the
                    // outer catch, which stores its text and sets success to false.
                    var param = strParams.Split(new char[] { '|' })[1];
                    if (!string.IsNullOrEmpty(param))
                    {
                        tracer.Trace("Paramater: ");
                        var fromExtension = new ConfigEntity();
                        // TryParseJSON either returns true or throws, so a malformed config
                        // payload also ends in the outer catch and not in the message below.
                        if (this.TryParseJSON(param, out fromExtension))
                        {
                            RetrieveMetadata(fromExtension,svc, tracer);
                            tracer.Trace("Complete successfully");
                            return ToJSONString();
                        }
                    }
                    // Reached when the part after the pipe is empty, for example "get|".
                    errorMessage = "Could not parse the get parameters";
                    return ToJSONString();
                }

                // This must be an exact match, unlike "get" and "set", which only check the start
                // of the string.
                if (strParams == "assembly")
                {
                    tracer.Trace("Initializing Assemblies");
                    InitializeAssemblyMetadata(svc, tracer);
                    tracer.Trace("Complete successfully");
                    return ToJSONString();

                }
                // "set" has its own try block, so a failure while storing or writing steps leaves
                // success as it was and records the exception text.
                if (strParams.StartsWith("set"))
                {
                    tracer.Trace("Updating configuration");
                    try
                    {
                        // Needs at least two pipes. For example, "set|[...]" with no config part
                        // throws on index 2, and the catch below records it.
                        var paramSplitSet = strParams.Split(new char[] { '|' });
                        var paramAssemblies = paramSplitSet[1];
                        var paramConfig = paramSplitSet[2];
                        if (!string.IsNullOrEmpty(paramAssemblies))
                        {
                            if (!string.IsNullOrEmpty(paramConfig))
                            {
                                tracer.Trace("Paramaters: ");
                                var assembliesFromExtension = new List<Assembly>();
                                var configFromExtension = new ConfigEntity();
                                // Both payloads are parsed before anything is written, so bad JSON
                                // in either one means no record or step is changed.
                                if (this.TryParseJSON(paramAssemblies, out assembliesFromExtension) && this.TryParseJSON(paramConfig, out configFromExtension))
                                {
                                    tracer.Trace("Assemblies and config parsed");
                                    // Each null or empty level of the assemblies, plugins and
                                    // steps tree is skipped, so an empty list still reaches
                                    // success = true.
                                    if (assembliesFromExtension?.Any() == true)
                                    {
                                        foreach (var assembly in assembliesFromExtension)
                                        {
                                            if (assembly.Plugins?.Any() == true)
                                            {
                                                foreach (var plugin in assembly.Plugins)
                                                {
                                                    if (plugin.Steps?.Any() == true)
                                                    {
                                                        foreach (var step in plugin.Steps)
                                                        {
                                                            var diagStep = step;
                                                            // The flag is read before ProcessConfigurationRecord
                                                            // runs. ProcessStep gets this value, and the value
                                                            // is what the step's user tag is set to.
                                                            var isDiagnosticMode = diagStep.IsDiagnosticMode;
                                                            // The configuration record is written first. If that
                                                            // throws, the exception leaves the loops, and later
                                                            // steps are not processed.
                                                            ProcessConfigurationRecord(step, configFromExtension, svc, tracer);
                                                            var diagMode = (isDiagnosticMode) ? "true" : "false";
                                                            // The tag written when the impersonating user has no
                                                            // domain name yet, e.g. <PowerPack id="true" /> for a
                                                            // step switched on. When a domain name already
                                                            // exists, ProcessStep edits that XML instead and
                                                            // this value is replaced.
                                                            var stepIDValue = "<PowerPack id=\"" + diagMode + "\" />";
                                                            // The step is passed by ref, but the call only
                                                            // changes server records. It reads the step's Id and
                                                            // Name.
                                                            ProcessStep(ref diagStep, isDiagnosticMode, stepIDValue, svc, tracer);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                tracer.Trace("Updated config");

                                // Set even when the parsed tree had no steps, because reaching
                                // this point only means both payloads parsed.
                                success = true;
                                return ToJSONString();
                            }
                        }
                        // Reached when either the assemblies part or the config part is an empty
                        // string.
                        errorMessage = "Could not parse parameters";
                    }
                    catch (Exception ex)
                    {
                        // The full exception text is both traced and returned, so the caller sees
                        // the failing step's server error.
                        tracer.Trace("Exception: " + ex.ToString());
                        errorMessage = "Exception: " + ex.ToString();
                    }
                    return ToJSONString();
                }
                // This return is reached for unrecognised commands. The reply then shows success
                // as false, unless an earlier call on this instance set it to true.
                return ToJSONString();
            }
            catch (Exception ex)
            {
                // Catches failures that were not handled above, such as a missing pipe in "get" or
                // a metadata read that throws outside its own catch.
                tracer.Trace("Exception: " + ex.ToString());
                errorMessage = ex.ToString();
                success = false;
                return ToJSONString();
            }
            finally
            {
                // Runs on every path, including early returns, so each call ends with one
                // timestamped trace line.
                tracer.Trace("Returning: " + DateTime.Now.ToString());
            }

        }


        /// <summary>
        /// Fills in the plugin ids and step lists for each managed plugin. Each step's flag is the
        /// assembly default, and stored configuration is ignored. Any query failure stops the whole
        /// walk, records the exception text and leaves success unchanged.
        /// </summary>
        public void InitializeAssemblyMetadata(IOrganizationService svc, ITracingService tracer)
        {
            try
            {
                foreach (var assembly in Assemblies)
                {
                    foreach (var plugin in assembly.Plugins)
                    {

                        // Finds the plugin type by assembly name and type name together, because
                        // type names alone can repeat across assemblies.
                        var pluginRetrieve = new QueryExpression();
                        pluginRetrieve.EntityName = "plugintype";
                        pluginRetrieve.ColumnSet = new ColumnSet(new string[] { "plugintypeid", "name" });
                        var conditionAssemblyName = new ConditionExpression("assemblyname", ConditionOperator.Equal, assembly.Name);
                        pluginRetrieve.Criteria.AddCondition(conditionAssemblyName);
                        var conditionPluginName = new ConditionExpression("name", ConditionOperator.Equal, plugin.Name);
                        pluginRetrieve.Criteria.AddCondition(conditionPluginName);
                        EntityCollection results = svc.RetrieveMultiple(pluginRetrieve);
                        // Takes the first match. If no plugin type matches, indexing the empty
                        // collection throws, and the catch below records it.
                        plugin.Id = results[0].Id;

                        var sdkStepRetrieve = new QueryExpression();
                        sdkStepRetrieve.EntityName = "sdkmessageprocessingstep";
                        sdkStepRetrieve.ColumnSet = new ColumnSet(new string[] { "sdkmessageprocessingstepid", "name", "sdkmessagefilterid", "sdkmessageid" });
                        // Finds every processing step registered against this plugin type.
                        sdkStepRetrieve.Criteria.AddCondition("plugintypeid", ConditionOperator.Equal, new object[] { plugin.Id });

                        EntityCollection sdkStepResults = svc.RetrieveMultiple(sdkStepRetrieve);
                        var steps = new List<Step>();
                        if (sdkStepResults.Entities?.Any() == true)
                        {
#pragma warning disable 0162
                            if (sdkStepResults.Entities.Count > 0)
                            {
                                foreach (var item in sdkStepResults.Entities)
                                {
                                    // The step's entity and message names are not on the step
                                    // record. They are read from its message filter and its
                                    // message, and these two values are compared with the
                                    // exclusion list.
                                    var entityName = svc.Retrieve("sdkmessagefilter", item.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "primaryobjecttypecode" })).GetAttributeValue<string>("primaryobjecttypecode");
                                    var messageName = svc.Retrieve("sdkmessage", item.GetAttributeValue<EntityReference>("sdkmessageid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");
                                    //Ignore step exceptions
                                    bool isExcluded = false;
                                    // A step is excluded only when both its entity name and its
                                    // message name match the same exclusion entry.
                                    if (plugin.ExcludedSteps != null)
                                    {
                                        if (plugin.ExcludedSteps?.Any() == true)
                                        {
                                            foreach (var exStep in plugin.ExcludedSteps)
                                            {
                                                if (entityName == exStep.EntityLogicalName)
                                                {
                                                    if (messageName == exStep.MessageName)
                                                    {
                                                        isExcluded = true;
                                                        break;
                                                    }

                                                }
                                            }
                                        }
                                    }

                                    if (!isExcluded)
                                    {
                                        var diagnosticStep = new Step();
                                        diagnosticStep.Id = item.Id;
                                        diagnosticStep.Name = item.GetAttributeValue<string>("name");
                                        // This fetches the filter and message records a second
                                        // time, with the same lookups as above, to fill the step's
                                        // display fields.
                                        diagnosticStep.EntityLogicalName = svc.Retrieve("sdkmessagefilter", item.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "primaryobjecttypecode" })).GetAttributeValue<string>("primaryobjecttypecode");
                                        diagnosticStep.MessageName = svc.Retrieve("sdkmessage", item.GetAttributeValue<EntityReference>("sdkmessageid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");
                                        // The flag is always the assembly default here, false for
                                        // both managed assemblies, whatever was stored before.
                                        diagnosticStep.IsDiagnosticMode = assembly.IsDiagnosticMode;
                                        steps.Add(diagnosticStep);
                                    }
#pragma warning restore 0162
                                }

                                // plugin.Steps is replaced only when at least one step remains. A
                                // plugin with no included steps keeps whatever list it had before.
                                if (steps?.Any() == true)
                                {
                                    plugin.Steps = steps;
                                }
                            }
                        }
                    }
                }
                // Reached only if every plugin in every assembly was resolved without an
                // exception.
                success = true;
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so Execute's "assembly" branch still traces
                // completion and returns, with the message set.
                tracer.Trace("Exception: " + ex.ToString());
                errorMessage = "Exception: " + ex.ToString();
            }
        }

        /// <summary>
        /// Saves one step's JSON under the name "DiagnosticConfiguration". It updates the first
        /// existing record for that step if there is one, and otherwise creates a new record.
        /// Failures are rethrown so that the "set" loop stops.
        /// </summary>
        public void ProcessConfigurationRecord(Step step, ConfigEntity configEntity, IOrganizationService svc, ITracingService tracer)
        {
            try
            {
                // The step as received, including the flag the caller wants saved, is what gets
                // stored.
                var currentStepConfiguration = Serialize(step);
                tracer.Trace("Config Serialized === " + currentStepConfiguration);

                // The same step is serialized again with its flag inverted, so the lookup below
                // finds the step's record whether the saved copy was on or off.
                var flippedStep = step;
                flippedStep.IsDiagnosticMode = !flippedStep.IsDiagnosticMode;
                var possibleStepConfiguration = Serialize(flippedStep);
                tracer.Trace("Flip Serialized === " + possibleStepConfiguration);


                // Matches the name "DiagnosticConfiguration" and either of the two serialized
                // forms. Because the match is on the whole JSON text, a step whose name or other
                // fields have changed is not found, and a new record is created.
                var entColl = RetrieveConfigRecords(configEntity.Table, configEntity.NameField, configEntity.ValueField, "DiagnosticConfiguration", currentStepConfiguration, possibleStepConfiguration, svc); //checks if the config already exists.
                if (entColl.Entities?.Any() == true)
                {
                    tracer.Trace("FoundEntity");
                    // Only the first match is overwritten. If more than one record holds this
                    // step's JSON, the others are left as they are.
                    entColl.Entities[0][configEntity.ValueField] = currentStepConfiguration;
                    svc.Update(entColl.Entities[0]);
                }
                else
                {
                    tracer.Trace("CreateEntity");
                    // A new record uses the caller's table and field names, so the config payload
                    // decides where flags are stored.
                    var entity = new Entity(configEntity.Table);
                    entity[configEntity.NameField] = "DiagnosticConfiguration";
                    entity[configEntity.ValueField] = currentStepConfiguration;
                    svc.Create(entity);
                }
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception: " + ex.ToString());
                errorMessage = "ProcessConfigurationRecordException";
                // Rethrown after the message is set. The "set" catch then replaces errorMessage
                // with the full exception text.
                throw;
            }
        }

        /// <summary>
        /// Puts the flag into the XML kept in the domain name of the step's impersonating user. If
        /// the step has no such user, a new systemuser carrying the tag is created and linked to
        /// the step.
        /// </summary>
        public void ProcessStep(ref Step step, bool isDiagnosticMode, string strXML, IOrganizationService svc, ITracingService tracer)
        {
            try
            {
                // Only the step id and its impersonating user are fetched. The step update below
                // therefore sends back only these columns.
                var stepResults = svc.Retrieve("sdkmessageprocessingstep", step.Id, new ColumnSet(new string[] { "sdkmessageprocessingstepid", "impersonatinguserid" }));
                // Contains is false when the step has no impersonating user set, and that case
                // goes to the create branch.
                if (stepResults.Contains("impersonatinguserid"))
                {
                    var referencedUser = stepResults.GetAttributeValue<EntityReference>("impersonatinguserid");
                    var user = svc.Retrieve(referencedUser.LogicalName, referencedUser.Id, new ColumnSet(new string[] { "domainname" }));
                    if (user.Contains("domainname"))
                    {
                        if (!string.IsNullOrEmpty(user.GetAttributeValue<string>("domainname")))
                        {
                            var existingDomain = user.GetAttributeValue<string>("domainname");
                            XmlDocument doc = new XmlDocument();
                            // The existing domain name must be well-formed XML. Otherwise LoadXml
                            // throws, and the catch below traces the failure and rethrows it.
                            doc.LoadXml(existingDomain);
                            // DocumentElement.ParentNode is the document itself, so this checks
                            // the document's first child node, which holds the tag's id attribute.
                            if (doc.DocumentElement.ParentNode.FirstChild.Name == "PowerPack")
                            {
                                if (doc.DocumentElement.ParentNode.FirstChild.Attributes["id"] != null)
                                {
                                    doc.DocumentElement.ParentNode.FirstChild.Attributes["id"].Value = (isDiagnosticMode) ? "true" : "false";
                                }
                            }
                            else
                            {
                                // For a first node with another name, an existing id attribute is
                                // overwritten, and if there is none, one is added.
                                if (doc.DocumentElement.ParentNode.FirstChild.Attributes["id"] != null)
                                {
                                    doc.DocumentElement.ParentNode.FirstChild.Attributes["id"].Value = (isDiagnosticMode) ? "true" : "false";
                                }
                                else
                                {

                                    // Adds the attribute. For example, <Other /> becomes <Other
                                    // id="true" /> when the flag is on.
                                    var newXMLAttribute = doc.CreateAttribute("id");
                                    newXMLAttribute.Value = (isDiagnosticMode) ? "true" : "false";
                                    doc.DocumentElement.ParentNode.FirstChild.Attributes.Append(newXMLAttribute);

                                }
                            }
                            // The edited root element replaces the default tag passed in, so the
                            // existing markup is kept and only its id changes.
                            strXML = doc.DocumentElement.OuterXml;
                        }
                    }
                    // When the domain name was missing or empty, the caller's default <PowerPack
                    // id="..." /> tag is written as it was passed in.
                    user["domainname"] = strXML;
                    user.Id = referencedUser.Id;
                    svc.Update(user);
                    // The step is written back with the same impersonating user reference it
                    // already had.
                    svc.Update(stepResults);
                    tracer.Trace("Step: " + step.Name + " was updated");
                }
                else
                {
                    // Creates a user record whose only value set here is the tag. The step is then
                    // pointed at that user.
                    var entity = new Entity("systemuser");
                    entity["domainname"] = strXML;
                    entity.Id = svc.Create(entity);
                    stepResults["impersonatinguserid"] = new EntityReference("systemuser", entity.Id);
                    svc.Update(stepResults);
                    tracer.Trace("Step: " + step.Name + " was updated");
                }
            }
            catch (Exception ex)
            {
                tracer.Trace("Step: " + step.Name + " update failed: " + ex.ToString());
                // Rethrown so that Execute's "set" catch records the failure and the remaining
                // steps are skipped.
                throw;
            }
        }

        /// <summary>
        /// Builds a query for name = nameFieldEval AND (value = actualStepValue OR value =
        /// possibleStepValue). It returns only the name and value columns of the caller's table.
        /// </summary>
        public EntityCollection RetrieveConfigRecords(string logicalName, string nameField, string valueField, string nameFieldEval, string actualStepValue, string possibleStepValue, IOrganizationService svc)
        {
            var query = new QueryExpression();
            query.EntityName = logicalName;
            query.ColumnSet = new ColumnSet(new string[] { nameField, valueField });
            // Both child filters are added to the top-level criteria, whose default operator is
            // And. That gives the name check AND the two-value Or group.
            var parentFilter = query.Criteria;
            var childFilter1 = new FilterExpression();
            childFilter1.FilterOperator = LogicalOperator.And;
            childFilter1.Conditions.Add(new ConditionExpression(nameField, ConditionOperator.Equal, nameFieldEval));

            parentFilter.AddFilter(childFilter1);

            // The Or group lets a single query match a record stored with the flag on or off.
            var subChildFilter = new FilterExpression();
            subChildFilter.FilterOperator = LogicalOperator.Or;
            subChildFilter.Conditions.Add(new ConditionExpression(valueField, ConditionOperator.Equal, actualStepValue));
            subChildFilter.Conditions.Add(new ConditionExpression(valueField, ConditionOperator.Equal, possibleStepValue));
            parentFilter.AddFilter(subChildFilter);

            return svc.RetrieveMultiple(query);
        }

        /// <summary>
        /// Walks the same plugin and step metadata as InitializeAssemblyMetadata, but takes each
        /// step's flag from stored configuration when a record with the same step Id exists.
        /// Failures are recorded and not rethrown.
        /// </summary>
        public void RetrieveMetadata(ConfigEntity configEntity, IOrganizationService svc, ITracingService tracer)
        {
            try
            {
                // Holds every stored step that parsed, used below to look up flags by step Id.
                var configFromCRM = new List<Step>();

                var pluginQuery = new QueryExpression();
                pluginQuery.EntityName = configEntity.Table;
                pluginQuery.ColumnSet = new ColumnSet(new string[] { configEntity.NameField, configEntity.ValueField });
                // All records named "DiagnosticConfiguration" are read, one for each step that has
                // been stored.
                pluginQuery.Criteria.AddCondition(new ConditionExpression(configEntity.NameField, ConditionOperator.Equal, "DiagnosticConfiguration"));
                EntityCollection pluginConfigResults = svc.RetrieveMultiple(pluginQuery);
                if (pluginConfigResults.Entities?.Any() == true)
                {
                    if (pluginConfigResults.Entities.Count > 0)
                    {
                        foreach (var item in pluginConfigResults.Entities)
                        {
                            var config = new Step();
                            // A record whose value is not valid JSON throws here. The whole read
                            // then stops in the catch below, not just that record.
                            if (this.TryParseJSON(item.GetAttributeValue<string>(configEntity.ValueField), out config))
                            {
                                configFromCRM.Add(config);

                            }
                        }

                    }
                }
                else
                {
                    // configurationExists is only cleared here. A read that finds records does not
                    // set it back to true.
                    configurationExists = false;
                }
                foreach (var assembly in Assemblies)
                {
                    foreach (var plugin in assembly.Plugins)
                    {
                        var pluginRetrieve = new QueryExpression();
                        pluginRetrieve.EntityName = "plugintype";
                        pluginRetrieve.ColumnSet = new ColumnSet(new string[] { "plugintypeid", "name", "assemblyname" });
                        var conditionAssemblyName = new ConditionExpression("assemblyname", ConditionOperator.Equal, assembly.Name);
                        pluginRetrieve.Criteria.AddCondition(conditionAssemblyName);
                        var conditionPluginName = new ConditionExpression("name", ConditionOperator.Equal, plugin.Name);
                        pluginRetrieve.Criteria.AddCondition(conditionPluginName);
                        EntityCollection results = svc.RetrieveMultiple(pluginRetrieve);
                        // Takes the first matching plugin type. If there is none, the read throws
                        // and the catch records it.
                        plugin.Id = results[0].Id;

                        var sdkStepRetrieve = new QueryExpression();
                        sdkStepRetrieve.EntityName = "sdkmessageprocessingstep";
                        sdkStepRetrieve.ColumnSet = new ColumnSet(new string[] { "sdkmessageprocessingstepid", "name", "sdkmessagefilterid", "sdkmessageid" });
                        sdkStepRetrieve.Criteria.AddCondition("plugintypeid", ConditionOperator.Equal, new object[] { plugin.Id });

                        EntityCollection sdkStepResults = svc.RetrieveMultiple(sdkStepRetrieve);
                        var steps = new List<Step>();
                        if (sdkStepResults.Entities?.Any() == true)
                        {
#pragma warning disable 0162
                            if (sdkStepResults.Entities.Count > 0)
                            {
                                foreach (var item in sdkStepResults.Entities)
                                {
                                    // These two lookups give the filter's entity and the message
                                    // name. They are used both for the exclusion check and for the
                                    // step's fields.
                                    var entityName = svc.Retrieve("sdkmessagefilter", item.GetAttributeValue<EntityReference>("sdkmessagefilterid").Id, new ColumnSet(new string[] { "primaryobjecttypecode" })).GetAttributeValue<string>("primaryobjecttypecode");
                                    var messageName = svc.Retrieve("sdkmessage", item.GetAttributeValue<EntityReference>("sdkmessageid").Id, new ColumnSet(new string[] { "name" })).GetAttributeValue<string>("name");
                                    //Ignore step exceptions
                                    bool isExcluded = false;
                                    // Same rule as in InitializeAssemblyMetadata: both the entity
                                    // and the message must match one entry.
                                    if (plugin.ExcludedSteps != null)
                                    {
                                        if (plugin.ExcludedSteps?.Any() == true)
                                        {
                                            foreach (var exStep in plugin.ExcludedSteps)
                                            {
                                                if (entityName == exStep.EntityLogicalName)
                                                {
                                                    if (messageName == exStep.MessageName)
                                                    {
                                                        isExcluded = true;
                                                        break;
                                                    }

                                                }
                                            }
                                        }
                                    }

                                    if (!isExcluded)
                                    {
                                        var diagnosticStep = new Step();
                                        diagnosticStep.Id = item.Id;
                                        diagnosticStep.Name = item.GetAttributeValue<string>("name");
                                        diagnosticStep.EntityLogicalName = entityName;
                                        diagnosticStep.MessageName = messageName;
                                        var foundConfig = false;
                                        var foundIsDiagnosticMode = false;
                                        // The first stored step with the same Id decides the flag.
                                        if (configFromCRM.Count > 0)
                                        {
                                            foreach (var storedStep in configFromCRM)
                                            {
                                                if (storedStep.Id == diagnosticStep.Id)
                                                {
                                                    tracer.Trace(string.Format("Configuration for step found {0} Is Diagnostic Mode: {1}", diagnosticStep.Name, storedStep.IsDiagnosticMode));
                                                    foundConfig = true;
                                                    foundIsDiagnosticMode = storedStep.IsDiagnosticMode;
                                                    break;
                                                }
                                            }
                                        }
                                        // For example, a step with no stored record takes its
                                        // assembly's default (false), and a step stored as true
                                        // reads back as true.
                                        diagnosticStep.IsDiagnosticMode = (!foundConfig) ? assembly.IsDiagnosticMode : foundIsDiagnosticMode;
                                        tracer.Trace(string.Format("Final Diagnostic Flag for: {0} set to: {1}", diagnosticStep.Name, diagnosticStep.IsDiagnosticMode));
                                        steps.Add(diagnosticStep);
                                    }
                                }

                                // As in InitializeAssemblyMetadata, a plugin with no included
                                // steps keeps whatever list it had before.
                                if (steps?.Any() == true)
                                {
                                    plugin.Steps = steps;
                                }
                            }
                        }
#pragma warning restore 0162
                    }
                }
                // Only reached if every query and every stored record succeeded.
                success = true;
            }
            catch (Exception ex)
            {
                tracer.Trace("Exception: " + ex.ToString());
                errorMessage = "Exception: " + ex.ToString();
            }
        }

        /// <summary>
        /// Writes the object as JSON using its runtime type, then reads the bytes back as text. The
        /// result is used both for storing records and as the exact value that lookups compare
        /// against.
        /// </summary>
        protected string Serialize(object obj)
        {
            var stream = new MemoryStream();
            var ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream, obj);
            // Rewinds after writing, because otherwise the reader would start at the end of the
            // stream and return an empty string.
            stream.Position = 0;
            var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Never returns false: it returns true, or the serializer's exception reaches the caller.
        /// Callers that branch on the result therefore do not see bad JSON as a false.
        /// </summary>
        public bool TryParseJSON<T>(string json, out T obj)
        {
            // The text is encoded as UTF-16 bytes before it is handed to the serializer.
            using (var stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                // The result is cast to T. For "set" that is a List<Assembly> and a ConfigEntity,
                // and for stored records it is a Step.
                obj = (T)serializer.ReadObject(stream);
                return true;
            }
        }


    }

}
