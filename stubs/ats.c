/*
 * Stand-in for the telephone exchange at the other end of SoundLoader's serial line: a plain
 * program that answers the upload of a sound fragment, not the exchange's software.
 *
 * `ats COM2`, started in the program's working folder, makes a pseudo-terminal, links its
 * device as ./COM2, keeps the line raw and open, and answers frames until it is stopped. A frame,
 * request or reply, is code1, code2 and the data's length, each a little-endian 16-bit number,
 * then the data. An upload is block 0, 1, ... of a 4-byte header and 256 bytes (0x1288), then
 * the last block (0x1289); the fragment, headers left out, is written to ./COM2.fragment.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define MUSIC_RESET_STREAMS 0x1080
#define MUSIC_GET_STATUS 0x1082
#define MUSIC_WR_BLOCK 0x1288
#define MUSIC_CLOSE_STREAM 0x1289
#define ERROR_RECEPIENT 57860

#define MC_IDLE 1
#define MC_OUT_OF_SEQUENCE 8
#define MC_EXECUTING 12

#define HEADER_LEN 4
#define MAX_FRAGMENT (1 << 20)
#define FREE_SPACE_MS 64000

static volatile sig_atomic_t stopping;
static int line;

static unsigned char upload[MAX_FRAGMENT];	/* the blocks received so far */
static size_t upload_len;
static unsigned expected_block;
static unsigned last_block;
static unsigned char header[HEADER_LEN];	/* variant, 0, type, 0 of the kept fragment */
static size_t kept_len;
static int kept;			/* a fragment from an earlier upload is kept */
static char fragment_name[4096];

static void on_signal(int sig)
{
	stopping = 1;
}

static int read_all(unsigned char *buf, size_t len)
{
	size_t got = 0;
	while (got < len) {
		ssize_t n = read(line, buf + got, len - got);
		if (n <= 0) {
			if (n < 0 && errno == EINTR && !stopping)
				continue;
			return -1;
		}
		got += n;
	}
	return 0;
}

static void put16(unsigned char *p, unsigned v)
{
	p[0] = v & 0xff;
	p[1] = (v >> 8) & 0xff;
}

static void reply(unsigned code1, unsigned code2, const unsigned char *data, size_t len)
{
	unsigned char frame[6 + 12];
	size_t done = 0, total = 6 + len;
	put16(frame, code1);
	put16(frame + 2, code2);
	put16(frame + 4, len);
	if (len)
		memcpy(frame + 6, data, len);
	while (done < total) {
		ssize_t n = write(line, frame + done, total - done);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return;
		done += n;
	}
}

/* A StMusicStatus: cause, fragment type, variant, last block, free space in ms. */
static void reply_status(unsigned code1, unsigned code2, unsigned cause)
{
	unsigned char s[12];
	unsigned free_ms = FREE_SPACE_MS - (kept ? kept_len / 8 : 0);
	put16(s, cause);
	put16(s + 2, kept ? header[2] : 0);
	put16(s + 4, kept ? header[0] : 0);
	put16(s + 6, last_block);
	put16(s + 8, free_ms);
	put16(s + 10, free_ms >> 16);
	reply(code1, code2, s, sizeof s);
}

static void write_fragment(void)
{
	FILE *f = fopen(fragment_name, "wb");
	if (!f) {
		perror(fragment_name);
		return;
	}
	fwrite(upload, 1, upload_len, f);
	fclose(f);
}

/* Takes one block of an upload; returns the status to answer, or 0 for an empty reply. */
static unsigned take_block(unsigned block, const unsigned char *data, size_t len)
{
	unsigned cause = 0;
	if (block != expected_block || len < HEADER_LEN ||
	    upload_len + len - HEADER_LEN > MAX_FRAGMENT)
		return MC_OUT_OF_SEQUENCE;
	if (block == 0) {
		upload_len = 0;
		if (kept) {
			/* The earlier fragment is erased first; the next status request finds it done. */
			kept = 0;
			unlink(fragment_name);
			cause = MC_EXECUTING;
		}
	}
	memcpy(header, data, HEADER_LEN);
	memcpy(upload + upload_len, data + HEADER_LEN, len - HEADER_LEN);
	upload_len += len - HEADER_LEN;
	last_block = block;
	expected_block = block + 1;
	return cause;
}

static void answer(unsigned code1, unsigned code2, const unsigned char *data, size_t len)
{
	unsigned cause;
	switch (code1) {
	case MUSIC_RESET_STREAMS:
		upload_len = 0;
		expected_block = 0;
		reply_status(code1, code2, MC_IDLE);
		break;
	case MUSIC_GET_STATUS:
		reply_status(code1, code2, MC_IDLE);
		break;
	case MUSIC_WR_BLOCK:
		cause = take_block(code2, data, len);
		if (cause)
			reply_status(code1, code2, cause);
		else
			reply(code1, code2, NULL, 0);
		break;
	case MUSIC_CLOSE_STREAM:
		/* Without data the stream ends and the earlier fragment stays. */
		if (len > 0) {
			cause = take_block(code2, data, len);
			if (cause) {
				reply_status(code1, code2, cause);
				break;
			}
			write_fragment();
			kept = 1;
			kept_len = upload_len;
		}
		upload_len = 0;
		expected_block = 0;
		reply(code1, code2, NULL, 0);
		break;
	default:
		reply(ERROR_RECEPIENT, code2, NULL, 0);
	}
}

int main(int argc, char **argv)
{
	static unsigned char data[65536];
	unsigned char head[6];
	struct termios raw;
	struct sigaction sa;
	const char *device;
	int keep_open;

	if (argc != 2) {
		fprintf(stderr, "usage: %s COMn\n", argv[0]);
		return 2;
	}
	snprintf(fragment_name, sizeof fragment_name, "%s.fragment", argv[1]);

	line = posix_openpt(O_RDWR | O_NOCTTY);
	if (line < 0 || grantpt(line) != 0 || unlockpt(line) != 0 || !(device = ptsname(line))) {
		perror("pseudo-terminal");
		return 1;
	}
	/* Holding the device open keeps the line up between the program's connections. */
	keep_open = open(device, O_RDWR | O_NOCTTY);
	if (keep_open < 0 || tcgetattr(keep_open, &raw) != 0) {
		perror(device);
		return 1;
	}
	cfmakeraw(&raw);
	tcsetattr(keep_open, TCSANOW, &raw);

	unlink(argv[1]);
	if (symlink(device, argv[1]) != 0) {
		perror(argv[1]);
		return 1;
	}

	memset(&sa, 0, sizeof sa);
	sa.sa_handler = on_signal;
	sigaction(SIGINT, &sa, NULL);
	sigaction(SIGTERM, &sa, NULL);
	sigaction(SIGHUP, &sa, NULL);

	fprintf(stderr, "ats: answering on %s (%s)\n", argv[1], device);
	while (!stopping && read_all(head, 6) == 0) {
		size_t len = head[4] | head[5] << 8;
		if (read_all(data, len) != 0)
			break;
		answer(head[0] | head[1] << 8, head[2] | head[3] << 8, data, len);
	}
	unlink(argv[1]);
	return 0;
}
