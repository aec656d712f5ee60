/*
 * Shows an about panel whose button opens a splash window, created once in the constructor, and
 * whose hyperlink opens its target outside the control.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for AboutControl.xaml
    /// </summary>
    public partial class AboutControl : UserControl
    {
        AboutSplash subWindow;
        public AboutControl()
        {
            InitializeComponent();
            subWindow = new AboutSplash();

            // The handler is attached in code rather than relying on built-in navigation, so the
            // link works in a control that is not hosted in a navigation frame.
            myLink.RequestNavigate += new RequestNavigateEventHandler(HandleRequestNavigate);
        }
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            subWindow.Show();
        }


        void HandleRequestNavigate(object sender,
                          RoutedEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            string navigateUri = link.NavigateUri.ToString();


            // Passing the URI string to Process.Start hands it to the operating system's default
            // handler.
            Process.Start(navigateUri);

            // Marking the event handled stops it from going on to other handlers.
            e.Handled = true;
        }
    }
}
