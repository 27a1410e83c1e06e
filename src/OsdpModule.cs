/*
 * Registers the OSDP components with Autofac. One control panel wrapper serves the whole
 * container. The logger and reader factories get a new instance on every resolve. The connection
 * bus, reader control, bus reader and OSDP reader are shared within each reader lifetime scope.
 */
using Autofac;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Interfaces;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Ixdalin.OSSSO.OSDPForOSS.OSDP.Readers;

namespace Ixdalin.OSSSO.OSDPForOSS
{
    public class OsdpModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // A single instance lets every scope's ConnectionBus filter events from this one panel
            // by its own connection id.
            builder.RegisterType<ControlPanelWrapper>().As<IControlPanel>().SingleInstance();
            builder.RegisterType<ConnectionLoggerFactory>().As<IConnectionLoggerFactory>();

            builder.RegisterType<OsdpReaderFactory>().As<IOsdpReaderFactory>();
            builder.RegisterType<ConnectionBus>().As<IConnectionBus>().InstancePerReader();
            builder.RegisterType<ReaderControl>().As<IReaderControl>().InstancePerReader();
            builder.RegisterType<PHGSelectReader>().As<IBusReader>().InstancePerReader();
            builder.RegisterType<OsdpReader>().As<IOsdpReader>().InstancePerReader();
        }
    }
}
