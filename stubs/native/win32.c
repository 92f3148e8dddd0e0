/* Stands in for the Windows calls TalkMail makes itself (advapi32 CredReadW, CredWriteW, CredDeleteW, CredFree;
   user32 NotifyWinEvent, ShowWindow, SetWindowPos, SetForegroundWindow, GetForegroundWindow, GetWindowThreadProcessId,
   AttachThreadInput, BringWindowToTop, IsChild, RegisterHotKey, UnregisterHotKey; kernel32 GetCurrentThreadId; winmm PlaySound and waveOut) under
   Mono on Linux. src/App.config's dllmaps send the DllImports here. Credentials are kept, unencrypted but readable by
   the user only, in ~/.TalkMail-credentials. Window calls go to Mono's own window layer. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <errno.h>
#include <pthread.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;   /* CharSet.Unicode strings are UTF-16, whatever wchar_t is here */

typedef struct {
	DWORD Flags, Type;
	WCHAR *TargetName, *Comment;
	DWORD LastWrittenLow, LastWrittenHigh;
	DWORD CredentialBlobSize;
	uint8_t *CredentialBlob;
	DWORD Persist, AttributeCount;
	void *Attributes;
	WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void path(char *p, size_t n, const char *suffix)
{
	const char *home = getenv("HOME");
	snprintf(p, n, "%s/.TalkMail-credentials%s", home ? home : ".", suffix);
}

/* One credential a line: type, persist, last written, then target, comment, user name and secret as hex ("-": none). */
static void put_hex(FILE *f, const void *p, size_t n)
{
	if (!p || !n) { fputs(" -", f); return; }
	fputc(' ', f);
	for (size_t i = 0; i < n; i++) fprintf(f, "%02x", ((const uint8_t *)p)[i]);
}

static size_t unhex(const char *h, uint8_t *out)
{
	size_t n = 0;
	if (strcmp(h, "-") == 0) return 0;
	for (; h[0] && h[1]; h += 2) { unsigned b; sscanf(h, "%2x", &b); if (out) out[n] = (uint8_t)b; n++; }
	return n;
}

/* Splits a line into its 7 fields; true if it holds a credential of this type and target (ASCII letters matched without case, as Windows does). */
static int fields(char *line, char **f, DWORD type, const WCHAR *target)
{
	int n = 0;
	char *rest = NULL;
	for (char *t = strtok_r(line, " \n", &rest); t && n < 7; t = strtok_r(NULL, " \n", &rest)) f[n++] = t;
	if (n < 7 || strtoul(f[0], NULL, 10) != type) return 0;
	size_t len = wlen(target);
	if (strlen(f[3]) != len * 4) return 0;
	for (size_t i = 0; i < len; i++) {
		unsigned lo, hi;
		sscanf(f[3] + i * 4, "%2x%2x", &lo, &hi);
		WCHAR a = (WCHAR)(lo | hi << 8), b = target[i];
		if (a < 128 && b < 128 ? (a | 32 * (a >= 'A' && a <= 'Z')) != (b | 32 * (b >= 'A' && b <= 'Z')) : a != b) return 0;
	}
	return 1;
}

/* Copies the store without the target's line, adding add's line if given; -1 when the store can't be written. */
static int rewrite(const WCHAR *target, DWORD type, const CREDENTIALW *add)
{
	char p[4096], tmp[4096], *line = NULL, *copy, *f[7];
	size_t cap = 0;
	int found = 0;
	path(p, sizeof p, "");
	path(tmp, sizeof tmp, ".new");
	int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
	FILE *in = fopen(p, "r"), *out = fd < 0 ? NULL : fdopen(fd, "w");
	if (!out) { if (in) fclose(in); return -1; }
	while (in && getline(&line, &cap, in) > 0) {
		copy = strdup(line);
		if (fields(copy, f, type, target)) found++;
		else fputs(line, out);
		free(copy);
	}
	free(line);
	if (in) fclose(in);
	if (add) {
		uint64_t now = ((uint64_t)time(NULL) + 11644473600ULL) * 10000000ULL;   /* FILETIME: 100 ns since 1601 */
		fprintf(out, "%u %u %llu", add->Type, add->Persist, (unsigned long long)now);
		put_hex(out, add->TargetName, wlen(add->TargetName) * 2);
		put_hex(out, add->Comment, wlen(add->Comment) * 2);
		put_hex(out, add->UserName, wlen(add->UserName) * 2);
		put_hex(out, add->CredentialBlob, add->CredentialBlobSize);
		fputc('\n', out);
	}
	if (fclose(out) != 0 || rename(tmp, p) != 0) { unlink(tmp); return -1; }
	return found;
}

BOOL CredWriteW(const CREDENTIALW *c, DWORD flags)
{
	(void)flags;
	if (!c || !c->TargetName || !c->TargetName[0]) { errno = ERROR_INVALID_PARAMETER; return 0; }
	return rewrite(c->TargetName, c->Type, c) >= 0;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
	(void)flags;
	int found = rewrite(target, type, NULL);
	if (found <= 0) { errno = ERROR_NOT_FOUND; return 0; }
	return 1;
}

/* One allocation holds the CREDENTIALW, its strings and its secret, so CredFree frees it all. */
static WCHAR *take_string(const char *h, uint8_t **at)
{
	if (strcmp(h, "-") == 0) return NULL;
	WCHAR *s = (WCHAR *)*at;
	size_t n = unhex(h, *at);
	s[n / 2] = 0;
	*at += n + 2;
	return s;
}

BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **credential)
{
	char p[4096], *line = NULL, *f[7];
	size_t cap = 0;
	CREDENTIALW *c = NULL;
	(void)flags;
	path(p, sizeof p, "");
	FILE *in = fopen(p, "r");
	while (in && !c && getline(&line, &cap, in) > 0) {
		if (!fields(line, f, type, target)) continue;
		c = calloc(1, sizeof *c + strlen(f[3]) / 2 + strlen(f[4]) / 2 + strlen(f[5]) / 2 + strlen(f[6]) / 2 + 6);
		uint8_t *at = (uint8_t *)(c + 1);
		unsigned long long written = strtoull(f[2], NULL, 10);
		c->Type = type;
		c->Persist = (DWORD)strtoul(f[1], NULL, 10);
		c->LastWrittenLow = (DWORD)written;
		c->LastWrittenHigh = (DWORD)(written >> 32);
		c->TargetName = take_string(f[3], &at);
		c->Comment = take_string(f[4], &at);
		c->UserName = take_string(f[5], &at);
		c->CredentialBlobSize = (DWORD)unhex(f[6], at);
		c->CredentialBlob = c->CredentialBlobSize ? at : NULL;
	}
	free(line);
	if (in) fclose(in);
	if (!c) { errno = ERROR_NOT_FOUND; return 0; }
	*credential = c;
	return 1;
}

