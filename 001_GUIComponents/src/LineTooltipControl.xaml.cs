/*
 * WPF user control code-behind whose only job is loading the layout declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for LineTooltipControl.xaml
    /// </summary>
    public partial class LineTooltipControl : UserControl
    {
        public LineTooltipControl()
        {
            // Without this call the control has no content.
            InitializeComponent();
        }
    }
}
