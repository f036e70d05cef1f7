/*
 * Stand-in for Windows itself (user32.dll and kernel32.dll), which these Linux machines lack.
 * It answers the calls Keystone.Core's Native declares for the engine, Injector and Front, so the
 * engine runs here unchanged: a message queue per thread (GetMessageW blocks, PeekMessageW,
 * PostThreadMessageW, WM_QUIT), thread timers that arrive as WM_TIMER when due, low-level hooks
 * kept as callbacks and called on the hook's own thread inside its GetMessageW for each input
 * event a test feeds in, SendInput recorded for the test to read, and a foreground window and
 * process that a test sets. It keeps real state and computes every answer; nothing is scripted.
 * The test project builds it with gcc under both library names.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { intptr_t hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint32_t type; uint32_t pad; uint8_t data[32]; } INPUT;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef void (*WINEVENTPROC)(intptr_t hook, uint32_t ev, intptr_t hwnd, int32_t obj, int32_t child, uint32_t thread, uint32_t time);

enum { WM_QUIT = 0x12, WM_TIMER = 0x113, WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, EVENT_SYSTEM_FOREGROUND = 3 };
enum { LLKHF_UP = 0x80, LLKHF_EXTENDED = 0x01 };

/* One entry of a thread's queue: a posted message, an input event for a hook, or a foreground change. */
typedef struct Entry {
    struct Entry *next;
    int kind;                       /* 0 message, 1 hook event, 2 win event */
    MSG msg;
    int hook;                       /* the hook (1-based) an input event is for */
    uintptr_t wParam;
    union { KBDLLHOOKSTRUCT kb; MSLLHOOKSTRUCT ms; } data;
    int done;
    intptr_t result;
} Entry;

typedef struct { uintptr_t id; uint32_t ms; uint64_t due; } Timer;

typedef struct Queue {
    uint32_t thread;
    Entry *head, *tail;
    Timer timers[32];
    int ntimers;
    uintptr_t next_timer;
    pthread_cond_t wake;
} Queue;

typedef struct { int type; HOOKPROC proc; uint32_t thread; } Hook;
typedef struct { WINEVENTPROC proc; uint32_t thread; } WinHook;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t answered = PTHREAD_COND_INITIALIZER;
static Queue *queues[64];
static int nqueues;
static Hook hooks[16];              /* index + 1 is the handle; type 0 is a free slot */
static WinHook winhooks[8];
static INPUT sent[4096];
static int nsent;
static intptr_t foreground;
static struct { intptr_t hwnd; uint32_t pid; } windows[64];
static int nwindows;
static uint8_t keydown[256];        /* by virtual key, from the events that reached Windows */
static uint16_t vk_of_scan[512];    /* learnt from the events fed in */

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

static uint64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + (uint64_t)t.tv_nsec / 1000000;
}

static Queue *find(uint32_t thread)
{
    for (int i = 0; i < nqueues; i++) if (queues[i]->thread == thread) return queues[i];
    return NULL;
}

/* The calling thread's queue, made on its first call as Windows does. Called with the gate held. */
static Queue *own(void)
{
    uint32_t me = GetCurrentThreadId();
    Queue *q = find(me);
    if (q || nqueues == 64) return q;
    q = calloc(1, sizeof *q);
    q->thread = me;
    q->next_timer = 1;
    pthread_cond_init(&q->wake, NULL);
    queues[nqueues++] = q;
    return q;
}

static void push(Queue *q, Entry *e)
{
    e->next = NULL;
    if (q->tail) q->tail->next = e; else q->head = e;
    q->tail = e;
    pthread_cond_signal(&q->wake);
}

intptr_t GetModuleHandleW(const void *name) { (void)name; return (intptr_t)&queues; }
int SetProcessWorkingSetSize(intptr_t p, intptr_t min, intptr_t max) { (void)p; (void)min; (void)max; return 1; }

intptr_t SetWindowsHookExW(int type, HOOKPROC proc, intptr_t module, uint32_t thread)
{
    (void)module; (void)thread;
    if (type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) return 0;
    pthread_mutex_lock(&gate);
    own();
    intptr_t handle = 0;
    for (int i = 0; i < 16 && !handle; i++)
        if (!hooks[i].type) { hooks[i] = (Hook){ type, proc, GetCurrentThreadId() }; handle = i + 1; }
    pthread_mutex_unlock(&gate);
    return handle;
}

int UnhookWindowsHookEx(intptr_t handle)
{
    if (handle < 1 || handle > 16) return 0;
    pthread_mutex_lock(&gate);
    int ok = hooks[handle - 1].type != 0;
    Queue *q = find(hooks[handle - 1].thread);
    hooks[handle - 1].type = 0;
    /* Events still waiting for this hook pass on untouched; their feeders free them. */
    for (Entry **at = q ? &q->head : NULL, *prev = NULL; at && *at;) {
        Entry *e = *at;
        if (e->kind == 1 && e->hook == handle) { *at = e->next; e->done = 1; }
        else { prev = e; at = &e->next; }
        if (!*at) q->tail = prev;
    }
    pthread_cond_broadcast(&answered);
    pthread_mutex_unlock(&gate);
    return ok;
}

