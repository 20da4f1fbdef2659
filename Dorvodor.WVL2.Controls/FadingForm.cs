#region Imports

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace Dorvodor.WVL2.Controls
{
	/// <summary>
	/// Represents a <see cref="Form"/> which fades in and out on show and hide or on close respectively.
	/// </summary>
	public class FadingForm : Form
	{
		/// <summary>
		/// Opacity is rounded to this many decimals before the end checks in timerFade_Tick,
		/// because the value read back after repeated steps need not land exactly on 0 or 1.
		/// </summary>
		private const int FADE_PRECISION = 3;

		#region Members

		private IContainer components;
		private System.Windows.Forms.Timer timerFade;
		private System.Windows.Forms.Timer timerAutoClose;
		private bool fadeIn;
		private bool fadeOut;
		private bool autoClose;
		private bool forceClose;
		private bool showing;
		private bool showWithoutActivation;
		private double fadeRate;

		#endregion

		#region Implementation/Overrides

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// Both timers were created in components, so disposing the container stops and
			// releases them.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = (new System.ComponentModel.Container());
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FadingForm));
			this.timerFade = new System.Windows.Forms.Timer(this.components);
			this.timerAutoClose = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// timerFade
			// 
			this.timerFade.Tick += new System.EventHandler(this.timerFade_Tick);
			// 
			// timerAutoClose
			// 
			this.timerAutoClose.Interval = 3000;
			this.timerAutoClose.Tick += new System.EventHandler(this.timerAutoClose_Tick);
			// 
			// FadingForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "FadingForm";
			this.ResumeLayout(false);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="FadingForm"/> class.
		/// </summary>
		public FadingForm()
		{
			this.InitializeComponent();
			// Matches the DefaultValue of FadeRate. With the Timer's default 100 ms interval, a
			// full fade takes about ten ticks, roughly one second.
			this.fadeRate = 0.1;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets whether the form closes automatically.
		/// </summary>
		[Category("Behavior")]
		[Description("Indicates whether the form closes automatically after a specified duration.")]
		[DefaultValue(false)]
		public bool AutoClose
		{
			get
			{
				return this.autoClose;
			}
			set
			{
				this.autoClose = value;
			}
		}

		/// <summary>
		/// Gets or sets the duration in milliseconds that the form should be displayed for before automatically
		/// closing.
		/// </summary>
		[Category("Behavior")]
		[Description("Specifies the number of milliseconds to show the form before it closes automatically.")]
		[DefaultValue(3000)]
		public int AutoCloseDuration
		{
			get
			{
				return this.timerAutoClose.Interval;
			}
			set
			{
				this.timerAutoClose.Interval = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to fade in when the form is displayed.
		/// </summary>
		[Category("Appearance")]
		[Description("Indicates whether the form fades in when shown.")]
		[DefaultValue(false)]
		public bool FadeIn
		{
			get
			{
				return this.fadeIn;
			}
			set
			{
				this.fadeIn = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to fade out when the form is hidden or closed.
		/// </summary>
		[Category("Appearance")]
		[Description("Indicates whether the form fades out when hidden or closed.")]
		[DefaultValue(false)]
		public bool FadeOut
		{
			get
			{
				return this.fadeOut;
			}
			set
			{
				this.fadeOut = value;
			}
		}

		/// <summary>
		/// Gets or sets the rate at which to fade in or out.
		/// </summary>
		/// <remarks>
		/// <p>
		/// Lower values will cause a slower fade rate while higher values will cause a faster fade rate.
		/// </p>
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">Value is less than zero or greater than one.</exception>
		[Category("Appearance")]
		[Description("Indicates the rate at which fading occurs.")]
		[DefaultValue(0.1)]
		public double FadeRate
		{
			get
			{
				return this.fadeRate;
			}
			set
			{
				// Zero is accepted: OnLoad then shows the form at once and OnFormClosing closes it at
				// once, instead of fading.
				if (value < 0 || value > 1)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				this.fadeRate = value;
			}
		}

		/// <summary>
		/// Gets the creation parameters used when creating the window.
		/// </summary>
		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams createParams = base.CreateParams;

				// The composited style is skipped while hosted in a designer. It paints the form
				// and its children double-buffered, which reduces flicker while opacity changes.
				if (this.Site == null ||	// Site is not set.
					!this.Site.DesignMode)	// Component is not in design mode.
				{	// Enable the composition style.
					createParams.ExStyle |= (int)(NativeMethods.WS_EX.WS_EX_COMPOSITED);
				}

				return createParams;
			}
		}

		/// <summary>
		/// Gets whether the window is shown without activating it; true once ShowNotification has
		/// shown it.
		/// </summary>
		protected override bool ShowWithoutActivation
		{
			get
			{
				return this.showWithoutActivation;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Raises the <see cref="Control.ControlAdded"/> event.
		/// </summary>
		/// <param name="e">An <see cref="ControlEventArgs"/> that contains the event data.</param>
		protected override void OnControlAdded(ControlEventArgs e)
		{
			// Child mouse events are forwarded so that hovering over a child counts as hovering
			// over the form. Moving onto a child raises the form's MouseLeave, and the child's
			// MouseEnter then cancels the fade it started.
			e.Control.MouseEnter += Control_MouseEnter;
			e.Control.MouseLeave += Control_MouseLeave;
			base.OnControlAdded(e);
		}

		/// <summary>
		/// Raises the <see cref="Control.ControlRemoved"/> event.
		/// </summary>
		/// <param name="e">An <see cref="ControlEventArgs"/> that contains the event data.</param>
		protected override void OnControlRemoved(ControlEventArgs e)
		{
			// Removed controls are unhooked so they no longer pause or start the fade.
			e.Control.MouseEnter -= Control_MouseEnter;
			e.Control.MouseLeave -= Control_MouseLeave;
			base.OnControlRemoved(e);
		}

		/// <summary>
		/// Raises the <see cref="Form.FormClosing"/> event.
		/// </summary>
		/// <param name="e">A <see cref="FormClosingEventArgs"/> that contains the event data.</param>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only user closes are deferred, and this includes Close called from code. forceClose
			// lets the second Close from the fade timer through. With a zero rate opacity would
			// never reach zero, so without that check the close would be cancelled without end.
			if (e.CloseReason == CloseReason.UserClosing &&	// The form is closing from user action.
				!this.forceClose &&							// The form should not be forcibly closed.
				this.fadeOut &&								// The form should fade out when closing.
				this.fadeRate > 0)							// The form has a valid fade rate.
			{
				// timerFade_Tick retries the close once opacity reaches zero.
				e.Cancel = true;						// Cancel the close because we need to fade.
				this.showing = false;					// The form is no longer being shown.
				this.timerFade.Start();					// Start the fade timer.
			}

			base.OnFormClosing(e);
		}

		/// <summary>
		/// Raises the <see cref="Control.Load"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnLoad(EventArgs e)
		{
			// With a zero rate opacity would never rise, so the form is then shown at once.
			if (this.fadeIn &&						// The form should fade in.
				this.fadeRate > 0)					// The form has a valid fade rate.
			{
				this.SuspendLayout();
				// Opacity is zeroed before base.OnLoad so the form starts invisible and the tick
				// raises it step by step.
				this.Opacity = 0d;					// The form is not visible.
				this.ResumeLayout();
				this.showing = true;				// The form is being shown.
				this.timerFade.Start();				// Start the fade timer.
			}
			else if (this.autoClose)				// The form is fully visible and should auto close.
			{
				this.timerAutoClose.Start();		// Start the auto close timer.
			}

			base.OnLoad(e);
		}

		/// <summary>
		/// Raises the <see cref="Control.MouseEnter"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnMouseEnter(EventArgs e)
		{
			// Hovering keeps the form on screen: any fade is halted, the auto close countdown
			// stops, and opacity is restored at once.
			this.timerFade.Stop();			// Stop the fade timer.
			this.timerAutoClose.Stop();		// Stop the auto close timer.
			this.Opacity = 1d;				// The form is fully visible.
			base.OnMouseEnter(e);
		}

		/// <summary>
		/// Raises the <see cref="Control.MouseLeave"/> event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnMouseLeave(EventArgs e)
		{
			// With FadeOut set, leaving fades the form out and closes it. Otherwise the auto close
			// countdown that entering stopped starts again.
			this.showing = false;			// The form is no longer being shown.
			if (this.fadeOut)				// The form should fade out.
			{
				this.timerFade.Start();		// Start the fade timer.
			}
			else if (this.autoClose)		// The form should auto close.
			{
				this.timerAutoClose.Start();	// Start the auto close timer.
			}
			base.OnMouseLeave(e);
		}

		/// <summary>
		/// Shows the <see cref="FadingForm"/> without activating it.
		/// </summary>
		public void ShowNotification()
		{
			// Display the form without activating it.
			NativeMethods.ShowWindow(this.Handle, (int)NativeMethods.SW.SW_SHOWNOACTIVATE);

			// Set the form as top most without activating it.
			NativeMethods.SetWindowPos(this.Handle, NativeMethods.HWND_TOPMOST, this.Left, this.Top, this.Width,
				this.Height, NativeMethods.SWP_NOACTIVATE);


			// Keeps the Windows Forms visible state in step with the window already shown natively
			// above. ShowWithoutActivation keeps this from activating the window.
			this.showWithoutActivation = true;
			base.Show();
		}

		private void Control_MouseEnter(object sender, EventArgs e)
		{
			this.OnMouseEnter(e);
		}

		private void Control_MouseLeave(object sender, EventArgs e)
		{
			this.OnMouseLeave(e);
		}

		/// <summary>
		/// Each tick moves opacity by fadeRate. Form.Opacity clamps to 0..1, so an overshooting
		/// last step such as 0.95 + 0.1 still ends at 1.
		/// </summary>
		private void timerFade_Tick(object sender, EventArgs e)
		{
			// Round the opacity to a useful precision to avoid comparing against invalid double values.
			double rounded = Math.Round(this.Opacity, FADE_PRECISION, MidpointRounding.ToEven);

			if (this.showing)								// The form is being shown.
			{
				if (this.fadeIn)							// The form should fade in.
				{
					if (rounded < 1d)						// The form is not fully visible.
					{
						this.Opacity += this.fadeRate;		// Increase the opacity.
					}
					else									// The form is fully visible.
					{
						this.timerFade.Stop();				// Stop the fade timer.

						// After a fade in, AutoCloseDuration counts from full opacity. Without one,
						// OnLoad starts the auto close timer.
						if (rounded >= 1d && this.autoClose)// The form is fully visible and should auto close.
						{
							this.timerAutoClose.Start();	// Start the auto close timer.
						}
					}
				}
			}
			else											// The form is being hidden or closed.
			{
				if (this.fadeOut)							// The form should fade out.
				{
					if (rounded > 0d)						// The form is not fully transparent.
					{
						this.Opacity -= this.fadeRate;		// Decrease the opacity.
					}
					else									// The form is fully transparent.
					{
						this.timerFade.Stop();				// Stop the fade timer.
						// This is set before Close so OnFormClosing lets the close through instead
						// of cancelling it and restarting the fade.
						this.forceClose = true;				// The form should be forcibly closed.
						this.Close();						// Close the form.
					}
				}
			}
		}

		private void timerAutoClose_Tick(object sender, EventArgs e)
		{
			// This goes through OnFormClosing as a user close, so with FadeOut set the form fades
			// before it closes.
			this.Close();			// Close the form.
		}

		#endregion
	}
}
