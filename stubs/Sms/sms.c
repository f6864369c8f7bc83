/* Stand-in for the phone's SMS radio: the sms.dll calls (SmsOpen, SmsClose, SmsSendMessage,
 * SmsReadMessage) and coredll.dll calls (CreateEvent, CloseHandle, SetWindowText) that
 * 003_GalviraSms makes on the device, and the device's mail-rule plug-in that hands incoming SMS
 * to the window titled "Galvira.Sms.SubscriberWindow". GalviraSms.dll.config maps both DLL names
 * to this library under Mono. Folder: $GALVIRA_SMS_DIR, else ~/.galvira-sms.
 * - A sent SMS becomes a file in sent/: the address on the first line, then the text (UTF-8).
 * - A file put into inbox/ (same layout: sender, then text; names starting with '.' are skipped
 *   until renamed) is handed to that window as the plug-in does, WM_COPYDATA with "text\0sender\0"
 *   in the device's 32-bit COPYDATASTRUCT, through Mono's Windows Forms, then deleted.
 * Receive mode (SmsReadMessage) is not provided. */
#define _GNU_SOURCE
#include <dirent.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define S_OK 0u
#define E_NOTIMPL 0x80004001u
#define E_INVALIDARG 0x80070057u
#define SMS_E_INVALIDPROTOCOL 0x81FF0001u
#define SMS_E_MISC 0x81FF0200u

/* Mono's embedding API, exported by the mono executable. */
void *mono_domain_get(void);
void *mono_thread_attach(void *domain);
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *ns, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int params);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

static unsigned s_nHandles, s_nMessages;
static intptr_t s_hWindow;
static void *s_pDomain;
static int s_fWatching;

static void _Dir(char *sPath, const char *sSub)
{
	const char *sDir = getenv("GALVIRA_SMS_DIR");
	if (sDir != NULL && *sDir != 0)
		snprintf(sPath, 1024, "%s", sDir);
	else
		snprintf(sPath, 1024, "%s/.galvira-sms", getenv("HOME") ? getenv("HOME") : ".");
	mkdir(sPath, 0755);
	strcat(sPath, sSub);
	mkdir(sPath, 0755);
}

static size_t _Convert(const char *sTo, const char *sFrom, char *pIn, size_t cbIn, char *pOut, size_t cbOut)
{
	size_t cbFree = cbOut;
	iconv_t aConv = iconv_open(sTo, sFrom);
	iconv(aConv, &pIn, &cbIn, &pOut, &cbFree);
	iconv_close(aConv);
	return cbOut - cbFree;
}

uint32_t SmsOpen(const char *sProtocol, uint32_t nModes, uint32_t *phSms, void **phEvent)
{
	if (strcmp(sProtocol, "Microsoft Text SMS Protocol") != 0)
		return SMS_E_INVALIDPROTOCOL;
	if (nModes != 1 && nModes != 2)
		return E_INVALIDARG;
	*phSms = __sync_add_and_fetch(&s_nHandles, 1);
	return S_OK;
}

uint32_t SmsClose(uint32_t hSms)
{
	return S_OK;
}

uint32_t SmsSendMessage(uint32_t hSms, const uint8_t *pSmsc, const uint8_t *pAddress, void *pValidity,
	const uint8_t *pData, uint32_t cbData, const uint8_t *pProvider, uint32_t cbProvider,
	int nEncoding, uint32_t nOptions, uint32_t *pnMessageId)
{
	char sPath[1200], sText[4096];
	size_t cbAddress = 0;
	while (cbAddress < 256 && (pAddress[4 + cbAddress] | pAddress[5 + cbAddress]) != 0)
		cbAddress += 2;
	*pnMessageId = __sync_add_and_fetch(&s_nMessages, 1);
	_Dir(sPath, "/sent");
	sprintf(sPath + strlen(sPath), "/%ld-%d-%08u.txt", (long)time(NULL), (int)getpid(), *pnMessageId);
	FILE *pFile = fopen(sPath, "w");
	if (pFile == NULL)
		return SMS_E_MISC;
	fwrite(sText, 1, _Convert("UTF-8", "UTF-16LE", (char *)pAddress + 4, cbAddress, sText, sizeof(sText)), pFile);
	fputc('\n', pFile);
	fwrite(sText, 1, _Convert("UTF-8", "UTF-16LE", (char *)pData, cbData, sText, sizeof(sText)), pFile);
	fclose(pFile);
	return S_OK;
}

