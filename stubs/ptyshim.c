/*
 * Stand-in for the modem lines of a real serial port (not part of the library).
 *
 * Mono's SerialPort asks for the modem lines with ioctl TIOCMGET and TIOCMSET when it opens a
 * port. A pseudo-terminal has none and the kernel answers ENOTTY, so Open throws
 * "Inappropriate ioctl for device". Loaded with LD_PRELOAD, this wraps ioctl: for those two
 * requests only, where the real call fails with ENOTTY, it answers as a port with no modem
 * lines (TIOCMGET gives 0, TIOCMSET succeeds). Every other call goes to the real ioctl.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...) = 0;
	va_list args;
	void *argp;
	int result;

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	va_start(args, request);
	argp = va_arg(args, void *);
	va_end(args);

	result = real_ioctl(fd, request, argp);
	if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
	{
		if (request == TIOCMGET)
			*(int *)argp = 0;
		errno = 0;
		return 0;
	}
	return result;
}
