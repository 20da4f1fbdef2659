/*
 * user32.c - a stand-in for the Windows DLL user32.dll, for running this program on Linux
 * under Mono. Built as libuser32.so and placed beside the executables.
 *
 * ShowWindow and SetWindowPos only succeed (Mono's WinForms shows and places the form
 * itself). EnableWindow and IsWindowEnabled keep each window's enabled state in a small
 * table of the disabled windows; a window not in it is enabled. EnableWindow returns the
 * previous state as Windows does: nonzero if the window was disabled.
 */
#include <pthread.h>

#define MAX_DISABLED 1024

static void *disabled[MAX_DISABLED];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find(void *hwnd)
{
	int i;

	for (i = 0; i < count; i++)
		if (disabled[i] == hwnd)
			return i;
	return -1;
}

int ShowWindow(void *hwnd, int cmd_show)
{
	(void)hwnd; (void)cmd_show;
	return 1;
}

int SetWindowPos(void *hwnd, void *insert_after, int x, int y, int cx, int cy, unsigned int flags)
{
	(void)hwnd; (void)insert_after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
	return 1;
}

int IsWindowEnabled(void *hwnd)
{
	int enabled;

	pthread_mutex_lock(&lock);
	enabled = find(hwnd) < 0;
	pthread_mutex_unlock(&lock);
	return enabled;
}

int EnableWindow(void *hwnd, int enable)
{
	int i, was_disabled;

	pthread_mutex_lock(&lock);
	i = find(hwnd);
	was_disabled = i >= 0;
	if (enable && was_disabled)
		disabled[i] = disabled[--count];
	else if (!enable && !was_disabled && count < MAX_DISABLED)
		disabled[count++] = hwnd;
	pthread_mutex_unlock(&lock);
	return was_disabled;
}
