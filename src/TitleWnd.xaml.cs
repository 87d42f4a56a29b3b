using System.Windows;

namespace GalneZa
{
    /// <summary>
    /// The title bar above the overlay; the overlay places it and handles its buttons.
    /// </summary>
    public partial class TitleWnd : Window
    {
        public TitleWnd()
        {
            InitializeComponent();
        }
    }
}
