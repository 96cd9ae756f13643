// Stand-in for Prism.Regions of the Prism library: the RegionName attached property, IRegionManager.RequestNavigate
// and INavigationAware. A region is the ContentControl that carries a RegionName; navigating puts the view
// registered under the source name into it, wires its view model when it has none, and tells both of the navigation.
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class NavigationContext
    {
        public NavigationContext(string regionName, string source)
        {
            RegionName = regionName;
            Source = source;
        }

        public string RegionName { get; }

        public string Source { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);
    }

    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// Static, so every RegionManager shares these regions and pending requests, while in Prism
        /// each region manager holds its own region collection.
        /// </summary>
        private static readonly Dictionary<string, WeakReference<ContentControl>> Regions = new();
        private static readonly Dictionary<string, string> PendingNavigations = new();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl host || e.NewValue is not string name) return;
            Regions[name] = new WeakReference<ContentControl>(host);
            // A navigation requested before its region existed runs now.
            if (PendingNavigations.Remove(name, out var source))
            {
                host.Dispatcher.BeginInvoke(() => Navigate(host, name, source));
            }
        }

        public void RequestNavigate(string regionName, string source)
        {
            if (Regions.TryGetValue(regionName, out var reference) && reference.TryGetTarget(out var host))
            {
                Navigate(host, regionName, source);
            }
            else
            {
                PendingNavigations[regionName] = source;
            }
        }

        private static void Navigate(ContentControl host, string regionName, string source)
        {
            var context = new NavigationContext(regionName, source);
            var container = (ServiceCollectionContainerExtension)ContainerLocator.Current;
            var viewType = container.GetNavigationTarget(source)
                ?? throw new InvalidOperationException($"No view registered for navigation as '{source}'.");

            var current = host.Content as FrameworkElement;
            if (current != null && current.GetType() == viewType
                && (Aware(current)?.IsNavigationTarget(context) ?? true)
                && (Aware(current.DataContext)?.IsNavigationTarget(context) ?? true))
            {
                NotifyNavigatedTo(current, context);
                return;
            }

            if (current != null)
            {
                Aware(current)?.OnNavigatedFrom(context);
                Aware(current.DataContext)?.OnNavigatedFrom(context);
            }

            // Prism's content regions keep earlier views and can reuse any of them as a navigation
            // target; this stub only reuses the current content, so a view navigated away from is
            // built anew.
            var view = (FrameworkElement)container.Resolve(viewType);
            ViewModelLocator.AutoWire(view);
            host.Content = view;
            NotifyNavigatedTo(view, context);
        }

        private static void NotifyNavigatedTo(FrameworkElement view, NavigationContext context)
        {
            Aware(view)?.OnNavigatedTo(context);
            Aware(view.DataContext)?.OnNavigatedTo(context);
        }

        private static INavigationAware? Aware(object? item) => item as INavigationAware;
    }
}
