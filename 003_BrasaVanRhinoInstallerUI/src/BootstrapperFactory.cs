/*
 * Registers BootstrapperFactory with the WiX managed bootstrapper host. The host calls Create,
 * which hands its engine and command to a new Bootstrapper.
 */
[assembly: WixToolset.Mba.Core.BootstrapperApplicationFactory(typeof(BrasaVan.Rhino.Installer.UI.BootstrapperFactory))]

namespace BrasaVan.Rhino.Installer.UI
{
    using WixToolset.Mba.Core;

    public sealed class BootstrapperFactory :
        BaseBootstrapperApplicationFactory
    {
        protected override IBootstrapperApplication Create(
            IEngine engine,
            IBootstrapperCommand command)
        {
            return new Bootstrapper(engine, command);
        }
    }
}
