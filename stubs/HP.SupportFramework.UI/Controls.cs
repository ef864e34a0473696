// Stand-in for the vendor's HP.SupportFramework.UI control library, which no registry serves:
// the text and button controls are the plain WPF controls they derive from.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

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

    /// <summary>
    /// Paints its Background, the window background unless told otherwise, under its content, so
    /// that it covers the page below and takes the clicks on its empty parts.
    /// </summary>
    public class OverlayWindow : ContentControl
    {
        static OverlayWindow()
        {
            BackgroundProperty.OverrideMetadata(typeof(OverlayWindow),
                new FrameworkPropertyMetadata(SystemColors.WindowBrush, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }
    }
}
