/*
 * Password box that ignores the Escape key: the key press, and any text input arriving while
 * Escape is held, skip RadPasswordBox's own preview handling.
 */
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace FaxAssistManager.UserControls
{
    public class PasswordTextBox : RadPasswordBox
    {
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Returning without calling base leaves e.Handled unchanged.
            if (e.Key == Key.Escape)
            {
                return;
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Escape))
            {
                return;
            }
            else
            {
                base.OnPreviewTextInput(e);
            }
        }
    }
}
