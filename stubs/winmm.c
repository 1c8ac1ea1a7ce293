/*
 * Stand-in for the sound device behind Windows' Winmm.dll, for running SoundLoader's preview off
 * Windows: PlaySound only. SoundLoader.exe.config maps Winmm.dll to this library (libwinmm.so).
 * It plays nothing: it reads and checks the WAVE file it is given and prints on standard error
 * one line of what it would play, or that playback stopped.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef int BOOL;

#define SND_LOOP 0x0008
#define SND_PURGE 0x0040
#define SND_FILENAME 0x00020000

static uint32_t le32(const unsigned char *p)
{
	return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static unsigned le16(const unsigned char *p)
{
	return p[0] | p[1] << 8;
}

/* Finds the fmt and data chunks of a RIFF WAVE file; returns 0 when it is not one. */
static int read_wave(FILE *f, unsigned char fmt[16], uint32_t *data_len)
{
	unsigned char head[12], chunk[8];
	int have_fmt = 0;
	if (fread(head, 1, 12, f) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4))
		return 0;
	while (fread(chunk, 1, 8, f) == 8) {
		uint32_t len = le32(chunk + 4);
		if (!memcmp(chunk, "fmt ", 4)) {
			if (len < 16 || fread(fmt, 1, 16, f) != 16)
				return 0;
			have_fmt = 1;
			len -= 16;
		} else if (!memcmp(chunk, "data", 4)) {
			*data_len = len;
			return have_fmt;
		}
		if (fseek(f, len + (len & 1), SEEK_CUR) != 0)
			return 0;
	}
	return 0;
}

BOOL PlaySound(const char *sound, void *module, int flags)
{
	unsigned char fmt[16];
	uint32_t data_len = 0;
	unsigned block;
	FILE *f;
	int ok;

	if (flags & SND_PURGE) {
		fprintf(stderr, "PlaySound: playback stopped\n");
		return 1;
	}
	if (!(flags & SND_FILENAME) || !sound || !(f = fopen(sound, "rb")))
		return 0;
	ok = read_wave(f, fmt, &data_len);
	fclose(f);
	if (!ok)
		return 0;
	block = le16(fmt + 12);
	fprintf(stderr, "PlaySound: %s, format %u, %u channel(s), %u Hz, %u bits, %u samples, %s\n",
		sound, le16(fmt), le16(fmt + 2), le32(fmt + 4), le16(fmt + 14),
		block ? data_len / block : 0, (flags & SND_LOOP) ? "looping" : "once");
	return 1;
}
