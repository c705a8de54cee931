/*
 * MAUI resource dictionary whose entries come from its paired XAML.
 */
using Microsoft.Maui.Controls;

namespace Toolbox.Mobile.Ui.Styles;

public partial class Labels : ResourceDictionary
{
    public Labels()
    {
        // Without this call, the XAML-defined resources are never added.
        InitializeComponent();
    }
}