void CredFree(void *buffer) { free(buffer); }

/* ---- user32: each call is handed to Mono's own window layer, System.Windows.Forms.XplatUI, which does for the
   windows of Mono's Windows Forms what user32 does on Windows. The embedding calls come from the mono program itself. */
typedef struct _MonoObject MonoObject;
extern void *mono_image_loaded(const char *name) __attribute__((weak));
extern void *mono_class_from_name(void *image, const char *name_space, const char *name) __attribute__((weak));
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count) __attribute__((weak));
extern MonoObject *mono_runtime_invoke(void *method, void *obj, void **params, MonoObject **exc) __attribute__((weak));
extern void *mono_object_unbox(MonoObject *obj) __attribute__((weak));

/* Runs XplatUI.name(args); NULL when it can't be run or throws. */
static MonoObject *xplatui(const char *name, int argc, void **args)
{
	void *image = mono_image_loaded ? mono_image_loaded("System.Windows.Forms") : NULL;
	void *klass = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
	void *method = klass ? mono_class_get_method_from_name(klass, name, argc) : NULL;
	MonoObject *exc = NULL, *result = method ? mono_runtime_invoke(method, NULL, args, &exc) : NULL;
	return exc ? NULL : result;
}

static intptr_t as_handle(MonoObject *o) { return o ? *(intptr_t *)mono_object_unbox(o) : 0; }
static BOOL as_bool(MonoObject *o) { return o && *(uint8_t *)mono_object_unbox(o); }

