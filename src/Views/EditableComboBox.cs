/*
 * Exposes the template's PART_EditableTextBox through a public field once the template is applied;
 * if no such text box exists, the field keeps its earlier value.
 */
using System.Windows;
using System.Windows.Controls;

using RalriRix.ViewModels;


namespace RalriRix.Views
{
    public class EditableComboBox : ComboBox
    {
        public TextBox EditableTextBox;
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            var tb = GetTemplateChild("PART_EditableTextBox") as TextBox;
            if (tb != null)
            {
                EditableTextBox = tb;
            }
        }
    }
}
