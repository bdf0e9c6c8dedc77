/*
 * Provides a custom-templated WPF window whose title bar and its minimize, maximize/restore, close
 * and cancel-loader buttons are looked up from the control template and wired to handlers each
 * time the template is applied. Callback properties let the owner receive the final bounds and
 * state on closing, and call back in to restore saved bounds, close the window or start a named
 * storyboard. Closing takes two passes: the first OnClosing cancels, asks an IViewModel data
 * context or plays the fade-out, then calls Close again, and the isSuspended flag lets that second
 * pass through. While IsBusy is set, keyboard input other than Alt is swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FaxAssistManager.Interfaces;
using log4net;
using System;
using System.Windows.Media.Animation;
using FaxAssistManager.Helpers;
using System.Windows.Interop;
using System.ComponentModel;

namespace FaxAssistManager.UserControls
{  
	[TemplatePart(Name = "PART_TITLEBAR", Type = typeof(Grid))]
	[TemplatePart(Name = "PART_MINIMIZE", Type = typeof(Button))]
	[TemplatePart(Name = "PART_MAXIMIZE_RESTORE", Type = typeof(Button))]
	[TemplatePart(Name = "PART_CLOSE", Type = typeof(Button))]
	public class FaxWindow : Window
	{	
		#region DependencyProperties 

		/// <summary>
		/// Delegate-typed properties: OnApplyTemplate fills CloseWindow, UpdateRestoreBounds and
		/// BeginAnimationAction with the window's own methods, replacing any earlier value, while
		/// OnWidowClosing and OnCancelLoader come from outside and are only invoked here.
		/// </summary>
		public static readonly DependencyProperty CloseWindowProperty = DependencyProperty.Register("CloseWindow", typeof(Action), typeof(FaxWindow));
		public static readonly DependencyProperty OnWidowClosingProperty = DependencyProperty.Register("OnWidowClosing", typeof(Action<Rect, WindowState>), typeof(FaxWindow));
		public static readonly DependencyProperty UpdateRestoreBoundsProperty = DependencyProperty.Register("UpdateRestoreBounds", typeof(Action<string, string>), typeof(FaxWindow));
		public static readonly DependencyProperty BeginAnimationActionProperty = DependencyProperty.Register("BeginAnimationAction", typeof(Action<string>), typeof(FaxWindow));
		public static readonly DependencyProperty EnableTitleBarProperty = DependencyProperty.Register("EnableTitleBar", typeof(bool), typeof(FaxWindow), new PropertyMetadata(true));
		public static readonly DependencyProperty EnableAnimationProperty = DependencyProperty.Register("EnableAnimation", typeof(bool), typeof(FaxWindow), new PropertyMetadata(true));
		public static readonly DependencyProperty IsDialogWindowProperty = DependencyProperty.Register("IsDialogWindow", typeof(bool), typeof(FaxWindow), new PropertyMetadata(false));
		public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(string), typeof(FaxWindow), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(FaxWindow), new PropertyMetadata(false));
		public static readonly DependencyProperty IsCancellableProperty = DependencyProperty.Register("IsCancellable", typeof(bool), typeof(FaxWindow), new PropertyMetadata(false));
		public static readonly DependencyProperty OnCancelLoaderProperty = DependencyProperty.Register("OnCancelLoader", typeof(Action), typeof(FaxWindow));		

		#endregion

		#region Private Variables

		/// <summary>
		/// Set once a close has been approved and is under way; every later OnClosing then returns
		/// at once so the pending Close() completes. Nothing in this class clears it again.
		/// </summary>
		bool isSuspended;
		private Grid TitleBar;
		Button MinimizeButton, MaximizeButton, CloseButton, CancelLoaderButton;
		DoubleAnimation OpeningAnimation, ClosingAnimation;
		private static readonly ILog log = LogManager.GetLogger(typeof(FaxWindow));

		#endregion

		static FaxWindow()
		{
			// Points the default style key at FaxWindow, so the template comes from a style keyed
			// to this type rather than the one for Window.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FaxWindow), new FrameworkPropertyMetadata(typeof(FaxWindow)));
		}

		public FaxWindow()
		{			
			// Both animations drive Opacity over 350 ms; the closing one also gets a Completed
			// handler in OnClosing that finishes the second closing pass.
			OpeningAnimation = new DoubleAnimation
			{
				From = -1.0,
				To = 1.0,
				Duration = TimeSpan.FromMilliseconds(350.0)
			};
			ClosingAnimation = new DoubleAnimation
			{
				From = 1.0,
				To = -1.0,
				Duration = TimeSpan.FromMilliseconds(350.0)
			};
		}

		#region Public Properties		

		public Action CloseWindow
		{
			get { return (Action)GetValue(CloseWindowProperty); }
			set { SetValue(CloseWindowProperty, value); }
		}

		public Action<Rect, WindowState> OnWidowClosing
		{
			get { return (Action<Rect, WindowState>)GetValue(OnWidowClosingProperty); }
			set { SetValue(OnWidowClosingProperty, value); }
		}

		public Action<string, string> UpdateRestoreBounds
		{
			get { return (Action<string, string>)GetValue(UpdateRestoreBoundsProperty); }
			set { SetValue(UpdateRestoreBoundsProperty, value); }
		}		

		public Action<string> BeginAnimationAction
		{
			get { return (Action<string>)GetValue(BeginAnimationActionProperty); }
			set { SetValue(BeginAnimationActionProperty, value); }
		}

		public bool EnableTitleBar
		{
			get { return (bool)GetValue(EnableTitleBarProperty); }
			set { SetValue(EnableTitleBarProperty, value); }
		}

		public bool EnableAnimation
		{
			get { return (bool)GetValue(EnableAnimationProperty); }
			set { SetValue(EnableAnimationProperty, value); } 
		}

		public bool IsDialogWindow
		{
			get { return (bool)GetValue(IsDialogWindowProperty); }
			set { SetValue(IsDialogWindowProperty, value); }
		}

		public string BusyContent
		{
			get { return (string)GetValue(BusyContentProperty); }
			set { SetValue(BusyContentProperty, value); }
		}

		public bool IsBusy
		{
			get { return (bool)GetValue(IsBusyProperty); }
			set { SetValue(IsBusyProperty, value); }
		}

        public bool IsCancellable
        {
            get { return (bool)GetValue(IsCancellableProperty); }
            set { SetValue(IsCancellableProperty, value); }
        }

		public Action OnCancelLoader
		{
			get { return (Action)GetValue(OnCancelLoaderProperty); }
			set { SetValue(OnCancelLoaderProperty, value); }
		}

		public System.Windows.Forms.DialogResult UserDialogResult { get; set; }

		#endregion
		 
		#region Private Methods

		/// <summary>
		/// The null checks let a template omit any part. SourceInitialized is subscribed here too,
		/// so the UnWireEvents/WireEvents pair on a repeated template application keeps a single
		/// subscription.
		/// </summary>
		private void WireEvents()
		{
			if (TitleBar != null)
			{
				TitleBar.MouseLeftButtonDown += OnTitleBarMouseLeftButtonDown;
			}

			if (MinimizeButton != null)
			{
				MinimizeButton.Click += OnMinimizeButtonClick;
			}

			if (MaximizeButton != null)
			{
				MaximizeButton.Click += OnMaximizeButtonClick;
			}

			if (CloseButton != null)
			{
				CloseButton.Click += OnCloseButtonClick;
			}

			if (CancelLoaderButton != null)
			{
				CancelLoaderButton.Click += OnCancelLoaderButtonClick;
			}

			this.SourceInitialized += OnFaxWindowSourceInitialized;
		}

		private void UnWireEvents()
		{
			if (TitleBar != null)
			{
				TitleBar.MouseLeftButtonDown -= OnTitleBarMouseLeftButtonDown;
			}

			if (MinimizeButton != null)
			{
				MinimizeButton.Click -= OnMinimizeButtonClick;
			}

			if (MaximizeButton != null)
			{
				MaximizeButton.Click -= OnMaximizeButtonClick;
			}

			if (CloseButton != null)
			{
				CloseButton.Click -= OnCloseButtonClick;
			}

			if (CancelLoaderButton != null)
			{
				CancelLoaderButton.Click -= OnCancelLoaderButtonClick;
			}

			this.SourceInitialized -= OnFaxWindowSourceInitialized;
		}

		private void OnCancelLoaderButtonClick(object sender, RoutedEventArgs e)
		{
			if (OnCancelLoader != null)
			{
				OnCancelLoader();
			}
		}

		private void OnFaxWindowSourceInitialized(object sender, System.EventArgs e)
		{  
			// The window handle exists only from SourceInitialized on, so the
			// NativeCode.WindowProc message hook is attached here.
			HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(NativeCode.WindowProc);
		}

		private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}

		private void OnMaximizeButtonClick(object sender, RoutedEventArgs e)
		{
			ProcessMaximize();
		}

		private void OnCloseButtonClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove runs first; on the second click of a double-click, maximize is then
			// toggled, unless the window cannot be resized.
			DragMove();

			if (e.ClickCount == 2 && this.ResizeMode != System.Windows.ResizeMode.NoResize)
			{
				ProcessMaximize();
			}
		}

		/// <summary>
		/// Toggles between Normal and Maximized; from Minimized it also goes to Normal.
		/// </summary>
		private void ProcessMaximize()
		{
			if (this.WindowState == WindowState.Normal)
			{
				this.WindowState = WindowState.Maximized;
				return;
			}

			this.WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Applies a state and bounds saved as strings, e.g. state "Normal" and bound
		/// "100,200,800,600" (x, y, width, height for Rect.Parse). A Maximized state is applied and
		/// the bounds skipped; a Minimized state is not applied, so the window keeps its state but
		/// still gets the bounds. Empty input does nothing, and parse failures are logged as
		/// warnings instead of thrown.
		/// </summary>
		private void OnUpdatRestoreBounds(string bound, string state)
		{
			try
			{
				if (String.IsNullOrEmpty(bound) || String.IsNullOrEmpty(state)) return;

                if (state != WindowState.Minimized.ToString())
                {
                    this.WindowState = (WindowState)Enum.Parse(typeof(WindowState), state);
					if (this.WindowState == WindowState.Maximized) return;
                }

                var restoreBounds = Rect.Parse(bound);
				// Rejects bounds larger than the virtual screen or whose centre lies past its
				// right or bottom edge. With the example, the centre is 200 + 600/2 = 500 down and
				// 100 + 800/2 = 500 across, so both must stay within the virtual screen's height
				// and width.
				bool isMoreThanScreenSize = (restoreBounds.Height > SystemParameters.VirtualScreenHeight ||
							restoreBounds.Width > SystemParameters.VirtualScreenWidth ||
							(restoreBounds.Top + restoreBounds.Height / 2) > SystemParameters.VirtualScreenHeight ||
							(restoreBounds.Left + restoreBounds.Width / 2) > SystemParameters.VirtualScreenWidth);

				if (isMoreThanScreenSize) return;

				this.Height = restoreBounds.Height;
				this.Width = restoreBounds.Width;
				this.Top = restoreBounds.Top;
				this.Left = restoreBounds.Left;

			}
			catch (Exception ex)
			{
				log.Warn(ex.Message, ex);                
			}
		}

		private void BeginAnimation(string storyName)
		{
			if (!String.IsNullOrEmpty(storyName))
			{
				// FindResource throws when no resource has this key; the null check only covers a
				// resource that exists but is not a Storyboard.
				Storyboard story = FindResource(storyName) as Storyboard;

				if (story != null)
				{
					story.Begin();
				}
			}
		}

		#endregion
		 
		#region Ovverides

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Unwiring the old parts first keeps their handlers from staying attached when the
			// template is applied again.
			UnWireEvents();
			TitleBar = GetTemplateChild("PART_TITLEBAR") as Grid;
			MinimizeButton = GetTemplateChild("PART_MINIMIZE") as Button;
			MaximizeButton = GetTemplateChild("PART_MAXIMIZE_RESTORE") as Button;
			CloseButton = GetTemplateChild("PART_CLOSE") as Button;
            // Looked up by the name CancelLoaderButton rather than a PART_ name, and not declared
            // as a TemplatePart.
            CancelLoaderButton = GetTemplateChild("CancelLoaderButton") as Button;
			
			WireEvents();

			// Assigned on every template application, so these callbacks stay null until the
			// template has been applied.
			this.UpdateRestoreBounds = OnUpdatRestoreBounds;
			this.CloseWindow = Close;
			this.BeginAnimationAction = BeginAnimation;
		}

		protected async override void OnClosing(CancelEventArgs e)
		{
			if (isSuspended) return;
			// base.OnClosing raises the Closing event, so its handlers can set e.Cancel before the
			// checks below.
			base.OnClosing(e);

			var viewModel = DataContext as IViewModel;			
			if (viewModel != null)
			{
				// Cancelled before the await, since the close decision must be made synchronously;
				// once CanCloseWindow returns true, the window closes itself with a fresh Close()
				// call.
				e.Cancel = true;

				if (await viewModel.CanCloseWindow())
				{
					isSuspended = true;

					// The re-entry returns at once, so the closing callback runs here.
					if (this.OnWidowClosing != null)
					{
						this.OnWidowClosing(this.RestoreBounds, this.WindowState);
					}

					if (EnableAnimation)
					{
						// Completed calls Close() again, which returns early on isSuspended and
						// lets the window close.
						ClosingAnimation.Completed += (s, _) => Close();
						BeginAnimation(Window.OpacityProperty, ClosingAnimation);
					}
                    else
                    {
                        Close();
                    }

					return;
				}

				// Declined: the window stays open.
				return;
			}

			// Reached when DataContext is not an IViewModel.
			if (this.OnWidowClosing != null)
			{
				this.OnWidowClosing(this.RestoreBounds, this.WindowState);
			}

			// Without animation the close goes ahead in this pass; with it, the close is cancelled
			// and repeated when the fade ends, unless a Closing handler has already cancelled it.
			if (EnableAnimation && !isSuspended && !e.Cancel)
			{
				e.Cancel = true;
				isSuspended = true;
				ClosingAnimation.Completed += (s, _) => Close();
				BeginAnimation(Window.OpacityProperty, ClosingAnimation);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			// Escape closes only windows marked as dialogs, and not while the busy state is set.
			if (e.Key == Key.Escape && IsDialogWindow && !IsBusy)
			{
				Close();
			} 
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			// While busy, every key except Alt is swallowed in the tunnelling phase, so controls
			// under the overlay get no input. Alt arrives as a system key.
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			if (IsBusy && ((key != Key.LeftAlt) && (key != Key.RightAlt)))
			{
				e.Handled = true;
			}
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// The fade-in starts before ShowDialog, which blocks until the window closes and returns
		/// its result; the window is kept off the taskbar unless showInTaskBar is true.
		/// </summary>
		public bool? ShowDialogWindow(bool showInTaskBar = false)
		{
			if (EnableAnimation)
			{
				BeginAnimation(Window.OpacityProperty, OpeningAnimation);
			}
			this.ShowInTaskbar = showInTaskBar;
			return this.ShowDialog(); 
		} 

		#endregion		 
    }
}