/* There is no WinEvent hook here for a screen reader to listen with, so there is no one to tell. */
void NotifyWinEvent(DWORD event, intptr_t hwnd, int object_id, int child_id)
{
	(void)event; (void)hwnd; (void)object_id; (void)child_id;
}

/* Returns whether the window was visible before. SW_HIDE hides; every other command shows, the NOACTIVATE/NA ones without activating. */
BOOL ShowWindow(intptr_t hwnd, int cmd)
{
	uint8_t show = cmd != 0, activate = cmd != 0 && cmd != 4 && cmd != 7 && cmd != 8;
	BOOL was = as_bool(xplatui("IsVisible", 1, (void *[]){ &hwnd }));
	xplatui("SetVisible", 3, (void *[]){ &hwnd, &show, &activate });
	return was;
}

BOOL SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
	uint8_t yes = 1, no = 0, activate = !(flags & 0x10);   /* SWP_NOACTIVATE */
	intptr_t none = 0;
	if ((flags & 0x3) != 0x3) {   /* SWP_NOSIZE and SWP_NOMOVE both: neither changes */
		if (flags & 0x3) {         /* one of them: that part stays as it is */
			int cur[6];
			uint8_t top_level = as_handle(xplatui("GetParent", 2, (void *[]){ &hwnd, &no })) == 0;
			xplatui("GetWindowPos", 8, (void *[]){ &hwnd, &top_level, &cur[0], &cur[1], &cur[2], &cur[3], &cur[4], &cur[5] });
			if (flags & 0x2) { x = cur[0]; y = cur[1]; }
			if (flags & 0x1) { cx = cur[2]; cy = cur[3]; }
		}
		xplatui("SetWindowPos", 5, (void *[]){ &hwnd, &x, &y, &cx, &cy });
	}
	if (!(flags & 0x4)) {   /* SWP_NOZORDER; HWND_TOPMOST -1, HWND_NOTOPMOST -2, HWND_TOP 0, HWND_BOTTOM 1, or the window to go behind */
		if (after == -1 || after == -2) xplatui("SetTopmost", 2, (void *[]){ &hwnd, after == -1 ? &yes : &no });
		if (after == -1 || after == 0) xplatui("SetZOrder", 4, (void *[]){ &hwnd, &none, &yes, &no });
		else if (after == 1) xplatui("SetZOrder", 4, (void *[]){ &hwnd, &none, &no, &yes });
		else if (after != -2) xplatui("SetZOrder", 4, (void *[]){ &hwnd, &after, &no, &no });
	}
	if (flags & 0x40) xplatui("SetVisible", 3, (void *[]){ &hwnd, &yes, &activate });   /* SWP_SHOWWINDOW */
	if (flags & 0x80) xplatui("SetVisible", 3, (void *[]){ &hwnd, &no, &no });         /* SWP_HIDEWINDOW */
	return 1;
}

BOOL BringWindowToTop(intptr_t hwnd)
{
	intptr_t none = 0;
	uint8_t yes = 1, no = 0;
	return as_bool(xplatui("SetZOrder", 4, (void *[]){ &hwnd, &none, &yes, &no }));
}

BOOL SetForegroundWindow(intptr_t hwnd)
{
	xplatui("Activate", 1, (void *[]){ &hwnd });
	return as_handle(xplatui("GetActive", 0, NULL)) == hwnd;
}