/* No other hook is in the chain here, so the next one lets the event through. */
intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t module, WINEVENTPROC proc, uint32_t pid, uint32_t thread, uint32_t flags)
{
    (void)module; (void)pid; (void)thread; (void)flags;
    if (min > EVENT_SYSTEM_FOREGROUND || max < EVENT_SYSTEM_FOREGROUND) return 0;
    pthread_mutex_lock(&gate);
    own();
    intptr_t handle = 0;
    for (int i = 0; i < 8 && !handle; i++)
        if (!winhooks[i].proc) { winhooks[i] = (WinHook){ proc, GetCurrentThreadId() }; handle = i + 1; }
    pthread_mutex_unlock(&gate);
    return handle;
}

int UnhookWinEvent(intptr_t handle)
{
    if (handle < 1 || handle > 8) return 0;
    pthread_mutex_lock(&gate);
    winhooks[handle - 1].proc = NULL;
    pthread_mutex_unlock(&gate);
    return 1;
}

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&gate);
    Queue *q = find(thread);
    if (q) {
        Entry *e = calloc(1, sizeof *e);
        e->msg = (MSG){ 0, message, wParam, lParam, (uint32_t)now_ms(), { 0, 0 } };
        push(q, e);
    }
    pthread_mutex_unlock(&gate);
    return q != NULL;
}

uintptr_t SetTimer(intptr_t hwnd, uintptr_t id, uint32_t ms, intptr_t proc)
{
    (void)hwnd; (void)id; (void)proc;
    pthread_mutex_lock(&gate);
    Queue *q = own();
    uintptr_t made = 0;
    if (q && q->ntimers < 32) {
        made = q->next_timer++;
        q->timers[q->ntimers++] = (Timer){ made, ms < 10 ? 10 : ms, now_ms() + (ms < 10 ? 10 : ms) };
    }
    pthread_mutex_unlock(&gate);
    return made;
}

int KillTimer(intptr_t hwnd, uintptr_t id)
{
    (void)hwnd;
    int found = 0;
    pthread_mutex_lock(&gate);
    Queue *q = own();
    for (int i = 0; q && i < q->ntimers; i++)
        if (q->timers[i].id == id) { q->timers[i] = q->timers[--q->ntimers]; found = 1; break; }
    pthread_mutex_unlock(&gate);
    return found;
}

/* Takes the next thing for this thread, with the gate held: hook and win events are carried out
   here, and a posted message or a due timer is handed back. Returns 1 with a message, else 0. */
static int next(Queue *q, MSG *msg, int wait)
{
    for (;;) {
        Entry *e = q->head;
        if (e) {
            q->head = e->next;
            if (!q->head) q->tail = NULL;
            if (e->kind == 0) { *msg = e->msg; free(e); return 1; }
            if (e->kind == 2) {
                WinHook copy[8];
                memcpy(copy, winhooks, sizeof copy);
                pthread_mutex_unlock(&gate);
                for (int i = 0; i < 8; i++)
                    if (copy[i].proc && copy[i].thread == q->thread)
                        copy[i].proc(i + 1, EVENT_SYSTEM_FOREGROUND, e->msg.hwnd, 0, 0, 0, e->msg.time);
                pthread_mutex_lock(&gate);
                free(e);
                continue;
            }
            /* An input event: the feeder frees it once answered. */
            HOOKPROC proc = hooks[e->hook - 1].proc;
            pthread_mutex_unlock(&gate);
            intptr_t r = proc(0, e->wParam, (intptr_t)&e->data);
            pthread_mutex_lock(&gate);
            e->result = r;
            e->done = 1;
            pthread_cond_broadcast(&answered);
            continue;
        }
        uint64_t now = now_ms(), soonest = UINT64_MAX;
        for (int i = 0; i < q->ntimers; i++) {
            Timer *t = &q->timers[i];
            if (t->due <= now) {
                t->due = now + t->ms;
                *msg = (MSG){ 0, WM_TIMER, t->id, 0, (uint32_t)now, { 0, 0 } };
                return 1;
            }
            if (t->due < soonest) soonest = t->due;
        }
        if (!wait) return 0;
        if (soonest == UINT64_MAX) pthread_cond_wait(&q->wake, &gate);
        else {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            uint64_t ns = (uint64_t)until.tv_nsec + (soonest - now) * 1000000ull;
            until.tv_sec += (time_t)(ns / 1000000000ull);
            until.tv_nsec = (long)(ns % 1000000000ull);
            pthread_cond_timedwait(&q->wake, &gate, &until);
        }
    }
}

int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    pthread_mutex_lock(&gate);
    Queue *q = own();
    int got = q ? next(q, msg, 1) : 0;
    pthread_mutex_unlock(&gate);
    if (!got) return -1;
    return msg->message == WM_QUIT ? 0 : 1;
}

int PeekMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
    (void)hwnd; (void)min; (void)max;
    pthread_mutex_lock(&gate);
    Queue *q = own();
    int got = 0;
    if (q && remove & 1) got = next(q, msg, 0);
    else if (q && q->head && q->head->kind == 0) { *msg = q->head->msg; got = 1; }
    pthread_mutex_unlock(&gate);
    return got;
}

