using System.Windows.Controls;

namespace GalneZa
{
    /// <summary>
    /// One line of the gift or chat pane, made of five runs that the overlay fills.
    /// </summary>
    public partial class DanmakuTextControl : UserControl
    {
        public DanmakuTextControl(int num, bool flag)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fits the line to the pane's width, so that long text wraps inside it.
        /// </summary>
        public void ChangeHeight(double width)
        {
            this.Width = width;
        }
    }
}
