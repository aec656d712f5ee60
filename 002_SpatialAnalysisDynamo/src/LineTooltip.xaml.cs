using System.Windows;
using Autodesk.DesignScript.Runtime;

namespace GUIHelpers.Forms
{
    /// <summary>
    /// Tooltip shown beside an analysis line under the cursor: its hit count, hit percentage and
    /// a custom text (see ObjectVisibility.IdlingHandler).
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public partial class LineTooltip : Window
    {
        public LineTooltip()
        {
            InitializeComponent();
        }
    }
}