intptr_t GetForegroundWindow(void) { return as_handle(xplatui("GetActive", 0, NULL)); }

/* Mono's windows carry no thread, and there are no thread input queues to join: answered as Windows does for an unknown window. */
DWORD GetWindowThreadProcessId(intptr_t hwnd, DWORD *process_id) { (void)hwnd; (void)process_id; return 0; }

BOOL AttachThreadInput(DWORD attach, DWORD attach_to, BOOL on) { (void)attach; (void)attach_to; (void)on; return 0; }

DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

BOOL IsChild(intptr_t parent, intptr_t child)
{
	uint8_t no = 0;
	for (intptr_t p = child; (p = as_handle(xplatui("GetParent", 2, (void *[]){ &p, &no }))) != 0;)
		if (p == parent) return 1;
	return 0;
}

/* Hot keys are kept so a key can't be taken twice, as Windows does, and grabbed on the X display by a thread of
   their own (with its own connection) that lives while any key is registered. A key that another X client holds is
   refused with ERROR_HOTKEY_ALREADY_REGISTERED, as on Windows: the grab's errors come to an X error handler of the
   stand-in's own, which hands those of every other connection (Mono's) to the handler that was there before. A press is
   posted to the window as WM_HOTKEY, sent as the X message that Mono's XplatUI.PostMessage itself makes
   (_SWF_PostMessageAtom: window, message, wParam, lParam). */
enum { KEY_FREE, KEY_WANTED, KEY_HELD, KEY_REFUSED, KEY_DROPPED };
static struct { intptr_t hwnd; int id; unsigned mods, vk; int state; } hot_keys[64];
static pthread_mutex_t hot_key_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t hot_key_answer = PTHREAD_COND_INITIALIZER;
static Display *grab_display;   /* the thread's connection, while it runs */
static int grab_refused, hot_keys_ending;
static int (*other_handler)(Display *, XErrorEvent *);

static int grab_error(Display *d, XErrorEvent *e)
{
	if (d != grab_display) return other_handler ? other_handler(d, e) : 0;
	if (e->error_code == BadAccess) grab_refused = 1;
	return 0;
}

/* The X key for a Windows virtual key: letters, digits, F1-F24 and the grave accent. */
static KeySym key_sym(unsigned vk)
{
	if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
	if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
	if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
	return vk == 0xC0 ? XK_grave : NoSymbol;
}

static unsigned x_mods(unsigned mods) { return (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0); }

/* Grabs (or lets go of) hot key i, whatever Caps Lock and Num Lock are. */
static void grab(Display *d, int i, int take)
{
	if (key_sym(hot_keys[i].vk) == NoSymbol) return;
	for (unsigned locks = 0; locks < 4; locks++) {
		unsigned mods = x_mods(hot_keys[i].mods) | (locks & 1 ? LockMask : 0) | (locks & 2 ? Mod2Mask : 0);
		if (take) XGrabKey(d, XKeysymToKeycode(d, key_sym(hot_keys[i].vk)), mods, DefaultRootWindow(d), True, GrabModeAsync, GrabModeAsync);
		else XUngrabKey(d, XKeysymToKeycode(d, key_sym(hot_keys[i].vk)), mods, DefaultRootWindow(d));
	}
}

