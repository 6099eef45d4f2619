/*
 * Registers this assembly's concrete types with Autofac, each as itself and as every interface it
 * implements.
 */
using System.Reflection;
using Autofac;

namespace VELTETRA.Knowledge.OperatingSystems.Linux.DI;

public class KnowledgeOperatingSystemsLinuxModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly()).AsSelf().AsImplementedInterfaces();
    }
}
