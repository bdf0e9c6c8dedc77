using System;

namespace FaxAssistManager.UserControls
{
    /// <summary>
    /// Carries the state the SwitchButton moved to. It is set once in the constructor.
    /// </summary>
    public class SwitchedEventArgs : EventArgs
    {
        public SwitchedEventArgs(ActiveStatus activeStatus)
        {
            NewStatus = activeStatus;
        }

        /// <summary>
        /// Gets the new status.
        /// </summary>
        /// <value>
        /// The new status.
        /// </value>
        public ActiveStatus NewStatus { get; private set; }
    }

    /// <summary>
    /// The two sides of a SwitchButton.
    /// </summary>
    public enum ActiveStatus
    {
        Left,
        Right
    }

    public delegate void SwitchedEventHandler(object sender, SwitchedEventArgs e);
}
