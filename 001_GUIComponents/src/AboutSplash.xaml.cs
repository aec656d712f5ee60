/*
 * Backs an about window that, when closed, cancels the close and hides itself, so the same
 * instance can be shown again later.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for AboutSplash.xaml
    /// </summary>
    public partial class AboutSplash : Window
    {
        public AboutSplash()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }
    }
}
