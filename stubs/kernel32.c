/*
 * Stand-in for Windows' kernel32 serial calls, for machines without kernel32 (Linux here).
 * It holds only the functions that Win32SerialPort calls through DllImport, and does their work
 * on this machine's terminal devices with POSIX calls. A handle is a file descriptor, and bool
 * results are 4-byte ints, as the marshaller reads them. stubs/kernel32.targets builds it.
 */
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

typedef int BOOL;

/* Windows' own DCB, 28 bytes. */
typedef struct {
	uint32_t DCBLength;
	uint32_t BaudRate;
	uint32_t Flags;
	uint16_t wReserved;
	uint16_t XonLim;
	uint16_t XoffLim;
	uint8_t ByteSize;
	uint8_t Parity;   /* 0 to 4: none, odd, even, mark, space */
	uint8_t StopBits; /* 0 to 2: one, one and a half, two */
	char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;

typedef struct {
	uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	uint32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
	uint32_t Flags, cbInQue, cbOutQue;
} COMSTAT;

#define PURGE_TXCLEAR 0x4
#define PURGE_RXCLEAR 0x8
#define SETDTR 5
#define CLRDTR 6

static const struct { uint32_t rate; speed_t speed; } speeds[] = {
	{ 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 },
	{ 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 },
	{ 460800, B460800 }, { 921600, B921600 }
};
static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 }; /* ByteSize 5 to 8 */
#define COUNT(a) (sizeof(a) / sizeof((a)[0]))

/* The name is \\.\ followed by a device path on this machine, such as /dev/ttyUSB0. */
intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t attributes, void *template_file)
{
	const char *prefix = "\\\\.\\";
	if (strncmp(name, prefix, strlen(prefix)) == 0) { name += strlen(prefix); }
	return open(name, O_RDWR | O_NOCTTY); /* -1 is INVALID_HANDLE_VALUE */
}

BOOL CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}

/* The timeouts are all zero, so a read waits until every byte asked for has come. */
BOOL ReadFile(intptr_t handle, uint8_t *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
	*done = 0;
	while (*done < count) {
		ssize_t n = read((int)handle, buffer + *done, count - *done);
		if (n < 0) { return 0; }
		if (n == 0) { break; }
		*done += (uint32_t)n;
	}
	return 1;
}

BOOL WriteFile(intptr_t handle, const uint8_t *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
	*done = 0;
	while (*done < count) {
		ssize_t n = write((int)handle, buffer + *done, count - *done);
		if (n < 0) { return 0; }
		*done += (uint32_t)n;
	}
	return 1;
}

BOOL GetCommState(intptr_t handle, DCB *dcb)
{
	struct termios t;
	size_t i;
	if (tcgetattr((int)handle, &t) != 0) { return 0; }
	dcb->DCBLength = sizeof(DCB);
	dcb->BaudRate = 0;
	for (i = 0; i < COUNT(speeds); i++) {
		if (speeds[i].speed == cfgetospeed(&t)) { dcb->BaudRate = speeds[i].rate; }
	}
	for (i = 0; i < COUNT(sizes); i++) {
		if (sizes[i] == (t.c_cflag & CSIZE)) { dcb->ByteSize = (uint8_t)(5 + i); }
	}
	if (!(t.c_cflag & PARENB)) { dcb->Parity = 0; }
	else if (t.c_cflag & CMSPAR) { dcb->Parity = (t.c_cflag & PARODD) ? 3 : 4; }
	else { dcb->Parity = (t.c_cflag & PARODD) ? 1 : 2; }
	dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
	return 1;
}

/* Puts the line in raw mode with the DCB's baud rate, byte size, parity and stop bits. */
BOOL SetCommState(intptr_t handle, const DCB *dcb)
{
	struct termios t;
	speed_t speed = 0;
	size_t i;
	for (i = 0; i < COUNT(speeds); i++) {
		if (speeds[i].rate == dcb->BaudRate) { speed = speeds[i].speed; }
	}
	if (speed == 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8) { return 0; }
	if (tcgetattr((int)handle, &t) != 0) { return 0; }
	cfmakeraw(&t);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
	t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5];
	if (dcb->Parity != 0) { t.c_cflag |= PARENB; }
	if (dcb->Parity == 1 || dcb->Parity == 3) { t.c_cflag |= PARODD; }
	if (dcb->Parity >= 3) { t.c_cflag |= CMSPAR; }
	if (dcb->StopBits >= 1) { t.c_cflag |= CSTOPB; } /* 1.5 has no POSIX form and gives two */
	cfsetispeed(&t, speed);
	cfsetospeed(&t, speed);
	return tcsetattr((int)handle, TCSANOW, &t) == 0;
}

BOOL GetCommTimeouts(intptr_t handle, COMMTIMEOUTS *timeouts)
{
	memset(timeouts, 0, sizeof(*timeouts));
	return 1;
}

BOOL ClearCommError(intptr_t handle, uint32_t *errors, COMSTAT *stat)
{
	int waiting;
	if (ioctl((int)handle, FIONREAD, &waiting) != 0) { return 0; }
	*errors = 0;
	memset(stat, 0, sizeof(*stat));
	stat->cbInQue = (uint32_t)waiting;
	return 1;
}

BOOL PurgeComm(intptr_t handle, uint32_t flags)
{
	if ((flags & PURGE_RXCLEAR) && (flags & PURGE_TXCLEAR)) { return tcflush((int)handle, TCIOFLUSH) == 0; }
	if (flags & PURGE_RXCLEAR) { return tcflush((int)handle, TCIFLUSH) == 0; }
	if (flags & PURGE_TXCLEAR) { return tcflush((int)handle, TCOFLUSH) == 0; }
	return 1;
}

BOOL EscapeCommFunction(intptr_t handle, int function)
{
	int dtr = TIOCM_DTR;
	if (function == SETDTR) { return ioctl((int)handle, TIOCMBIS, &dtr) == 0; }
	if (function == CLRDTR) { return ioctl((int)handle, TIOCMBIC, &dtr) == 0; }
	return 0;
}
