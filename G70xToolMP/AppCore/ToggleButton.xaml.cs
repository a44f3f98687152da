/*
 * A two-label switch view: tapping flips State, which enables the label matching the new value,
 * raises it above the other, then raises Toggled with that value. Both labels are kept at three
 * quarters of the grid width. The constructor sets State to true after InitializeComponent, which
 * the labels need to exist.
 */
using System;
using Microsoft.Maui.Controls;

namespace G70xToolMP.AppCore
{
	public partial class ToggleButton : ContentView
    {
		public event EventHandler<bool>? Toggled;

		protected bool state;
		public bool State
		{
			get
			{
				return state;
			}
			set
			{
				// Only a real change updates the labels and raises Toggled, so assigning the
				// current value does nothing.
				if (this.state != value)
				{
					this.state = value;

					this.falseLabel.IsEnabled = !this.state;
					this.trueLabel.IsEnabled = this.state;

					this.falseLabel.ZIndex = this.state? 0 : 1;
					this.trueLabel.ZIndex = this.state? 1 : 0;

					this.Toggled?.Invoke(this, this.state);
				}
			}
		}

		public string FalseText
		{
			set
			{
				this.falseLabel.Text = value;
			}
		}

		public string TrueText
		{
			set
			{
				this.trueLabel.Text = value;
			}
		}

		public ToggleButton()
		{
			this.InitializeComponent();
			this.State = true;

			this.grid.SizeChanged += Grid_SizeChanged;
		}

		private void Grid_SizeChanged(object? sender, EventArgs e)
		{
			if (sender is Grid grid)
			{
				// For example, a grid 200 units wide gives each label a requested width of 150.
				this.trueLabel.WidthRequest = grid.Width * 0.75;
				this.falseLabel.WidthRequest = grid.Width * 0.75;
			}
		}

		void TapGestureRecognizer_Tapped(System.Object sender, TappedEventArgs e)
		{
			this.State = !this.State;
		}
	}
}