/* Thread messages have no window to go to. */
intptr_t DispatchMessageW(const MSG *msg) { (void)msg; return 0; }

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&gate);
    uint32_t n = 0;
    for (; n < count && nsent < 4096; n++) sent[nsent++] = inputs[n];
    pthread_mutex_unlock(&gate);
    return n;
}

int16_t GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&gate);
    int16_t state = vk >= 0 && vk < 256 && keydown[vk] ? (int16_t)0x8000 : 0;
    pthread_mutex_unlock(&gate);
    return state;
}

/* Only the scan-code-to-key mapping the engine asks for (3), from the keys seen so far. */
uint32_t MapVirtualKeyExW(uint32_t code, uint32_t type, intptr_t hkl)
{
    (void)hkl;
    if (type != 3) return 0;
    uint32_t key = (code & 0xFF) | ((code & 0xFF00) == 0xE000 ? 0x100 : 0);
    pthread_mutex_lock(&gate);
    uint32_t vk = vk_of_scan[key];
    pthread_mutex_unlock(&gate);
    return vk;
}

/* One keyboard layout: English (United States). */
intptr_t GetKeyboardLayout(uint32_t thread) { (void)thread; return 0x04090409; }

intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&gate);
    intptr_t w = foreground;
    pthread_mutex_unlock(&gate);
    return w;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    uint32_t found = 0;
    pthread_mutex_lock(&gate);
    for (int i = 0; i < nwindows; i++) if (windows[i].hwnd == hwnd) found = windows[i].pid;
    pthread_mutex_unlock(&gate);
    if (pid) *pid = found;
    return found ? 1 : 0;
}

/* ----- the test's side ----- */

/* Brings a window of a process to the front, and tells the foreground hooks as Windows does. */
void stub_set_foreground(intptr_t hwnd, uint32_t pid)
{
    pthread_mutex_lock(&gate);
    int i = 0;
    while (i < nwindows && windows[i].hwnd != hwnd) i++;
    if (i == nwindows && nwindows < 64) nwindows++;
    if (i < 64) windows[i].hwnd = hwnd, windows[i].pid = pid;
    foreground = hwnd;
    for (int h = 0; h < 8; h++) {
        Queue *q = winhooks[h].proc ? find(winhooks[h].thread) : NULL;
        if (!q) continue;
        Entry *e = calloc(1, sizeof *e);
        e->kind = 2;
        e->msg.hwnd = hwnd;
        e->msg.time = (uint32_t)now_ms();
        push(q, e);
    }
    pthread_mutex_unlock(&gate);
}

/* Delivers one event to the newest hook of its type on that hook's thread and waits for the answer:
   1 when the hook ate it, 0 when it went on to the system. */
static int feed(int type, uintptr_t wParam, const void *data, size_t size)
{
    pthread_mutex_lock(&gate);
    int hook = 0;
    for (int i = 0; i < 16; i++) if (hooks[i].type == type) hook = i + 1;
    Queue *q = hook ? find(hooks[hook - 1].thread) : NULL;
    if (!q) { pthread_mutex_unlock(&gate); return 0; }
    Entry *e = calloc(1, sizeof *e);
    e->kind = 1;
    e->hook = hook;
    e->wParam = wParam;
    memcpy(&e->data, data, size);
    push(q, e);
    while (!e->done) pthread_cond_wait(&answered, &gate);
    int eaten = e->result != 0;
    free(e);
    pthread_mutex_unlock(&gate);
    return eaten;
}

int stub_key(uint32_t vk, uint32_t scan, uint32_t flags)
{
    KBDLLHOOKSTRUCT kb = { vk, scan, flags, (uint32_t)now_ms(), 0 };
    int eaten = feed(WH_KEYBOARD_LL, (flags & LLKHF_UP) ? 0x101 : 0x100, &kb, sizeof kb);
    pthread_mutex_lock(&gate);
    vk_of_scan[(scan & 0xFF) | ((flags & LLKHF_EXTENDED) ? 0x100 : 0)] = (uint16_t)vk;
    if (!eaten && vk < 256) keydown[vk] = !(flags & LLKHF_UP);
    pthread_mutex_unlock(&gate);
    return eaten;
}

int stub_mouse(uint32_t message, uint32_t mouseData)
{
    MSLLHOOKSTRUCT ms = { { 0, 0 }, mouseData, 0, (uint32_t)now_ms(), 0 };
    return feed(WH_MOUSE_LL, message, &ms, sizeof ms);
}

/* Moves what SendInput was given into the test's buffer; returns how many. */
int stub_take_sent(INPUT *out, int max)
{
    pthread_mutex_lock(&gate);
    int n = nsent < max ? nsent : max;
    memcpy(out, sent, (size_t)n * sizeof(INPUT));
    memmove(sent, sent + n, (size_t)(nsent - n) * sizeof(INPUT));
    nsent -= n;
    pthread_mutex_unlock(&gate);
    return n;
}