uint32_t SmsReadMessage(uint32_t hSms, void *pSmsc, void *pAddress, void *pTime, void *pBuffer,
	uint32_t cbBuffer, void *pProvider, uint32_t cbProvider, uint32_t *pcbRead)
{
	return E_NOTIMPL;
}

void *CreateEvent(void *pAttributes, int fManualReset, int fInitialState, const char *sName)
{
	return (void *)1;
}

int CloseHandle(void *hObject)
{
	return 1;
}

/* Hands one inbox file to the subscriber window, on a thread of its own that ends afterwards (Mono
 * does not exit while a thread it once knew lives on). The window reads the data after the call
 * returns (Mono's SendMessage from another thread does not wait), so the page is not freed.
 * Pointers in the device's COPYDATASTRUCT are 32 bits wide, hence MAP_32BIT. */
static char s_vbFile[16384];
static size_t s_cbFile;

static void *_Deliver(void *pArg)
{
	char *pFile = s_vbFile;
	size_t cbFile = s_cbFile;
	char *pBody = memchr(pFile, '\n', cbFile);
	if (pBody == NULL)
		return NULL;
	*pBody++ = 0;
	size_t cbMap = 2 * cbFile + 32;
	uint32_t *pCopyData = mmap(NULL, cbMap, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
	if (pCopyData == MAP_FAILED)
		return NULL;
	char *pData = (char *)(pCopyData + 4);
	size_t cb = _Convert("UTF-16LE", "UTF-8", pBody, pFile + cbFile - pBody, pData, cbMap - 24) + 2;
	cb += _Convert("UTF-16LE", "UTF-8", pFile, strlen(pFile), pData + cb, cbMap - 24 - cb) + 2;
	pCopyData[1] = (uint32_t)cb;
	pCopyData[2] = (uint32_t)(uintptr_t)pData;

	mono_thread_attach(s_pDomain);
	void *pClass = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "XplatUI");
	intptr_t hWnd = s_hWindow, nWParam = 0, nLParam = (intptr_t)pCopyData;
	int32_t nMsg = 0x4A; /* WM_COPYDATA */
	void *vpArgs[] = { &hWnd, &nMsg, &nWParam, &nLParam };
	void *pException = NULL;
	mono_runtime_invoke(mono_class_get_method_from_name(pClass, "SendMessage", 4), NULL, vpArgs, &pException);
	return NULL;
}

static void *_Watch(void *pArg)
{
	char sPath[1200], sFile[1500];
	pthread_t aThread;
	for (;;)
	{
		usleep(200000);
		_Dir(sPath, "/inbox");
		DIR *pDir = opendir(sPath);
		struct dirent *pEntry;
		while (pDir != NULL && (pEntry = readdir(pDir)) != NULL)
		{
			if (pEntry->d_name[0] == '.')
				continue;
			snprintf(sFile, sizeof(sFile), "%s/%s", sPath, pEntry->d_name);
			FILE *pFile = fopen(sFile, "r");
			if (pFile == NULL)
				continue;
			s_cbFile = fread(s_vbFile, 1, sizeof(s_vbFile), pFile);
			fclose(pFile);
			unlink(sFile);
			if (pthread_create(&aThread, NULL, _Deliver, NULL) == 0)
				pthread_join(aThread, NULL);
		}
		if (pDir != NULL)
			closedir(pDir);
	}
	return NULL;
}

/* The device's mail-rule plug-in finds the window by this title; it is watched from then on, and
 * messages go to it in the application domain that made it. */
int SetWindowText(intptr_t hWnd, const char *sText)
{
	if (strcmp(sText, "Galvira.Sms.SubscriberWindow") != 0)
		return 1;
	s_hWindow = hWnd;
	s_pDomain = mono_domain_get();
	if (__sync_bool_compare_and_swap(&s_fWatching, 0, 1))
	{
		pthread_t aThread;
		pthread_create(&aThread, NULL, _Watch, NULL);
		pthread_detach(aThread);
	}
	return 1;
}
