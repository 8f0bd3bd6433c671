// Stand-in for the Dynamics 365 server: runs a plug-in or a custom workflow activity on its step
// with the execution context, organization service factory and tracing service, as the platform does.
using System;
using System.Activities;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CrmHost
{
    public class ExecutionContext : IPluginExecutionContext, IWorkflowContext
    {
        public ExecutionContext(string messageName, int stage, object target)
        {
            MessageName = messageName;
            Stage = stage;
            // Each context gets a fresh random user id, and the business unit and organization ids
            // stay empty, while on the platform they name real records.
            UserId = Guid.NewGuid();
            InitiatingUserId = UserId;
            Depth = 1;
            if (target != null)
            {
                InputParameters["Target"] = target;
                var reference = target is Entity entity ? entity.ToEntityReference() : (EntityReference)target;
                PrimaryEntityName = reference.LogicalName;
                PrimaryEntityId = reference.Id;
            }
        }

        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
    }

    public class TracingService : ITracingService
    {
        private readonly TextWriter log;

        public TracingService(TextWriter log)
        {
            this.log = log;
        }

        public void Trace(string format, params object[] args)
        {
            log.WriteLine("trace: " + string.Format(format, args));
        }
    }

    public class ServiceProvider : IServiceProvider
    {
        private readonly object[] services;

        public ServiceProvider(params object[] services)
        {
            this.services = services;
        }

        public object GetService(Type serviceType)
        {
            return Array.Find(services, serviceType.IsInstanceOfType);
        }
    }

    public static class PluginHost
    {
        // Runs the plug-in or workflow activity named by its full type name on the step that the context describes.
        public static void Run(OrganizationService service, string typeName, ExecutionContext context)
        {
            var type = typeof(JobCustomerPortal.Checker).Assembly.GetType(typeName, true);
            var tracing = new TracingService(service.Log);
            // A workflow activity runs alone, and the Create, Update or Delete that it is attached
            // to is never applied to the records.
            if (typeof(CodeActivity).IsAssignableFrom(type))
            {
                var invoker = new WorkflowInvoker((CodeActivity)Activator.CreateInstance(type));
                invoker.Extensions.Add(context);
                invoker.Extensions.Add(service);
                invoker.Extensions.Add(tracing);
                invoker.Invoke();
                return;
            }
            var plugin = (IPlugin)Activator.CreateInstance(type);
            var provider = new ServiceProvider(context, service, tracing);
            if (context.MessageName == "Update")
            {
                var target = (Entity)context.InputParameters["Target"];
                target[target.LogicalName + "id"] = target.Id;
            }
            // Below stage 40 the plug-in runs before the data operation and from 40 on after it,
            // but with no transaction to roll back, no entity images filled and no plug-ins fired
            // by the plug-in's own service calls, as the platform would provide.
            if (context.Stage < 40)
            {
                plugin.Execute(provider);
                Apply(service, context);
            }
            else
            {
                Apply(service, context);
                plugin.Execute(provider);
            }
        }

        private static void Apply(OrganizationService service, ExecutionContext context)
        {
            switch (context.MessageName)
            {
                case "Create":
                    context.OutputParameters["id"] = service.Create((Entity)context.InputParameters["Target"]);
                    break;
                case "Update":
                    service.Update((Entity)context.InputParameters["Target"]);
                    break;
                case "Delete":
                    var target = (EntityReference)context.InputParameters["Target"];
                    service.Delete(target.LogicalName, target.Id);
                    break;
            }
        }
    }
}
