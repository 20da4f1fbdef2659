/*
 * comctl32.c - a stand-in for the Windows DLL comctl32.dll, for running this program on
 * Linux under Mono. Built as libcomctl32.so and placed beside the executables.
 *
 * InitCommonControlsEx succeeds for a structure carrying its own size, as on Windows.
 * Mono then creates the "SysIPAddress32" window of IPAddressBox as a plain text box.
 */
struct init_common_controls_ex {
	unsigned int size;   /* dwSize */
	unsigned int icc;    /* dwICC */
};

int InitCommonControlsEx(const struct init_common_controls_ex *init)
{
	return init != 0 && init->size == sizeof *init;
}
