/*
 * Stand-in for the handheld's fingerprint scanner library (MUGPDACogentMi3c.dll), built with gcc as
 * an ELF shared object under the same file name so that the dialog's DllImport finds it under Mono.
 * The finger on the glass is the bitmap named by the environment variable MI3C_FINGER, read at each
 * call: unset or a missing file is no finger (-25), a file that is not a BMP is a device fault (-1),
 * else a good frame. fnSaveToFileFP writes the last good frame to Mi3cFinger.bmp in the current folder.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_FINGER -25
#define DEVICE_FAULT -1

static int g_bInited, g_bOpen;
static unsigned char *g_pFrame;
static long g_lFrameSize;

/* Reads the finger bitmap into *ppData; returns 0, NO_FINGER or DEVICE_FAULT. */
static int ReadFinger(unsigned char **ppData, long *plSize)
{
	const char *sFile = getenv("MI3C_FINGER");
	FILE *pFile;
	if (sFile == NULL || (pFile = fopen(sFile, "rb")) == NULL) return NO_FINGER;
	fseek(pFile, 0, SEEK_END);
	*plSize = ftell(pFile);
	rewind(pFile);
	*ppData = malloc(*plSize > 0 ? *plSize : 1);
	if (fread(*ppData, 1, *plSize, pFile) != (size_t)*plSize || *plSize < 26 || memcmp(*ppData, "BM", 2) != 0)
	{
		fclose(pFile);
		free(*ppData);
		return DEVICE_FAULT;
	}
	fclose(pFile);
	return 0;
}

static long ReadInt32(const unsigned char *p)
{
	return (long)(int)(p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24);
}

int fnInitFP(void *hWnd, unsigned short *piImageWidth, unsigned short *piImageHeight)
{
	unsigned char *pData;
	long lSize;
	if (ReadFinger(&pData, &lSize) == 0)
	{
		*piImageWidth = (unsigned short)labs(ReadInt32(pData + 18));
		*piImageHeight = (unsigned short)labs(ReadInt32(pData + 22));
		free(pData);
	}
	g_bInited = 1;
	return 0;
}

int fnDeInitFP(void)
{
	g_bInited = g_bOpen = 0;
	free(g_pFrame);
	g_pFrame = NULL;
	return 0;
}

int fnOpenCameraFP(void)
{
	if (!g_bInited) return DEVICE_FAULT;
	g_bOpen = 1;
	return 0;
}

int fnCloseCameraFP(void)
{
	if (!g_bOpen) return DEVICE_FAULT;
	g_bOpen = 0;
	return 0;
}

int fnCaptureFP(void)
{
	unsigned char *pData;
	long lSize;
	int iRC;
	if (!g_bOpen) return DEVICE_FAULT;
	iRC = ReadFinger(&pData, &lSize);
	if (iRC != 0) return iRC;
	free(g_pFrame);
	g_pFrame = pData;
	g_lFrameSize = lSize;
	return 0;
}

int fnSaveToFileFP(void)
{
	FILE *pFile;
	if (g_pFrame == NULL || (pFile = fopen("Mi3cFinger.bmp", "wb")) == NULL) return DEVICE_FAULT;
	fwrite(g_pFrame, 1, g_lFrameSize, pFile);
	return fclose(pFile) == 0 ? 0 : DEVICE_FAULT;
}
