// Stand-in for FontAwesome.WPF: a blank placeholder for the spinner control that the settings
// window shows while it saves. It draws nothing.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner
    }

    public class ImageAwesome : Image
    {
        public FontAwesomeIcon Icon { get; set; }

        public bool Spin { get; set; }
    }
}
