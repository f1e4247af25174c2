using System.Windows;
using System.Windows.Markup;

namespace DesignGrabberDocker
{
    // The implicit Button style: a rounded border that shows the Background, Foreground and
    // BorderBrush each button sets.
    internal static class Styles
    {
        const string ButtonStyle =
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Setter Property='BorderThickness' Value='1'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'" +
            " BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}' CornerRadius='6'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Border></ControlTemplate></Setter.Value></Setter></Style>";

        public static void Apply(FrameworkElement e)
        {
            e.Resources[typeof(System.Windows.Controls.Button)] = XamlReader.Parse(ButtonStyle);
        }
    }
}
