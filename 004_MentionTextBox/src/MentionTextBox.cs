using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MentionTextBox
{
    /// <summary>
    /// A modified TextBox that nativley supports mentions
    /// </summary>
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
    public class MentionTextBox : TextBox
    {
		#region Fields

		private Popup _popup;
        private ListBox _listBox;

        private bool isSuspended;
        private bool isPressed;

        private int mentionStartIndex;
        private int mentionEndIndex;

        #endregion Fields

        #region Dependency Properties

        /// <summary>
        /// <see cref="DependencyProperty"/> To assign the ItemSource property
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource",
            typeof(IEnumerable),
            typeof(MentionTextBox),
            new PropertyMetadata(default(IEnumerable)));

        /// <summary>
        /// <see cref="DependencyProperty"/> Character that determines for a mention, if it is followed by any character
        /// </summary>
        public static readonly DependencyProperty MentionIndicatorProperty = DependencyProperty.Register(
            "MentionIndicator",
            typeof(string),
            typeof(MentionTextBox),
            new PropertyMetadata("@"));

        /// <summary>
        /// <see cref="DependencyProperty"/> <see cref="StringComparison"/> mode for checking if a mention is valid
        /// </summary>
        public static readonly DependencyProperty MentionStringComparisonProperty = DependencyProperty.Register(
            "MentionStringComparison",
            typeof(StringComparison),
            typeof(MentionTextBox),
            new PropertyMetadata(StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// <see cref="DependencyProperty"/> Path to the property that is shown for a mention in the dropdown
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            "DisplayMemberPath",
            typeof(string),
            typeof(MentionTextBox),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// <see cref="DependencyProperty"/> Path to the property that is uesd to replace the mention in the textbox
        /// </summary>
        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register(
            "SelectedValuePath",
            typeof(string),
            typeof(MentionTextBox),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// <see cref="DependencyProperty"/> Max height of the dropdown
        /// </summary>
        public static readonly DependencyProperty DropDownMaxHeightProperty = DependencyProperty.Register(
            "DropDownMaxHeight",
            typeof(int),
            typeof(MentionTextBox),
            new PropertyMetadata(200));

		#endregion Dependency Properties

		#region Properties

		/// <summary>
		/// Items that are shown in the dropdown
		/// </summary>
		public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Character which is used for recognizing a mention
        /// </summary>
        public string MentionIndicator
        {
            get { return (string)GetValue(MentionIndicatorProperty); }
            set { SetValue(MentionIndicatorProperty, value); }
        }

        /// <summary>
        /// <see cref="StringComparison"/> mode for checking if a mention is valid
        /// </summary>
        public StringComparison MentionStringComparison
        {
            get { return (StringComparison)GetValue(MentionStringComparisonProperty); }
            set { SetValue(MentionStringComparisonProperty, value); }
        }

        /// <summary>
        /// Path to the property that is shown for a mention in the dropdown
        /// </summary>
        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        /// <summary>
        /// Path to the property that is uesd to replace the mention in the textbox
        /// </summary>
        public string SelectedValuePath
        {
            get { return (string)GetValue(SelectedValuePathProperty); }
            set { SetValue(SelectedValuePathProperty, value); }
        }

        /// <summary>
        /// Max height of the dropdown
        /// </summary>
        public int DropDownMaxHeight
        {
            get { return (int)GetValue(DropDownMaxHeightProperty); }
            set { SetValue(DropDownMaxHeightProperty, value); }
        }

        /// <summary>
        /// The currently selected item in the dropdown
        /// </summary>
        public object SelectedItem
        {
            get
            {
                // Null until the template has been applied.
                return _listBox?.SelectedItem;
            }
            private set
            {
                if (_listBox != null)
                    _listBox.SelectedItem = value;
            }
        }

        /// <summary>
        /// Signalizes if the dropdown is open or closed
        /// </summary>
        public bool PopupIsOpen
        {
            get
            {
                return _popup != null && _popup.IsOpen;
            }
            private set
            {
                if (_popup != null)
                    _popup.IsOpen = value;
            }
        }

		#endregion Properties

		#region Constructor

		static MentionTextBox()
        {
            // The default style for this type must supply PART_Popup and PART_ListBox. Without
            // them PopupIsOpen stays false and no suggestions appear.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MentionTextBox), new FrameworkPropertyMetadata(typeof(MentionTextBox)));
        }

        #endregion Constructor

        #region Methods

        #region Public

        /// <summary>
        /// Is called after template has been applied, used to wire up events
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The old parts are unwired before the new ones are taken, so they keep no handlers,
            // and parts that come back are wired once.
            UnWireEvents();
            _popup = GetTemplateChild("PART_Popup") as Popup;
            _listBox = GetTemplateChild("PART_ListBox") as ListBox;

            // Wire up events (can called on every template refresh)
            WireEvents();
        }

        #endregion Public

        #region History

        /// <summary>
        /// Implementiert die Suche des aktuellen Wortes in der ListBox
        /// </summary>
        /// <param name="matchString"></param>
        /// <returns></returns>
        private IEnumerable<object> GetMatchingObjects(string matchString)
        {
            try
            {
                // Where is deferred, so reflection errors, such as a DisplayMemberPath naming no
                // property, surface when the caller enumerates the result and not in this catch.
                // GetProperty takes a single property name, not a nested binding path.
                return ItemsSource.Cast<object>().Where(obj => obj.GetType().GetProperty(DisplayMemberPath).GetValue(obj).ToString().StartsWith(matchString, MentionStringComparison));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Öffnet den Popup und wählt das erste Item aus der Liste aus
        /// </summary>
        /// <param name="itemsSource"></param>
        private void ShowPopup(IEnumerable<object> itemsSource)
        {
            // Suspended so that setting ItemsSource and SelectedItem does not rewrite the text
            // through OnListBoxSelectionChanged. An empty source leaves nothing selected.
            SuspendUpdates();

            _listBox.ItemsSource = itemsSource; // itemsSource needs to be set before so ScrollIntoView works
            _listBox.SelectedItem = itemsSource.FirstOrDefault();
            _listBox.ScrollIntoView(_listBox.SelectedItem);

            ResetSuspended();

            OpenPopup();
        }

        /// <summary>
        /// Wird von OntextChanged getriggert und ermittelt den Text, der als Such-String verwendet wird
        /// Nutzt den Caret-Index um anzuzeigen, an welcher Position der Mention-Indicator erwarten wird
        /// </summary>
        /// <returns></returns>
        private bool ProcessTextChanges()
        {
            try
            {
                // Find last occurance of mention indicator before caret
                int mentionIndex = Text.Substring(0, CaretIndex).LastIndexOf(MentionIndicator);

                // No mention is before caret
                if (mentionIndex < 0)
                    return false;

				// The full list is shown as soon as an indicator precedes the caret, before the
				// pattern is known.
				ShowPopup(ItemsSource.Cast<object>());

				// Build indicator
				int subTextIndex = mentionIndex + MentionIndicator.Length;

                // Keep track of last mention to reference it for replacement later
                mentionStartIndex = mentionIndex;
                mentionEndIndex = subTextIndex;

                // This will become the search pattern
                string subString = string.Empty;

                // If last char is space or caret index is at the end of text
                if (CaretIndex == Text.Length || Text[CaretIndex] == ' ')
                {
                    // Example: "hi @jo" with the caret at 6 gives mentionIndex 3, subTextIndex 4
                    // and pattern "jo". An indicator earlier in the text is found even across
                    // spaces, so "@bob hi" with the caret at the end searches for "bob hi".
                    subString = Text.Substring(subTextIndex, CaretIndex - subTextIndex);
                }
                else
                {
                    // Find the next occurance of space after caret
                    int mentionEnd = CaretIndex;
                    // The scan starts one past the caret. If a space follows, the pattern runs up
                    // to it. If none follows, mentionEnd stays at the caret and text after the
                    // caret is left out of the pattern.
                    for (int i = CaretIndex + 1; i < Text.Length; i++)
                    {
                        if (Text[i] == ' ')
                        {
                            mentionEnd = i;
                            break;
                        }
                    }

                    subString = Text.Substring(subTextIndex, mentionEnd - subTextIndex);
                }

                // Right after the indicator the pattern is empty, and the full list shown above
                // stays open.
                if (string.IsNullOrEmpty(subString))
                    return true;

                var matchingObjects = GetMatchingObjects(subString);

                // A null result from GetMatchingObjects makes Count() throw, and the catch below
                // then returns false, which closes the popup. Count() also runs the deferred query
                // once before ShowPopup enumerates it again.
                if (matchingObjects.Count() == 0)
                    return false;

                // isSuspended is a plain bool, not a counter. The ResetSuspended at the end of
                // ShowPopup clears it again, so ProcessSelectedItem sets it itself before changing
                // Text.
                SuspendUpdates();

                ShowPopup(matchingObjects);
                ProcessSelectedItem(subString, subTextIndex);

                ResetSuspended();

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Workaround for selecting mentions according to caret position while user is typing,
        /// without changing the caret position
        /// </summary>
        /// <param name="subString"></param>
        /// <param name="startIndex"></param>
        private void ProcessSelectedItem(string subString, int startIndex)
        {
            try
            {
                if (SelectedItem == null)
                    return;

                string value = GetSelectedDisplayValue(SelectedItem);

                // The typed prefix stays as typed and only the rest comes from the item. Example:
                // typed "jo" with display value "John" inserts "hn" after the caret and selects
                // it, so the next keystroke overwrites it. Under a case-insensitive comparison,
                // typed "JO" gives "JOhn".
                string mention = value.Substring(subString.Length, value.Length - subString.Length);

                // Check if mention matches substring for entire length
                if (string.IsNullOrEmpty(mention))
                {
                    // On an exact match nothing is inserted, and the range ends right after the
                    // typed text.
                    mentionEndIndex = mentionStartIndex + MentionIndicator.Length + subString.Length;
                    return;
                }

                SuspendUpdates();

                // This index where the caret will be placed back
                int insertionIndex = startIndex + subString.Length;

                Text = Text.Insert(insertionIndex, mention);

                CaretIndex = insertionIndex;
                SelectionStart = insertionIndex;
                SelectionLength = mention.Length;

                ResetSuspended();

                // Example: "hi @jo" with start 3 and "John" gives 3 + 1 + 4 = 8, so the range
                // covers "@John" including the inserted suffix.
                mentionEndIndex = mentionStartIndex + MentionIndicator.Length + value.Length;
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Returns the value of a object according to DisplayMemberPath
        /// </summary>
        /// <param name="selectedItem"></param>
        /// <returns></returns>
        private string GetSelectedDisplayValue(object selectedItem)
        {
            // The item's runtime type must have a public property named by DisplayMemberPath.
            // Otherwise GetProperty returns null and this throws, which the callers' catch blocks
            // absorb.
            return selectedItem.GetType().GetProperty(DisplayMemberPath).GetValue(selectedItem).ToString();
        }

        /// <summary>
        /// Returns the value of a object according to SelectedValuePath
        /// </summary>
        /// <param name="selectedItem"></param>
        /// <returns></returns>
        private string GetSelectedValue(object selectedItem)
        {
            // Same rule as above, for the property named by SelectedValuePath.
            return selectedItem.GetType().GetProperty(SelectedValuePath).GetValue(selectedItem).ToString();
        }

        /// <summary>
        /// Ersetzt die Mention im Textfeld mit dem ausgewählten Wert
        /// </summary>
        private void ReplaceSelectedValue(bool isSpaceKey = false)
        {
            // Both indices are -1 after the popup has closed.
            try
            {
                // Ensure no exception for Remove method
                if (mentionStartIndex < 0 || mentionEndIndex < 0)
                    return;

                SuspendUpdates();

                string selectedValue = GetSelectedValue(SelectedItem);

                // Example: "hi @John" with range 3..8 and selected value "john.d" becomes "hi
                // john.d " with the caret at 10. The indicator is replaced too, and the inserted
                // text comes from SelectedValuePath, not the display value.
                Text = Text.Remove(mentionStartIndex, mentionEndIndex - mentionStartIndex);
                Text = Text.Insert(mentionStartIndex, selectedValue);

                int caretIndex = mentionStartIndex + selectedValue.Length;

                // For Space the key is not marked handled, so the TextBox types the space itself
                // after this method returns.
                if (!isSpaceKey)
                {
                    Text = Text.Insert(caretIndex, " ");
                    caretIndex += 1;
                }

                CaretIndex = caretIndex;

                ResetSuspended();
            }
            catch (Exception) {  }
        }

        /// <summary>
        /// Schließt den Befehls-Popup und stellt den Fokus in die TextBox wieder her
        /// </summary>
        private void ClosePopup()
        {
            if (PopupIsOpen)
            {
                // Closing raises Popup.Closed, whose handler clears the list and sets both mention
                // indices to -1.
                PopupIsOpen = false;

                SuspendUpdates();
                // Focus is called while suspended so OnGotFocus does not move the caret to the end
                // of the text.
                Focus();
                ResetSuspended();
            }
        }

        /// <summary>
        /// Öffnet den Popup
        /// </summary>
        private void OpenPopup()
        {
            PopupIsOpen = true;
        }

        /// <summary>
        /// Wird während Inhaltsänderungen im Textfeld genutzt und deaktiviert das Event temporär
        /// </summary>
        private void SuspendUpdates()
        {
            isSuspended = true;
        }

        /// <summary>
        /// Wird während Inhaltsänderungen im Textfeld genutzt und aktiviert das Event wieder
        /// </summary>
        private void ResetSuspended()
        {
            isSuspended = false;
        }

        /// <summary>
        /// Wires up Events of specific ControlParts
        /// </summary>
        private void WireEvents()
        {
            if (_popup != null)
            {
                _popup.Closed += OnPopupClosed;
            }

            if (_listBox != null)
            {
                _listBox.MouseLeftButtonUp += OnListBoxMouseLeftButtonUp;
                _listBox.SelectionChanged += OnListBoxSelectionChanged;
            }
        }

        /// <summary>
        /// Un-Wires up Events of specific ControlParts
        /// </summary>
        private void UnWireEvents()
        {
            if (_popup != null)
            {
                _popup.Closed -= OnPopupClosed;
            }

            if (_listBox != null)
            {
                _listBox.MouseLeftButtonUp -= OnListBoxMouseLeftButtonUp;
                _listBox.SelectionChanged -= OnListBoxSelectionChanged;
            }
        }

        #endregion History

        #region Events

        /// <summary>
        /// Wird getriggert wenn sich der Inhalt der TextBox ändert
        /// </summary>
        /// <param name="e"></param>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            // Event wurde deaktiviert
            if (isSuspended)
                return;

            // Content analysieren nur wenn geladen
            if (!IsLoaded)
                return;

            // Text set while the control is not loaded never reaches this point, so an initial
            // value cannot open the popup.
            if (!ProcessTextChanges())
            {
                // Wenn es keine Übereinstimmungen gibt
                ClosePopup();
            }
        }

        /// <summary>
        /// Wird ausgeführt bevor eine Keyboardtaste gedrückt wird
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (!PopupIsOpen)
                return;

            switch (e.Key)
            {
                case Key.Return:
                case Key.Space:
                    ReplaceSelectedValue(e.Key == Key.Space);

                    ClosePopup();
                    break;

                case Key.Escape:
                    ClosePopup();
                    break;

                case Key.Up:
                case Key.Down:
                    if (!_listBox.IsKeyboardFocusWithin)
                    {
                        // Setting CaretIndex drops the selected completion and puts the caret
                        // after the mention. Only an arrow press while focus is outside the list
                        // takes this branch; once keyboard focus is within the list, arrow keys
                        // are left to the ListBox.
                        CaretIndex = mentionEndIndex;

                        _listBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                    break;

                case Key.Back:
                    if (_listBox.IsKeyboardFocusWithin)
                    {
                        // While the list has keyboard focus, Backspace is swallowed and has no
                        // effect.
                        e.Handled = true;
                        break;
                    }

                    // Check if selection is not null
                    if (SelectionLength > 0)
                    {
                        // Backspace on a selected completion would delete only the selected
                        // suffix. TextChanged would then complete the same name again, and the key
                        // would seem to do nothing. Removing the selection here under suspension
                        // lets the unhandled key go on to delete the typed character before the
                        // caret.
                        SuspendUpdates();
                        int startIndex = SelectionStart;
                        Text = Text.Remove(SelectionStart, SelectionLength);
                        CaretIndex = startIndex;

                        ResetSuspended();
                    }
                    break;

            }
        }

        /// <summary>
        /// Sorgt beim TextBox.GotFocus-Event dafür, dass der Caret am Ende der Eingabe landet
        /// </summary>
        /// <param name="e"></param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            // The caret moves to the end only on focus that is not from a mouse press or from
            // ClosePopup. A click keeps the caret where it was placed, and the refocus after a
            // replacement keeps it after the mention.
            if (!isPressed && !isSuspended)
                CaretIndex = int.MaxValue;
        }

        /// <summary>
        /// Soll Fokus-Verändern in der Textbox verhindern, wenn geklickt wird
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            isPressed = true;
        }

        /// <summary>
        /// Wird für OnPreviewMouseDown benötigt, um nach Klick wieder Funktionalitäten hinzubekommen
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            isPressed = false;
        }

        #region ListBox

        /// <summary>
        /// Wird ausgeführt wenn ein Item der Liste ausgewählt wird
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			// Only a change from one selected item to another rewrites the text, as when arrow
			// keys move through the list. The first selection after the list is filled has no
			// removed item and is skipped, and changes while isPressed is set are ignored.
			try
			{
				// Hier muss mit Suspend gearbeitet werden, weil in der OnTextChanged die Füllung der Combobox erst dann berücksichtigt wird, wenn alle Events abgearbeitet sind.
				if (isSuspended || e.AddedItems.Count == 0 || e.RemovedItems.Count == 0 || mentionStartIndex < 0 || mentionEndIndex < 0 || isPressed)
					return;

				if (!string.IsNullOrEmpty(Text.Substring(mentionStartIndex, mentionEndIndex - mentionStartIndex)))
				{
                    SuspendUpdates();

                    // Bestehende mention löschen
                    Text = Text.Remove(mentionStartIndex, mentionEndIndex - mentionStartIndex);

					// Neue mention einfügen
					string newMentionText = MentionIndicator + GetSelectedDisplayValue(e.AddedItems[0]);
					// Unlike ReplaceSelectedValue, this keeps the indicator and writes the display
					// value. Example: "hi @John" with range 3..8, moving to "Joanna", gives "hi
					// @Joanna". mentionEndIndex then becomes 10, so a later replacement covers the
					// longer name.
					Text = Text.Insert(mentionStartIndex, newMentionText);

					CaretIndex = mentionStartIndex + newMentionText.Length;
					mentionEndIndex = CaretIndex;

                    ResetSuspended();
                }
			}
			catch (Exception)
			{
			}
        }

        /// <summary>
        /// Wird bei Linksklick ausgeführt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnListBoxMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The replacement is queued on the dispatcher and runs after this mouse event.
            // PopupIsOpen is checked again at that point, and a click also appends a trailing
            // space.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (PopupIsOpen)
                {
                    ReplaceSelectedValue();
                    ClosePopup();
                }
            }));
        }

        #endregion ListBox


        #region Popup


        /// <summary>
        /// Hier kann zusätzliches Cleanup stattfinden
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPopupClosed(object sender, EventArgs e)
        {
            // Clearing the selection first raises SelectionChanged with no added items, which
            // OnListBoxSelectionChanged ignores. The -1 indices mark that no mention is active.
            SelectedItem = null;
            _listBox.ItemsSource = null;
            mentionStartIndex = -1;
            mentionEndIndex = -1;
        }

        #endregion Popup


        #endregion Events

        #endregion Methods
    }
}
