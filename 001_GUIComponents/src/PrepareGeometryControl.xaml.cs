/*
 * Code-behind for a WPF user control whose constructor only builds the layout declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for PrepareGeometryControl.xaml
    /// </summary>
    public partial class PrepareGeometryControl : UserControl
    {
        public PrepareGeometryControl()
        {
            InitializeComponent();
        }
    }
}
