using System.Windows.Controls;

namespace EasyVideoCompressor
{
    // Gestreifter Rahmen; das Aussehen liegt in StripedBorder.xaml.
    public partial class StripedBorder : UserControl
    {
        /// <summary>
        /// All appearance is defined in the XAML part.
        /// </summary>
        public StripedBorder() => InitializeComponent();
    }
}
