// Stand-in for MaterialDesignThemes.Wpf.DialogHost of the MaterialDesignThemes library: shows one dialog at a time over
// its own content, found by Identifier; Show completes with the parameter of CloseDialogCommand (null from Close).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        private static readonly List<DialogHost> LoadedHosts = new();

        public static readonly RoutedCommand CloseDialogCommand = new("CloseDialog", typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost));

        private readonly Border _dialogLayer;
        private readonly ContentControl _dialogPresenter;
        private TaskCompletionSource<object?>? _session;

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(DialogHost), new CommandBinding(CloseDialogCommand,
                (s, e) => ((DialogHost)s).CloseDialog(e.Parameter),
                (s, e) => e.CanExecute = ((DialogHost)s).IsOpen));
        }

        public DialogHost()
        {
            _dialogPresenter = new ContentControl
            {
                Focusable = true,
                FocusVisualStyle = null,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _dialogLayer = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Visibility = Visibility.Collapsed,
                // The dialog content sits on a white card.
                Child = new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = _dialogPresenter
                }
            };
            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
            Loaded += (_, _) => { if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
            Unloaded += (_, _) => LoadedHosts.Remove(this);
        }

        public object? Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen => _session != null;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(this) > 0 && VisualTreeHelper.GetChild(this, 0) is Grid grid
                && !grid.Children.Contains(_dialogLayer))
            {
                (_dialogLayer.Parent as Panel)?.Children.Remove(_dialogLayer);
                grid.Children.Add(_dialogLayer);
            }
        }

        public static Task<object?> Show(object content, object dialogIdentifier)
        {
            var host = Find(dialogIdentifier);
            if (host.IsOpen) throw new InvalidOperationException("DialogHost is already open.");
            host._session = new TaskCompletionSource<object?>();
            host.ApplyTemplate();
            host._dialogPresenter.Content = content;
            host._dialogLayer.Visibility = Visibility.Visible;
            // Commands sent with no target route from the focused element, so the dialog takes the focus.
            host.Dispatcher.BeginInvoke(() =>
            {
                if (!host._dialogPresenter.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
                    Keyboard.Focus(host._dialogPresenter);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            return host._session.Task;
        }

        public static bool IsDialogOpen(object dialogIdentifier) => Find(dialogIdentifier).IsOpen;

        /// <summary>
        /// Closing a host that is not open does nothing in this stub, unlike the library, which
        /// throws InvalidOperationException.
        /// </summary>
        public static void Close(object dialogIdentifier) => Find(dialogIdentifier).CloseDialog(null);

        private void CloseDialog(object? parameter)
        {
            var session = _session;
            if (session == null) return;
            _session = null;
            _dialogLayer.Visibility = Visibility.Collapsed;
            _dialogPresenter.Content = null;
            session.TrySetResult(parameter);
        }

        /// <summary>
        /// When several loaded hosts share the identifier, this stub takes the first one it finds,
        /// while the library throws InvalidOperationException.
        /// </summary>
        private static DialogHost Find(object dialogIdentifier)
        {
            return LoadedHosts.FirstOrDefault(h => Equals(h.Identifier, dialogIdentifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
        }
    }
}
