// Stand-in for System.Activities (Windows Workflow Foundation), which no registry serves and Mono lacks.
// Only the members that the custom workflow activities and their host (stubs/CrmHost) call.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public sealed class CodeActivityContext
    {
        private readonly IEnumerable<object> extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions.OfType<T>().FirstOrDefault();
        }
    }

    public sealed class WorkflowInstanceExtensionManager
    {
        internal readonly List<object> Items = new List<object>();

        public void Add(object singletonExtension)
        {
            Items.Add(singletonExtension);
        }
    }

    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity workflow;

        public WorkflowInvoker(CodeActivity workflow)
        {
            this.workflow = workflow;
            Extensions = new WorkflowInstanceExtensionManager();
        }

        public WorkflowInstanceExtensionManager Extensions { get; private set; }

        /// <summary>
        /// Unlike Windows Workflow Foundation, no in-arguments are bound and no outputs are
        /// returned, and Execute sees only the added extensions.
        /// </summary>
        public void Invoke()
        {
            workflow.Run(new CodeActivityContext(Extensions.Items));
        }
    }
}
