/*
 * Stand-in helper, not part of the driver: loaded with LD_PRELOAD into the process that runs
 * the driver, so that Mono's SerialPort can open the stand-in KKT's pseudo-terminal.
 * SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET; a pseudo-terminal answers ENOTTY.
 * Those modem-line calls then succeed with no line set; every other call passes through.
 *
 *   gcc -shared -fPIC -o stubs/ttyioctl.so stubs/ttyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}
