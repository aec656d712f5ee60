/*
 * Code-behind for a WPF user control; the constructor's only step is loading its XAML-defined
 * content via InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for SpatialRelationsActivityTypes.xaml
    /// </summary>
    public partial class SpatialRelationsActivityTypes : UserControl
    {
        public SpatialRelationsActivityTypes()
        {
            InitializeComponent();
        }
    }
}
