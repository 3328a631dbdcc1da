/* Stand-in for Windows CE's coredll.dll: a plain replacement, not the real library, that gives
   the serial-port calls the libraries make (through CEAPI) over Linux ttys and termios.
   CreateFile("COMn:") opens the tty whose path is in the environment variable COMn.
   Built into libcoredll.so, which Mono loads for coredll.dll. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define EV_RXCHAR 0x0001
#define EV_TXEMPTY 0x0004
#define WAIT_MS 100   /* WaitCommEvent returns with no event after this, so listening loops see Close */
#define TXEMPTY_MS 20 /* the transmitter reads as empty this long after a write has been handed over */

typedef struct { /* CEAPI.DCB */
	int DCBlength;
	unsigned BaudRate, Flags;
	unsigned short wReserved, XonLim, XoffLim;
	unsigned char ByteSize, Parity, StopBits;
	signed char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	unsigned short wReserved1;
} DCB;

typedef struct { /* CEAPI.COMMTIMEOUTS, in milliseconds */
	unsigned ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
		WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static struct port { int handle, fd, mask, txpending; long long txdone; COMMTIMEOUTS timeouts; } ports[64];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int next_handle = 1; /* handles count up, so a closed handle is never taken for a new port */
static __thread int last_error;

static const struct { unsigned rate; speed_t speed; } speeds[] = {
	{50, B50}, {75, B75}, {110, B110}, {134, B134}, {150, B150}, {200, B200}, {300, B300},
	{600, B600}, {1200, B1200}, {1800, B1800}, {2400, B2400}, {4800, B4800}, {9600, B9600},
	{19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
	{460800, B460800}, {921600, B921600}};

static long long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* keeps the error for GetLastError; returns FALSE, so fail(error) - 1 is INVALID_HANDLE_VALUE */
static int fail(int error)
{
	last_error = error;
	return 0;
}

static int win_error(int err)
{
	return err == ENOENT || err == ENOTTY ? ERROR_FILE_NOT_FOUND
		: err == EACCES || err == EPERM ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE;
}

/* the open port behind a handle, or NULL with ERROR_INVALID_HANDLE */
static struct port *find(int handle)
{
	struct port *found = NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < 64 && !found; i++)
		if (ports[i].handle == handle && handle > 0)
			found = &ports[i];
	pthread_mutex_unlock(&lock);
	if (!found)
		last_error = ERROR_INVALID_HANDLE;
	return found;
}

int CreateFile(const char *name, unsigned access, int share, int security, int disposition, int flags, int templ)
{
	char var[32];
	struct termios tio;
	size_t len = strcspn(name, ":");
	if (len >= sizeof var)
		return fail(ERROR_FILE_NOT_FOUND) - 1;
	memcpy(var, name, len);
	var[len] = 0;
	const char *path = getenv(var);
	if (!path)
		return fail(ERROR_FILE_NOT_FOUND) - 1;
	int fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (fd < 0)
		return fail(win_error(errno)) - 1;
	if (tcgetattr(fd, &tio) != 0) {
		int error = win_error(errno);
		close(fd);
		return fail(error) - 1;
	}
	cfmakeraw(&tio);
	tio.c_cflag |= CLOCAL | CREAD;
	tcsetattr(fd, TCSANOW, &tio);
	pthread_mutex_lock(&lock);
	int handle = -1;
	for (int i = 0; i < 64 && handle == -1; i++)
		if (ports[i].handle == 0) {
			memset(&ports[i], 0, sizeof ports[i]);
			ports[i].fd = fd;
			handle = ports[i].handle = next_handle++;
		}
	pthread_mutex_unlock(&lock);
	if (handle == -1) {
		close(fd);
		last_error = ERROR_GEN_FAILURE;
	}
	return handle;
}

int CloseHandle(int handle)
{
	struct port *p = find(handle);
	if (!p)
		return 0;
	pthread_mutex_lock(&lock);
	int fd = p->fd;
	p->handle = 0;
	pthread_mutex_unlock(&lock);
	close(fd);
	return 1;
}

int GetLastError(void)
{
	return last_error;
}

int GetCommTimeouts(int handle, COMMTIMEOUTS *timeouts)
{
	struct port *p = find(handle);
	if (!p)
		return 0;
	*timeouts = p->timeouts;
	return 1;
}

int SetCommTimeouts(int handle, COMMTIMEOUTS *timeouts)
{
	struct port *p = find(handle);
	if (!p)
		return 0;
	p->timeouts = *timeouts;
	return 1;
}

/* applies rate, byte size, parity, stop bits and RTS/CTS or XON/XOFF; false when the tty
   refuses any of them */
int SetCommState(int handle, DCB *dcb)
{
	struct port *p = find(handle);
	struct termios tio, check;
	speed_t speed = 0;
	static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
	static const tcflag_t parities[] = {0, PARENB | PARODD, PARENB, PARENB | CMSPAR | PARODD, PARENB | CMSPAR};
	const tcflag_t cmask = CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS;
	if (!p)
		return 0;
	for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
		if (speeds[i].rate == dcb->BaudRate)
			speed = speeds[i].speed;
	if (!speed || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
		return fail(ERROR_INVALID_PARAMETER);
	if (tcgetattr(p->fd, &tio) != 0)
		return fail(win_error(errno));
	cfsetispeed(&tio, speed);
	cfsetospeed(&tio, speed);
	tio.c_cflag = (tio.c_cflag & ~cmask) | sizes[dcb->ByteSize - 5] | parities[dcb->Parity]
		| (dcb->StopBits ? CSTOPB : 0)
		| ((dcb->Flags >> 2 & 1) || (dcb->Flags >> 12 & 3) == 2 ? CRTSCTS : 0); /* fOutxCtsFlow, fRtsControl */
	tio.c_iflag = (tio.c_iflag & ~(IXON | IXOFF | INPCK))
		| (dcb->Flags >> 8 & 1 ? IXON : 0) | (dcb->Flags >> 9 & 1 ? IXOFF : 0) /* fOutX, fInX */
		| (dcb->Flags >> 1 & 1 ? INPCK : 0);                                   /* fParity */
	tio.c_cc[VSTART] = dcb->XonChar;
	tio.c_cc[VSTOP] = dcb->XoffChar;
	if (tcsetattr(p->fd, TCSANOW, &tio) != 0 || tcgetattr(p->fd, &check) != 0)
		return fail(win_error(errno));
	if ((check.c_cflag & cmask) != (tio.c_cflag & cmask) || cfgetospeed(&check) != speed
		|| (check.c_iflag & (IXON | IXOFF)) != (tio.c_iflag & (IXON | IXOFF)))
		return fail(ERROR_INVALID_PARAMETER);
	return 1;
}

/* gathers bytes until the line is quiet for ReadIntervalTimeout, within the total timeout;
   with no read timeouts set it waits, as Windows does, for all count bytes (or for CloseHandle) */
int ReadFile(int handle, unsigned char *buffer, int count, int *read_count, int overlapped)
{
	struct port *p = find(handle);
	*read_count = 0;
	if (!p)
		return 0;
	COMMTIMEOUTS t = p->timeouts;
	unsigned total = t.ReadTotalTimeoutMultiplier * count + t.ReadTotalTimeoutConstant;
	long long deadline = now_ms() + total;
	int got = 0, fd = p->fd, forever = !total && !t.ReadIntervalTimeout;
	while (got < count) {
		int wait = -1;
		if (total) {
			wait = (int)(deadline - now_ms());
			if (wait <= 0)
				break;
		}
		if (got > 0 && t.ReadIntervalTimeout && (wait < 0 || (int)t.ReadIntervalTimeout < wait))
			wait = t.ReadIntervalTimeout;
		if (forever)
			wait = 10; /* in slices, so that CloseHandle ends the read */
		struct pollfd pfd = {fd, POLLIN, 0};
		int ready = poll(&pfd, 1, wait);
		if (ready == 0 && forever && p->handle == handle)
			continue;
		if (ready <= 0 || !(pfd.revents & POLLIN))
			break;
		ssize_t n = read(fd, buffer + got, count - got);
		if (n < 0 && errno != EAGAIN) {
			*read_count = got;
			return fail(win_error(errno));
		}
		if (n <= 0)
			break;
		got += n;
	}
	*read_count = got;
	return 1;
}

int WriteFile(int handle, const unsigned char *buffer, int count, int *written, int overlapped)
{
	struct port *p = find(handle);
	*written = 0;
	if (!p)
		return 0;
	int done = 0;
	while (done < count) {
		ssize_t n = write(p->fd, buffer + done, count - done);
		if (n < 0 && errno != EAGAIN) {
			*written = done;
			return fail(win_error(errno));
		}
		if (n > 0)
			done += n;
		else {
			struct pollfd pfd = {p->fd, POLLOUT, 0};
			poll(&pfd, 1, 10);
		}
	}
	p->txdone = now_ms();
	p->txpending = done > 0;
	*written = done;
	return 1;
}

int SetCommMask(int handle, int mask)
{
	struct port *p = find(handle);
	if (!p)
		return 0;
	p->mask = mask;
	return 1;
}

/* EV_RXCHAR while bytes wait and EV_TXEMPTY (if the mask asks for it) once written bytes have
   drained, both in one wait when both hold; no event after WAIT_MS */
int WaitCommEvent(int handle, int *event, void *overlapped)
{
	struct port *p = find(handle);
	*event = 0;
	if (!p)
		return 0;
	for (long long end = now_ms() + WAIT_MS; now_ms() < end && p->handle == handle;) {
		int waiting = 0, queued = 0;
		if ((p->mask & EV_RXCHAR) && ioctl(p->fd, FIONREAD, &waiting) == 0 && waiting > 0)
			*event |= EV_RXCHAR;
		if ((p->mask & EV_TXEMPTY) && p->txpending && now_ms() - p->txdone >= TXEMPTY_MS
			&& ioctl(p->fd, TIOCOUTQ, &queued) == 0 && queued == 0) {
			p->txpending = 0;
			*event |= EV_TXEMPTY;
		}
		if (*event)
			return 1;
		struct pollfd pfd = {p->fd, POLLIN, 0};
		if (poll(&pfd, 1, 10) != 0 && !((p->mask & EV_RXCHAR) && (pfd.revents & POLLIN)))
			usleep(10000); /* hung up, or readable but not asked for: don't spin */
	}
	return 1;
}
