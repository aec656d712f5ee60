/*
 * WPF window code-behind whose only job is loading the layout declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for ObjectVisibilitySplash.xaml
    /// </summary>
    public partial class ObjectVisibilitySplash : Window
    {
        public ObjectVisibilitySplash()
        {
            // Without this call the window opens empty.
            InitializeComponent();
        }
    }
}
