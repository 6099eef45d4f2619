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

        private object GetInstance(ParameterInfo p, global::Autofac.IComponentContext i)
        {
            return _logger;
        }
    }
}