static void *hot_key_thread(void *unused)
{
	(void)unused;
	pthread_mutex_lock(&hot_key_lock);
	Display *d = grab_display;
	Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
	for (;;) {
		int left = 0;
		for (int i = 0; i < 64; i++) {
			if (hot_keys[i].state == KEY_WANTED) {
				grab_refused = 0;
				grab(d, i, 1);
				XSync(d, False);
				if (grab_refused) grab(d, i, 0);
				hot_keys[i].state = grab_refused ? KEY_REFUSED : KEY_HELD;
				pthread_cond_broadcast(&hot_key_answer);
			} else if (hot_keys[i].state == KEY_DROPPED) {
				grab(d, i, 0);
				hot_keys[i].state = KEY_FREE;
			}
			left += hot_keys[i].state != KEY_FREE;
		}
		if (!left || hot_keys_ending) break;
		while (XPending(d)) {   /* which sends what is queued, the ungrabs too */
			XEvent e;
			XNextEvent(d, &e);
			for (int i = 0; e.type == KeyPress && i < 64; i++)
				if (hot_keys[i].state == KEY_HELD && XKeysymToKeycode(d, key_sym(hot_keys[i].vk)) == e.xkey.keycode
					&& (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask)) == x_mods(hot_keys[i].mods)) {
					XEvent m = { .xclient = { .type = ClientMessage, .window = hot_keys[i].hwnd, .message_type = post, .format = 32,
						.data.l = { hot_keys[i].hwnd, 0x0312 /* WM_HOTKEY */, hot_keys[i].id, hot_keys[i].vk << 16 | (hot_keys[i].mods & 0xF) } } };
					XSendEvent(d, hot_keys[i].hwnd, False, NoEventMask, &m);
					XFlush(d);
				}
		}
		pthread_mutex_unlock(&hot_key_lock);
		usleep(50000);
		pthread_mutex_lock(&hot_key_lock);
	}
	XCloseDisplay(d);   /* lets go of every grab */
	grab_display = NULL;
	pthread_cond_broadcast(&hot_key_answer);
	pthread_mutex_unlock(&hot_key_lock);
	return NULL;
}

BOOL RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
	int slot = -1, taken = 0, error = 0;
	pthread_mutex_lock(&hot_key_lock);
	for (int i = 0; i < 64; i++) {
		if (hot_keys[i].state == KEY_FREE) { if (slot < 0) slot = i; continue; }
		taken |= hot_keys[i].state != KEY_DROPPED && (hot_keys[i].mods & 0xF) == (mods & 0xF) && hot_keys[i].vk == vk;
	}
	if (taken) error = 1409;   /* ERROR_HOTKEY_ALREADY_REGISTERED */
	else if (slot < 0 || !vk) error = ERROR_INVALID_PARAMETER;
	else {
		hot_keys[slot].hwnd = hwnd; hot_keys[slot].id = id;
		hot_keys[slot].mods = mods; hot_keys[slot].vk = vk;
		hot_keys[slot].state = KEY_WANTED;
		if (!grab_display && (grab_display = XOpenDisplay(NULL))) {
			pthread_t grabber;
			if (!other_handler) other_handler = XSetErrorHandler(grab_error);
			pthread_create(&grabber, NULL, hot_key_thread, NULL);
			pthread_detach(grabber);
		}
		while (grab_display && hot_keys[slot].state == KEY_WANTED) pthread_cond_wait(&hot_key_answer, &hot_key_lock);
		if (hot_keys[slot].state != KEY_HELD) { hot_keys[slot].state = KEY_FREE; error = 1409; }   /* another X client has it */
	}
	pthread_mutex_unlock(&hot_key_lock);
	if (error) errno = error;
	return !error;
}

BOOL UnregisterHotKey(intptr_t hwnd, int id)
{
	BOOL found = 0;
	pthread_mutex_lock(&hot_key_lock);
	for (int i = 0; i < 64 && !found; i++)
		if (hot_keys[i].state == KEY_HELD && hot_keys[i].hwnd == hwnd && hot_keys[i].id == id) { hot_keys[i].state = KEY_DROPPED; found = 1; }
	pthread_mutex_unlock(&hot_key_lock);
	if (!found) errno = 1419;   /* ERROR_HOTKEY_NOT_REGISTERED */
	return found;
}

