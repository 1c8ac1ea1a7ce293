/*
 * Stand-in for the serial port calls of Windows' kernel32.dll, for running TCommClass off
 * Windows. CommClass.dll.config maps kernel32.dll to this library (libkernel32.so).
 * Only the calls that TCommClass makes are here, with the argument layout of its DllImports:
 * handles are ints (-1 is INVALID_HANDLE_VALUE), BOOL is a 4-byte int, and the DCB is the
 * 28-byte structure in TCommClass's field order. A port name is opened as the file it names,
 * so "COM2" is ./COM2 in the working folder (stubs/ats links one there).
 */
#include <asm/termbits.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;

typedef struct {
	uint32_t DCBlength;
	uint32_t BaudRate;
	uint32_t flags;
	uint16_t wReserved;
	uint16_t XonLim;
	uint16_t XoffLim;
	uint8_t ByteSize;
	uint8_t Parity;
	uint8_t StopBits;
	uint8_t XonChar;
	uint8_t XoffChar;
	uint8_t ErrorChar;
	uint8_t EofChar;
	uint8_t EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	int ReadIntervalTimeout;
	int ReadTotalTimeoutMultiplier;
	int ReadTotalTimeoutConstant;
	int WriteTotalTimeoutMultiplier;
	int WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

#define MAX_HANDLES 1024
#define PURGE_TXCLEAR 0x0004
#define PURGE_RXCLEAR 0x0008
#define CLRRTS 4
#define SETDTR 5

/* The time-outs that SetCommTimeouts keeps, by handle. */
static COMMTIMEOUTS timeouts[MAX_HANDLES];

int CreateFile(const char *name, unsigned int access, int share, int security, int disposition,
	       int flags, int templ)
{
	/* O_NONBLOCK only so that opening does not wait for a carrier; reads and writes block. */
	int fd = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (fd < 0)
		return -1;
	if (fd >= MAX_HANDLES) {
		close(fd);
		return -1;
	}
	/* Share mode 0 is exclusive: the port cannot be opened again while this handle holds it. */
	if (share == 0 && flock(fd, LOCK_EX | LOCK_NB) != 0) {
		close(fd);
		return -1;
	}
	fcntl(fd, F_SETFL, 0);
	timeouts[fd] = (COMMTIMEOUTS){0};
	return fd;
}

static int valid(int h)
{
	return h >= 0 && h < MAX_HANDLES;
}

static speed_t speed_code(unsigned int baud)
{
	switch (baud) {
	case 9600: return B9600;
	case 19200: return B19200;
	case 38400: return B38400;
	case 57600: return B57600;
	case 115200: return B115200;
	default: return BOTHER;
	}
}

BOOL GetCommState(int h, DCB *dcb)
{
	struct termios2 t;
	if (!valid(h) || ioctl(h, TCGETS2, &t) != 0)
		return 0;
	dcb->BaudRate = t.c_ospeed;
	dcb->ByteSize = (t.c_cflag & CSIZE) == CS7 ? 7 : (t.c_cflag & CSIZE) == CS6 ? 6
		      : (t.c_cflag & CSIZE) == CS5 ? 5 : 8;
	dcb->Parity = !(t.c_cflag & PARENB) ? 0 : (t.c_cflag & PARODD) ? 1 : 2;
	dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
	return 1;
}

/* Raw mode with the DCB's speed, byte size, parity (0 none, 1 odd, 2 even, 3 mark, 4 space)
 * and stop bits (0 one, 1 one and a half, 2 two). */
BOOL SetCommState(int h, DCB *dcb)
{
	struct termios2 t;
	static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
	if (!valid(h) || ioctl(h, TCGETS2, &t) != 0)
		return 0;
	if (dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return 0;
	t.c_iflag = dcb->Parity ? INPCK : IGNPAR;
	t.c_oflag = 0;
	t.c_lflag = 0;
	t.c_cflag = CREAD | CLOCAL | sizes[dcb->ByteSize - 5] | speed_code(dcb->BaudRate);
	if (dcb->Parity)
		t.c_cflag |= PARENB;
	if (dcb->Parity == 1 || dcb->Parity == 3)
		t.c_cflag |= PARODD;
	if (dcb->Parity >= 3)
		t.c_cflag |= CMSPAR;
	if (dcb->StopBits)
		t.c_cflag |= CSTOPB;
	t.c_ispeed = t.c_ospeed = dcb->BaudRate;
	t.c_cc[VMIN] = 1;
	t.c_cc[VTIME] = 0;
	return ioctl(h, TCSETS2, &t) == 0;
}

BOOL GetCommTimeouts(int h, COMMTIMEOUTS *t)
{
	if (!valid(h))
		return 0;
	*t = timeouts[h];
	return 1;
}

BOOL SetCommTimeouts(int h, COMMTIMEOUTS *t)
{
	if (!valid(h))
		return 0;
	timeouts[h] = *t;
	return 1;
}

static long long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Returns when count bytes have come, or when the total read time-out has passed, with the
 * number that came. A total of 0 waits without limit, as on Windows. A line that reports an
 * error, such as one whose other end has gone, fails. */
BOOL ReadFile(int h, unsigned char *buf, int count, int *read_count, int overlapped)
{
	long long total, deadline;
	int got = 0;
	if (!valid(h))
		return 0;
	total = timeouts[h].ReadTotalTimeoutConstant +
		(long long)timeouts[h].ReadTotalTimeoutMultiplier * count;
	deadline = now_ms() + total;
	while (got < count) {
		struct pollfd p = {h, POLLIN, 0};
		long long left = total ? deadline - now_ms() : -1;
		int n;
		if (total && left <= 0)
			break;
		n = poll(&p, 1, (int)left);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			break;
		n = read(h, buf + got, count - got);
		if (n < 0 && errno == EINTR)
			continue;
		if (n < 0) {
			*read_count = got;
			return 0;
		}
		if (n == 0)
			break;
		got += n;
	}
	*read_count = got;
	return 1;
}

BOOL WriteFile(int h, const unsigned char *buf, int count, int *written, int overlapped)
{
	int done = 0;
	*written = 0;
	if (!valid(h))
		return 0;
	while (done < count) {
		int n = write(h, buf + done, count - done);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			break;
		done += n;
	}
	*written = done;
	return done == count;
}

BOOL CloseHandle(int h)
{
	return valid(h) && close(h) == 0;
}

BOOL PurgeComm(int h, unsigned short flags)
{
	int ok = 1;
	if (!valid(h))
		return 0;
	if (flags & PURGE_RXCLEAR)
		ok &= ioctl(h, TCFLSH, TCIFLUSH) == 0;
	if (flags & PURGE_TXCLEAR)
		ok &= ioctl(h, TCFLSH, TCOFLUSH) == 0;
	return ok;
}

/* Waits until the output has been sent. */
BOOL FlushFileBuffers(int h)
{
	return valid(h) && ioctl(h, TCSBRK, 1) == 0;
}

/* Sets DTR or clears RTS; a line without modem lines, such as a pseudo-terminal, says no. */
BOOL EscapeCommFunction(int h, unsigned short func)
{
	int bits;
	if (!valid(h))
		return 0;
	if (func == SETDTR) {
		bits = TIOCM_DTR;
		return ioctl(h, TIOCMBIS, &bits) == 0;
	}
	if (func == CLRRTS) {
		bits = TIOCM_RTS;
		return ioctl(h, TIOCMBIC, &bits) == 0;
	}
	return 0;
}
