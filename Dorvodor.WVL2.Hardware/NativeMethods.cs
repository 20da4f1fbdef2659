#region Imports

using System;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// Platform invoke declarations for the Win32 functions used by this library.
	/// </summary>
	/// <remarks>
	/// <p>
	/// The library is named "kernel32" rather than "kernel32.dll": Windows loads either name, while
	/// Mono maps "kernel32.dll" to its own internals, so only "kernel32" reaches a libkernel32.so
	/// beside the executable.
	/// </p>
	/// <p>
	/// Strings are marshalled as <see cref="CharSet.Ansi"/>, which binds the A functions on Windows
	/// and passes UTF-8 char* strings under Mono.
	/// </p>
	/// </remarks>
	internal static class NativeMethods
	{
		#region kernel32

		/// <summary>
		/// Retrieves a string from the specified section in an initialization file.
		/// </summary>
		/// <param name="section">The name of the section containing the key name.</param>
		/// <param name="key">The name of the key whose associated string is to be retrieved.</param>
		/// <param name="defaultValue">The string returned if the key cannot be found; null gives an empty string.</param>
		/// <param name="value">Receives the retrieved string.</param>
		/// <param name="size">The size of <paramref name="value"/> in characters.</param>
		/// <param name="file">The name of the initialization file.</param>
		/// <returns>The number of characters copied to <paramref name="value"/>, not including the terminating null character.</returns>
		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		internal static extern uint GetPrivateProfileString(string section, string key, string defaultValue,
			StringBuilder value, uint size, string file);

		/// <summary>
		/// Copies a string into the specified section of an initialization file.
		/// </summary>
		/// <param name="section">The name of the section to which the string will be copied; created if missing.</param>
		/// <param name="key">The name of the key to be associated with a string; null deletes the section.</param>
		/// <param name="value">The string to be written to the file; null deletes the key.</param>
		/// <param name="file">The name of the initialization file; created if missing.</param>
		/// <returns><see langword="true"/> if the string was copied to the file; otherwise, <see langword="false"/>.</returns>
		[DllImport("kernel32", CharSet = CharSet.Ansi)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool WritePrivateProfileString(string section, string key, string value, string file);

		#endregion
	}
}
