using System.ComponentModel;
using System.Windows;

namespace GalneZa
{
    /// <summary>
    /// Asks for a room id; the overlay shows it again and again and handles OKBtn.
    /// </summary>
    public partial class RoomIdWnd : Window
    {
        public RoomIdWnd()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing from the frame only hides the window, so that the overlay can show it again.
            e.Cancel = true;
            this.Hide();
        }
    }
}
