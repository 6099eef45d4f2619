/*
 * Autofac resolve middleware that, at parameter selection, gives any constructor parameter typed
 * exactly as Microsoft's ILogger the one logger passed in at construction.
 */
using Autofac.Core.Resolving.Pipeline;
using System.Reflection;

namespace VELTETRA.Common.Autofac
{
    public partial class ILoggerMiddleware : IResolveMiddleware
    {
        private Microsoft.Extensions.Logging.ILogger _logger;

        public ILoggerMiddleware(Microsoft.Extensions.Logging.ILogger logger)
        {
            _logger = logger;
        }

        public PipelinePhase Phase => PipelinePhase.ParameterSelection;

        public void Execute(ResolveRequestContext context, Action<ResolveRequestContext> next)
        {
            // Union keeps the parameters already on the request, and the exact type comparison
            // leaves ILogger<T> parameters unmatched.
            context.ChangeParameters(context.Parameters.Union(new global::Autofac.Core.Parameter[] { new global::Autofac.Core.ResolvedParameter((p, i) => p.ParameterType == typeof(Microsoft.Extensions.Logging.ILogger), GetInstance) }));
            next(context);
        }

        private object GetInstance(ParameterInfo p, global::Autofac.IComponentContext i)
        {
            return _logger;
        }
    }
}
