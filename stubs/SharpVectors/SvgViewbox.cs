// Stand-in for SharpVectors.Converters.SvgViewbox of the SharpVectors library. It is no SVG renderer: it keeps the
// Source and draws nothing, so a missing or unreadable file never throws.
using System.Windows;
using System.Windows.Controls;

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source), typeof(Uri), typeof(SvgViewbox));

        public Uri? Source
        {
            get => (Uri?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
