/*
 * Attached property whose changes move a TextBox's caret to the end of its text. The move is
 * skipped while a mouse button is held, so a click keeps the caret where it landed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FaxAssistManager.Helpers
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty IsKeyboardFocusedProperty =
            DependencyProperty.RegisterAttached("IsKeyboardFocused", typeof(bool), typeof(TextBoxHelper),
            new PropertyMetadata(false, OnIsKeyboardFocusedChanged));

        public static bool GetIsKeyboardFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsKeyboardFocusedProperty);
        }

        public static void SetIsKeyboardFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsKeyboardFocusedProperty, value);
        }

        /// <summary>
        /// Fires on every change of the value, to true or to false, and ignores targets that are
        /// not a TextBox. The move is queued at ApplicationIdle so it runs after pending input
        /// work. The TextBox clamps int.MaxValue to the text length, e.g. 12 for a 12-character
        /// text.
        /// </summary>
        private static void OnIsKeyboardFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            if (textBox == null || Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed)
            {
                return;
            }
            textBox.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    textBox.CaretIndex = int.MaxValue;
                }),
                DispatcherPriority.ApplicationIdle);
        }
    }
}
