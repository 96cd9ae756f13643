// Stand-in for MaterialDesignThemes.Wpf.PackIcon of the MaterialDesignThemes library: draws a plain text symbol for
// each icon kind the program uses instead of the library's vector paths.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only the few icon kinds the program uses exist here. The library's enum has far more.
    /// </summary>
    public enum PackIconKind
    {
        AlertCircle, CheckCircle, Close, Edit, File, FileImport, Image, ImageMultiple, Music, MusicNote, Send, Text, Video
    }

    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> Symbols = new()
        {
            [PackIconKind.AlertCircle] = "!", [PackIconKind.CheckCircle] = "✓", [PackIconKind.Close] = "✕",
            [PackIconKind.Edit] = "✎", [PackIconKind.File] = "🗎", [PackIconKind.FileImport] = "⇩",
            [PackIconKind.Image] = "🖼", [PackIconKind.ImageMultiple] = "🖼", [PackIconKind.Music] = "♫",
            [PackIconKind.MusicNote] = "♪", [PackIconKind.Send] = "➤", [PackIconKind.Text] = "T", [PackIconKind.Video] = "▶"
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(default(PackIconKind), (d, _) => ((PackIcon)d).UpdateSymbol()));

        private static readonly DependencyPropertyKey SymbolPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Symbol), typeof(string), typeof(PackIcon), new PropertyMetadata(Symbols[default]));

        public static readonly DependencyProperty SymbolProperty = SymbolPropertyKey.DependencyProperty;

        public PackIcon()
        {
            Width = Height = 16;
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Symbol)) { RelativeSource = RelativeSource.TemplatedParent });
            text.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            var box = new FrameworkElementFactory(typeof(Viewbox));
            box.AppendChild(text);
            Template = new ControlTemplate(typeof(PackIcon)) { VisualTree = box };
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        public string Symbol => (string)GetValue(SymbolProperty);

        private void UpdateSymbol() => SetValue(SymbolPropertyKey, Symbols[Kind]);
    }
}
