/*
 * Handles clicks on a checkbox list bound to an Isovist2DCheckBoxCustomNodeModel: the clicked
 * box's TextBox label is matched against the selection entries, and the first matching entry's
 * IsSelected is updated.
 */
using System.Windows;
using System.Windows.Controls;
using ProtoCore.AST;
using ProtoCore.AST.AssociativeAST;
using Dynamo.ViewModels;

namespace GUIComponents
{
    /// <summary>
    /// Interaction logic for CheckBoxControl.xaml
    /// </summary>
    public partial class CheckBoxControl : UserControl
    {
        public CheckBoxControl()
        {
            InitializeComponent();
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var node = this.DataContext as Isovist2DCheckBoxCustomNodeModel;
            var checkBox = sender as CheckBox;
            var selectionList = node.SelectionList;
            var textbox = checkBox.Content as TextBox;
            for(int i=0; i<node.SelectionList.Count; i++)
            {
                // Matching is by exact text, so duplicate labels update only the first entry.
                if (node.SelectionList[i].TheText == textbox.Text)
                {
                    // IsChecked is nullable; an indeterminate state counts as unselected.
                    selectionList[i].IsSelected = checkBox.IsChecked == true;
                    break;
                }
            }
            // Assigning the edited list back goes through the SelectionList setter.
            node.SelectionList = selectionList;
        }
    }
}
