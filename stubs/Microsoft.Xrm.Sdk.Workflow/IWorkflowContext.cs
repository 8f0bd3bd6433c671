// Stand-in for Microsoft.Xrm.Sdk.Workflow (Dynamics 365 workflow SDK), which no registry serves.
// The workflow activities read only UserId and InputParameters, both from IExecutionContext.
namespace Microsoft.Xrm.Sdk.Workflow
{
    public interface IWorkflowContext : IExecutionContext
    {
    }
}
