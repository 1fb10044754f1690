// Stand-in for the CRM host: the execution context that the server hands a plug-in. Whoever runs
// the plug-in sets what the step would carry; the collections start empty.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    /// <summary>
    /// Each value here is a plain settable property that stays at its default (zero, false, null or
    /// Guid.Empty) until the caller sets it, whereas the platform fills these from the registered
    /// step and the request before a plug-in runs.
    /// </summary>
    public class PluginExecutionContext : IPluginExecutionContext
    {
        private readonly ParameterCollection _inputParameters = new ParameterCollection();
        private readonly ParameterCollection _outputParameters = new ParameterCollection();
        private readonly ParameterCollection _sharedVariables = new ParameterCollection();
        private readonly EntityImageCollection _preEntityImages = new EntityImageCollection();
        private readonly EntityImageCollection _postEntityImages = new EntityImageCollection();

        public ParameterCollection InputParameters { get { return _inputParameters; } }
        public ParameterCollection OutputParameters { get { return _outputParameters; } }
        public ParameterCollection SharedVariables { get { return _sharedVariables; } }
        public EntityImageCollection PreEntityImages { get { return _preEntityImages; } }
        public EntityImageCollection PostEntityImages { get { return _postEntityImages; } }

        public Guid BusinessUnitId { get; set; }
        public Guid CorrelationId { get; set; }
        public int Depth { get; set; }
        public Guid InitiatingUserId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsInTransaction { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public int IsolationMode { get; set; }
        public string MessageName { get; set; }
        public int Mode { get; set; }
        public DateTime OperationCreatedOn { get; set; }
        public Guid OperationId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public EntityReference OwningExtension { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public Guid UserId { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Stage { get; set; }
    }
}
