/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for ObjectVisibilityLegend.xaml
    /// </summary>
    public partial class ObjectVisibilityLegend : UserControl
    {
        public ObjectVisibilityLegend()
        {
            InitializeComponent();
        }
    }
}
