using System;
using System.Windows;
using System.Windows.Controls;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// The template should provide both radio buttons. A missing part is tolerated, but that side
    /// then raises no Switched event.
    /// </summary>
    [TemplatePart(Name = "PART_LeftButton", Type = typeof(RadioButton))]
    [TemplatePart(Name = "PART_RightButton", Type = typeof(RadioButton))]
    public class SwitchButton : Control
    {
        #region Private Member

        private RadioButton _leftButton;
        private RadioButton _rightButton;

        #endregion

        #region Dependency Property

        public static readonly DependencyProperty RightContentProperty =
                DependencyProperty.Register("RightContent", typeof(string),
                typeof(SwitchButton), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LeftContentProperty =
            DependencyProperty.Register("LeftContent", typeof(string),
            typeof(SwitchButton), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Starts as Left, and applying the template sets it back to Left.
        /// </summary>
        public static readonly DependencyProperty ActiveStatusProperty =
                DependencyProperty.Register("ActiveStatus", typeof(ActiveStatus),
                typeof(SwitchButton), new PropertyMetadata(ActiveStatus.Left));

        #endregion

        #region Event

        /// <summary>
        /// Raised only when the user checks a button, never when the template is applied.
        /// </summary>
        public event SwitchedEventHandler Switched;

        #endregion

        #region Constructor

        /// <summary>
        /// Points the default style key at this type, so the control takes the style defined for
        /// SwitchButton.
        /// </summary>
        static SwitchButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SwitchButton),
                      new FrameworkPropertyMetadata(typeof(SwitchButton)));
        }

        #endregion

        #region Property

        public string RightContent
        {
            get { return (string)GetValue(RightContentProperty); }
            set { SetValue(RightContentProperty, value); }
        }

        public string LeftContent
        {
            get { return (string)GetValue(LeftContentProperty); }
            set { SetValue(LeftContentProperty, value); }
        }

        public ActiveStatus ActiveStatus
        {
            get { return (ActiveStatus)GetValue(ActiveStatusProperty); }
            set { SetValue(ActiveStatusProperty, value); }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />.
        ///  In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unwiring the old parts first keeps each handler attached only once, whether the
            // same or new parts come back from a re-applied template.
            UnWireEvents();
            _leftButton = GetTemplateChild("PART_LeftButton") as RadioButton;
            _rightButton = GetTemplateChild("PART_RightButton") as RadioButton;

            WireEvents();

            //Checks the left button by default
            ResetActiveStatus(ActiveStatus.Left, true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Wires the events.
        /// </summary>
        private void WireEvents()
        {
            if (_leftButton != null)
            {
                _leftButton.Checked += LeftButtonChecked;
            }

            if (_rightButton != null)
            {
                _rightButton.Checked += RightButtonChecked;
            }
        }

        /// <summary>
        /// Unwires the events.
        /// </summary>
        private void UnWireEvents()
        {
            if (_leftButton != null)
            {
                _leftButton.Checked -= LeftButtonChecked;
            }

            if (_rightButton != null)
            {
                _rightButton.Checked -= RightButtonChecked;
            }
        }

        /// <summary>
        /// Executes when the right button is checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void RightButtonChecked(object sender, RoutedEventArgs e)
        {
            ResetActiveStatus(ActiveStatus.Right);
        }

        /// <summary>
        /// Executes when the left button is checked
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void LeftButtonChecked(object sender, RoutedEventArgs e)
        {
            ResetActiveStatus(ActiveStatus.Left);
        }

        /// <summary>
        /// Resets the active status and raise switched event.
        /// </summary>
        /// <param name="activeStatus">The active status.</param>
        /// <param name="skipEvent">If set to True, skip the event.</param>
        private void ResetActiveStatus(ActiveStatus activeStatus, bool skipEvent = false)
        {
            // Any value other than Right is stored as Left.
            if (activeStatus == ActiveStatus.Right)
            {
                ActiveStatus = ActiveStatus.Right;
            }
            else
            {
                ActiveStatus = ActiveStatus.Left;
            }

            // skipEvent lets the initial reset set the state without notifying listeners.
            if (!skipEvent)
            {
                RaiseSwitchedEvent(ActiveStatus);
            }
        }

        /// <summary>
        /// Raises the switched event
        /// </summary>
        /// <param name="activeStatus">The active status.</param>
        private void RaiseSwitchedEvent(ActiveStatus activeStatus)
        {
            SwitchedEventArgs switchedEventArgs = new SwitchedEventArgs(activeStatus);
            // With no subscribers, the event is not raised.
            if (Switched != null)
            {
                Switched(this, switchedEventArgs);
            }
        }

        #endregion
    }
}
