// Stand-in for Prism.Ioc (container abstractions, ContainerLocator) of the Prism library: only the members the program calls.
// The container work is handed to Microsoft.Extensions.DependencyInjection; concrete types that are not registered
// are built through ActivatorUtilities, and constructor parameters with a default value get it when nothing is registered.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry RegisterForNavigation(Type viewType, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry { }

    public static class ContainerLocator
    {
        public static IContainerExtension Current { get; private set; } = null!;

        public static IContainerProvider Container => Current;

        /// <summary>
        /// Takes the container itself, while Prism's SetContainerExtension takes a
        /// Func&lt;IContainerExtension&gt; factory and creates the container lazily on first use.
        /// </summary>
        public static void SetContainerExtension(IContainerExtension container) => Current = container;
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.Register(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
            => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
            => registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance) where T : notnull
            => registry.RegisterInstance(typeof(T), instance);

        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string? name = null)
            => registry.RegisterForNavigation(typeof(TView), name ?? typeof(TView).Name);
    }

    /// <summary>
    /// Container over a ServiceCollection: registrations are taken until the first Resolve, which builds the provider.
    /// </summary>
    public sealed class ServiceCollectionContainerExtension : IContainerExtension, IServiceProvider
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private readonly Dictionary<string, Type> _navigationTargets = new();
        private readonly object _buildLock = new();
        private ServiceProvider? _provider;

        public IContainerRegistry Register(Type from, Type to)
        {
            _services.AddTransient(from, _ => Create(to));
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            _services.AddSingleton(from, _ => Create(to));
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            _services.AddSingleton(type, instance);
            return this;
        }

        public IContainerRegistry RegisterForNavigation(Type viewType, string name)
        {
            _navigationTargets[name] = viewType;
            return this;
        }

        /// <summary>The view type registered for navigation under this name, or null.</summary>
        public Type? GetNavigationTarget(string name) => _navigationTargets.TryGetValue(name, out var type) ? type : null;

        public object Resolve(Type type)
        {
            // A type that cannot be resolved throws InvalidOperationException here, while Prism's
            // container extensions throw ContainerResolutionException.
            return GetService(type) ?? throw new InvalidOperationException($"No registration for {type.FullName}.");
        }

        public object? GetService(Type serviceType)
        {
            if (_provider == null)
            {
                lock (_buildLock)
                {
                    _provider ??= _services.BuildServiceProvider();
                }
            }
            var service = _provider.GetService(serviceType);
            bool buildable = serviceType.IsClass && !serviceType.IsAbstract && !serviceType.ContainsGenericParameters
                && serviceType != typeof(string) && !typeof(Delegate).IsAssignableFrom(serviceType);
            return service ?? (buildable ? Create(serviceType) : null);
        }

        private object Create(Type type) => ActivatorUtilities.CreateInstance(this, type);
    }
}
