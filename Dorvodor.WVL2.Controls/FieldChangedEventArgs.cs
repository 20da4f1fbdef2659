#region Imports

using System;

#endregion

namespace Dorvodor.WVL2.Controls
{
	/// <summary>
	/// Represents the method that handles the <see cref="IPAddressBox.FieldChanged"/> event.
	/// </summary>
	public delegate void FieldChangedEventHandler(object sender, FieldChangedEventArgs e);

	/// <summary>
	/// The four fields of an address, numbered as IPM_SETRANGE takes them.
	/// </summary>
	public enum IPField
	{
		First = 0,
		Second = 1,
		Third = 2,
		Fourth = 3
	}

	/// <summary>
	/// Provides data for the <see cref="IPAddressBox.FieldChanged"/> event.
	/// </summary>
	public class FieldChangedEventArgs : EventArgs
	{
		private int field;
		private int value;

		/// <summary>
		/// Initializes a new instance of the <see cref="FieldChangedEventArgs"/> class.
		/// </summary>
		/// <param name="field">The field that changed.</param>
		/// <param name="value">The new value of the field.</param>
		public FieldChangedEventArgs(int field, int value)
		{
			this.field = field;
			this.value = value;
		}

		/// <summary>
		/// Gets the field that changed.
		/// </summary>
		public int Field
		{
			get
			{
				return this.field;
			}
		}

		/// <summary>
		/// Gets the new value of the field.
		/// </summary>
		public int Value
		{
			get
			{
				return this.value;
			}
		}
	}
}
