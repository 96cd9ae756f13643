/*
 * Hosts one content object in a separate window and keeps it centred over its owner, or over the
 * application's main window when it has no owner, each time it loads or changes size.
 * CloseWithResult stores the value that the owner reads from DialogResultObject after Closed; any
 * other way of closing leaves it null.
 */
using System.Windows;

namespace MulWeChat.Views.Controls;

/// <summary>
/// OwnedDialogWindow.xaml 的交互逻辑
/// </summary>
public partial class OwnedDialogWindow : Window
{
    public object? DialogResultObject { get; private set; }

    public OwnedDialogWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    public void SetContent(object content)
    {
        Content = content;
    }

    public void CloseWithResult(object? result)
    {
        DialogResultObject = result;
        Close();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CenterToOwner();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        CenterToOwner();
    }

    private void CenterToOwner()
    {
        var owner = Owner ?? System.Windows.Application.Current?.MainWindow;
        if (owner == null) return;

        // Width is used until the owner has a rendered size.
        double ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
        double ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
        // Example: owner at Left 100, width 800, dialog width 400 gives 100 + 200 = 300; a dialog
        // wider than its owner is clamped so it starts at the owner's left or top edge.
        double left = owner.Left + (ownerWidth - this.ActualWidth) / 2;
        double top = owner.Top + (ownerHeight - this.ActualHeight) / 2;

        if (double.IsNaN(left) || double.IsNaN(top)) return;

        if (left < owner.Left) left = owner.Left;
        if (top < owner.Top) top = owner.Top;

        Left = left;
        Top = top;
    }
}
