/*
 * Registers the plugin's services with the Autofac container: the PayPalPlus service behind its
 * interface, created once per lifetime scope, and the test data plugin as one shared instance.
 */
using Autofac;
using MelveVo.Plugin.Payments.PayPalPlus.Services;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;

namespace MelveVo.Plugin.Payments.PayPalPlus
{
    public class DependencyRegistrar : IDependencyRegistrar
    {
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {
            builder.RegisterType<PayPalPlusService>().As<IPayPalPlusService>().InstancePerLifetimeScope();
            builder.RegisterType<TestDataPlugin>().As<TestDataPlugin>().SingleInstance();
        }

        /// <summary>
        /// Sort key for this registrar among the other dependency registrars.
        /// </summary>
        public int Order
        {
            get { return 10; }
        }
    }
}