/* When the program ends with keys still registered, the thread is stopped first (for a second at most). */
__attribute__((destructor)) static void hot_keys_end(void)
{
	struct timespec until;
	clock_gettime(CLOCK_REALTIME, &until);
	until.tv_sec++;
	pthread_mutex_lock(&hot_key_lock);
	hot_keys_ending = 1;
	while (grab_display && pthread_cond_timedwait(&hot_key_answer, &hot_key_lock, &until) == 0) {}
	pthread_mutex_unlock(&hot_key_lock);
}

/* ---- winmm: PlaySound and the waveOut calls NAudio's WaveOutEvent makes. There are no speakers here, so each sound is
   written down in ~/.TalkMail-sounds.log, each line after the id of the process playing it (PlaySound: the sound's
   name; waveOut: the format when it opens, how many bytes were played when it closes), where a person or a test can read it. */
static void sound_log(const char *line)
{
	char p[4096];
	const char *home = getenv("HOME");
	snprintf(p, sizeof p, "%s/.TalkMail-sounds.log", home ? home : ".");
	FILE *f = fopen(p, "a");
	if (f) { fprintf(f, "%d %s", (int)getpid(), line); fclose(f); }
}

BOOL PlaySound(const WCHAR *sound, intptr_t module, DWORD flags)
{
	char line[1100];
	size_t n = snprintf(line, sizeof line, "PlaySound ");
	(void)module;
	for (size_t i = 0; sound && sound[i] && n < 1000; i++) line[n++] = sound[i] < 128 ? (char)sound[i] : '?';
	snprintf(line + n, sizeof line - n, " (flags %x)\n", flags);
	sound_log(line);
	return 1;
}

typedef struct { uint16_t tag, channels; DWORD rate, bytes_per_sec; uint16_t align, bits; } WAVEFORMAT;
typedef struct { char *data; DWORD length, recorded; intptr_t user; DWORD flags, loops; void *next; intptr_t reserved; } WAVEHDR;
typedef struct { WAVEFORMAT format; unsigned long played; } WAVEOUT;
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10

DWORD waveOutOpen(WAVEOUT **out, intptr_t device, const WAVEFORMAT *format, intptr_t callback, intptr_t instance, DWORD flags)
{
	(void)device; (void)callback; (void)instance;
	if (flags & 1) return 0;   /* WAVE_FORMAT_QUERY: any format is taken */
	char line[200];
	*out = calloc(1, sizeof **out);
	(*out)->format = *format;
	snprintf(line, sizeof line, "waveOut %u Hz, %u channels, %u bits\n", format->rate, format->channels, format->bits);
	sound_log(line);
	return 0;
}

DWORD waveOutPrepareHeader(WAVEOUT *h, WAVEHDR *hdr, unsigned size) { (void)h; (void)size; hdr->flags |= WHDR_PREPARED; return 0; }
DWORD waveOutUnprepareHeader(WAVEOUT *h, WAVEHDR *hdr, unsigned size) { (void)h; (void)size; hdr->flags &= ~WHDR_PREPARED; return 0; }

/* The buffer is played at once: counted, then handed back done, as the device does when it has played it. */
DWORD waveOutWrite(WAVEOUT *h, WAVEHDR *hdr, unsigned size)
{
	(void)size;
	h->played += hdr->length;
	hdr->flags = (hdr->flags & ~WHDR_INQUEUE) | WHDR_DONE;
	return 0;
}

DWORD waveOutReset(WAVEOUT *h) { (void)h; return 0; }
DWORD waveOutPause(WAVEOUT *h) { (void)h; return 0; }
DWORD waveOutRestart(WAVEOUT *h) { (void)h; return 0; }
DWORD waveOutSetVolume(WAVEOUT *h, DWORD volume) { (void)h; (void)volume; return 0; }
DWORD waveOutGetVolume(WAVEOUT *h, DWORD *volume) { (void)h; *volume = 0xFFFFFFFF; return 0; }

DWORD waveOutClose(WAVEOUT *h)
{
	char line[200];
	snprintf(line, sizeof line, "waveOut played %lu bytes\n", h->played);
	sound_log(line);
	free(h);
	return 0;
}
