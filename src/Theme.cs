using System.Windows.Controls;
using System.Windows.Media;

namespace DesignGrabberDocker
{
    // The dark palette of the docker and its windows, with the magenta brand colour.
    internal static class Theme
    {
        public static readonly Color Bg = Hex("#0E0E12");
        public static readonly Color Panel = Hex("#16161C");
        public static readonly Color Panel2 = Hex("#202028");
        public static readonly Color Sunk = Hex("#0B0B0F");
        public static readonly Color Line = Hex("#2A2A34");
        public static readonly Color Line2 = Hex("#3A3A46");
        public static readonly Color Txt = Hex("#ECECF1");
        public static readonly Color Txt2 = Hex("#B4B4C0");
        public static readonly Color Txt3 = Hex("#7C7C8A");
        public static readonly Color Gold = Hex("#E8B84A");

        public static Color Hex(string rgb)
        {
            return (Color)ColorConverter.ConvertFromString(rgb);
        }

        public static Color MagentaDim()
        {
            return Hex("#6E2A86");
        }

        public static SolidColorBrush B(Color c)
        {
            return new SolidColorBrush(c);
        }

        public static Brush Brand()
        {
            return B(Hex("#E0309B"));
        }

        // Text inherits the window's (or the docker's) foreground.
        public static void Apply(Control c)
        {
            c.Foreground = B(Txt);
        }
    }
}
