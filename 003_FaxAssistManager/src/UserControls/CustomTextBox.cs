using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// Text box with optional input validation and auto scrolling
    /// </summary>
    public class CustomTextBox : TextBox
    {
        #region Private Members

        bool isPressed;
        bool enableAutoScrolling;
        bool enableValidation;
        string regularExpression;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTextBox" /> class.
        /// </summary>
        public CustomTextBox()
        {
            // Pasted text is checked against the same expression as typed text.
            System.Windows.DataObject.AddPastingHandler(this, new DataObjectPastingEventHandler(OnPaste));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether [enable auto scrolling].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable auto scrolling]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableAutoScrolling
        {
            get { return enableAutoScrolling; }
            set { enableAutoScrolling = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [enable validation].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [enable validation]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableValidation
        {
            get { return enableValidation; }
            set { enableValidation = value; }
        }

        /// <summary>
        /// Gets or sets the regular expression.
        /// </summary>
        /// <value>
        /// The regular expression.
        /// </value>
        public string RegularExpression
        {
            get { return regularExpression; }
            set { regularExpression = value; }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Invoked when an unhandled <see cref="E:System.Windows.Input.Keyboard.GotFocus" /> routed event reaches an element in
        ///     its route that is derived from this class. Implement this method to add class
        ///     handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs" /> that contains the event data.</param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            // Focus that comes from the keyboard puts the caret at the end of the text. A mouse
            // click leaves it where the user clicked.
            if (!isPressed)
            {
                CaretIndex = int.MaxValue;
            }
        }

        /// <summary>
        /// Invoked when an unhandled <see cref="E:System.Windows.Input.Mouse.PreviewMouseDown" /> attached event reaches an
        ///     element in its route that is derived from this class. Implement this method
        ///     to add class handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.Input.MouseButtonEventArgs" /> that contains the event data.</param>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // isPressed is true only between mouse down and mouse up, which is when a click gives
            // focus.
            isPressed = true;
        }

        /// <summary>
        /// Invoked when an unhandled <see cref="E:System.Windows.Input.Mouse.PreviewMouseUp" /> routed event reaches an element
        ///     in its route that is derived from this class. Implement this method to add
        ///     class handling for this event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.Input.MouseButtonEventArgs" /> that contains the event data.</param>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            isPressed = false;
        }

        /// <summary>
        /// Invoked when one or more characters have been changed by <see cref="P:System.Windows.Controls.Primitives.TextBoxBase.Text" />
        ///     property. This is a bubbling event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.Windows.Controls.TextChangedEventArgs" /> that contains the event data.</param>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (EnableAutoScrolling)
            {
                // Every text change scrolls to the end, so the last line stays in view.
                this.ScrollToEnd();
            }
        }

        /// <summary>Invoked when an unhandled <see cref="E:System.Windows.Input.InputMethod.PreviewTextInput" /> attached event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event. </summary>
        /// <param name="e">The <see cref="T:System.Windows.Input.TextCompositionEventArgs" /> that contains the event data.</param>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            // Input typed with Alt held is not validated. Only input whose source is a TextBox is
            // checked.
            if (EnableValidation && Keyboard.Modifiers != ModifierKeys.Alt)
            {
                if (e.Source is TextBox)
                {
                    // Setting Handled discards the typed characters when they do not match.
                    e.Handled = !IsValidText(e.Text);
                }
            }
        }

        /// <summary>
        /// Called when [paste].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DataObjectPastingEventArgs" /> instance containing the event data.</param>
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (EnableValidation)
            {
                var isText = e.DataObject.GetDataPresent(System.Windows.DataFormats.Text);
                if (isText)
                {
                    var text = Convert.ToString(e.DataObject.GetData(System.Windows.DataFormats.Text));
                    // The check runs on the trimmed text, but a valid paste inserts the text as
                    // copied.
                    if (!IsValidText(text.Trim()))
                    {
                        e.CancelCommand();
                    }
                }
                else
                {
                    // With validation on, a paste with no text format is always refused.
                    e.CancelCommand();
                }
            }
        }

        /// <summary>
        /// Determines whether [is valid text] [the specified text].
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>
        ///   <c>true</c> if [is valid text] [the specified text]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsValidText(string text)
        {
            // RegularExpression must be set whenever validation is on, because Regex.IsMatch
            // throws on a null pattern. Without ^ and $ anchors, a match anywhere in the text
            // counts.
            return Regex.IsMatch(text, RegularExpression);
        }

        #endregion
    }
}
