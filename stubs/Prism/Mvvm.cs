// Stand-in for Prism.Mvvm (BindableBase, ViewModelLocator) of the Prism library: only the members the program calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]

namespace Prism.Mvvm
{
    /// <summary>INotifyPropertyChanged base for view models.</summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Sets a view's DataContext to the view model found by name: X.Views.YView → X.ViewModels.YViewModel.</summary>
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, (d, e) =>
            {
                if ((bool?)e.NewValue == true && d is FrameworkElement view) AutoWire(view);
            }));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        /// <summary>Wires the view model only when the view has none yet.</summary>
        internal static void AutoWire(FrameworkElement view)
        {
            if (view.DataContext != null || ContainerLocator.Container == null) return;
            var viewType = view.GetType();
            var name = viewType.FullName!.Replace(".Views.", ".ViewModels.");
            name += name.EndsWith("View") ? "Model" : "ViewModel";
            var viewModelType = viewType.Assembly.GetType(name);
            if (viewModelType != null) view.DataContext = ContainerLocator.Container.Resolve(viewModelType);
        }
    }
}

namespace Prism.Events
{
    /// <summary>Placeholder: the program imports this namespace but uses no event aggregator.</summary>
    public interface IEventAggregator { }
}
