// Stand-in for the vendor's HP.SupportFramework.UI control library, which no registry serves:
// the text and button controls are the plain WPF controls they derive from.
using System.Windows.Controls;

namespace HP.SupportFramework.UI.Controls
{
    public class TextBlockCommon : TextBlock
    {
    }

    public class ButtonTransparent : Button
    {
    }

    public class ButtonImportant : Button
    {
    }

    public class ButtonCommon : Button
    {
    }

    public class LinkButton : Button
    {
    }

    public class CheckboxLight : CheckBox
    {
    }

    public class RadioButtonLight : RadioButton
    {
    }

    public class ExpanderSimple : Expander
    {
    }

    public class OverlayWindow : ContentControl
    {
    }
}
