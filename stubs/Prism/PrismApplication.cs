// Stand-in for PrismApplicationBase (Prism.Wpf) and Prism.DryIoc.PrismApplication of the Prism library.
// OnStartup builds the container, registers the region manager and the app's types, then creates, wires and shows the shell.
using System.Windows;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace Prism
{
    public abstract class PrismApplicationBase : Application
    {
        public IContainerProvider Container => ContainerLocator.Container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new ServiceCollectionContainerExtension();
            ContainerLocator.SetContainerExtension(container);
            container.RegisterSingleton<IRegionManager, RegionManager>();
            RegisterTypes(container);

            var shell = CreateShell();
            if (shell != null)
            {
                ViewModelLocator.AutoWire(shell);
                MainWindow = shell;
                shell.Show();
            }
        }

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);
    }
}

namespace Prism.DryIoc
{
    public abstract class PrismApplication : PrismApplicationBase { }
}
