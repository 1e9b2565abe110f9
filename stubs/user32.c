/* Windows user32(저수준 마우스 훅, 전역 핫키)를 X11에서 대신하는 대역: Mono에서 프로그램이 돌도록
 * libuser32.so로 빌드되어 ClickTamer.exe 옆에 놓인다. Windows 프로그램의 일부가 아니다. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>

typedef struct { int x, y; unsigned mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int, intptr_t, MSLLHOOKSTRUCT *);
static struct { Window hwnd; long id, lp; int code, mods; } keys[16]; // hwnd 0 = 빈 칸
static Display *dpy;
static HOOKPROC proc;
static int nkeys, running;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static void event(XEvent *e)
{
    if (e->type == ButtonPress || e->type == ButtonRelease) {
        XButtonEvent *b = &e->xbutton;
        int m = b->button == 1 ? 0x201 : b->button == 3 ? 0x204 : b->button == 2 ? 0x207 : b->button == 8 || b->button == 9 ? 0x20B : 0;
        MSLLHOOKSTRUCT s = { b->x_root, b->y_root, b->button >= 8 ? (b->button - 7) << 16 : 0, 0, (unsigned)b->time, 0 };
        HOOKPROC p = proc;
        intptr_t r = m && p ? p(0, m + (e->type == ButtonRelease), &s) : 0;
        if (e->type == ButtonPress) XAllowEvents(dpy, r ? AsyncPointer : ReplayPointer, b->time);
    } else if (e->type == KeyPress) {
        for (int i = 0; i < 16; i++)
            if (keys[i].hwnd && keys[i].code == (int)e->xkey.keycode && keys[i].mods == (int)(e->xkey.state & (ShiftMask | ControlMask | Mod1Mask))) {
                XEvent c = { 0 };
                c.xclient.type = ClientMessage; c.xclient.window = keys[i].hwnd; c.xclient.format = 32;
                c.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
                c.xclient.data.l[0] = keys[i].hwnd; c.xclient.data.l[1] = 0x0312; c.xclient.data.l[2] = keys[i].id;
                c.xclient.data.l[3] = keys[i].lp;
                XSendEvent(dpy, keys[i].hwnd, False, 0, &c);
            }
    }
    XFlush(dpy);
}

// 훅도 핫키도 남지 않으면 끝난다: 남아 있으면 Mono가 종료 때 이 스레드를 기다린다.
static void *loop(void *a)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&mu);
        if (!proc && !nkeys) { running = 0; pthread_mutex_unlock(&mu); return a; }
        pthread_mutex_unlock(&mu);
        poll(&p, 1, 100);
        while (XPending(dpy)) { XEvent e; XNextEvent(dpy, &e); event(&e); }
    }
}

static void start(void)
{
    pthread_t t;
    if (!running) { running = 1; pthread_create(&t, 0, loop, 0); pthread_detach(t); }
    pthread_mutex_unlock(&mu);
    XFlush(dpy);
}

// 잠근 채로 돌아온다 (실패하면 풀고 0)
static int lock_display(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy) dpy = XOpenDisplay(0);
    if (!dpy) pthread_mutex_unlock(&mu);
    return dpy != 0;
}

void *SetWindowsHookEx(int idHook, HOOKPROC p, void *hMod, unsigned threadId)
{
    if (idHook != 14 || !lock_display()) return 0;
    proc = p;
    XGrabButton(dpy, AnyButton, AnyModifier, DefaultRootWindow(dpy), False, ButtonPressMask | ButtonReleaseMask, GrabModeSync, GrabModeAsync, None, None);
    start();
    return (void *)1;
}

intptr_t CallNextHookEx(void *hhk, int nCode, intptr_t wParam, void *lParam) { return 0; }

int UnhookWindowsHookEx(void *hhk)
{
    XUngrabButton(dpy, AnyButton, AnyModifier, DefaultRootWindow(dpy));
    XFlush(dpy);
    proc = 0;
    return 1;
}

int RegisterHotKey(Window hWnd, int id, unsigned fsModifiers, unsigned vk)
{
    KeySym ks = vk >= 0x70 && vk <= 0x87 ? XK_F1 + vk - 0x70 : vk >= 'A' && vk <= 'Z' ? XK_a + vk - 'A'
              : vk >= '0' && vk <= '9' ? XK_0 + vk - '0' : vk == 0x13 ? XK_Pause : NoSymbol;
    int i = 0;
    if (ks == NoSymbol || !lock_display()) return 0;
    while (i < 15 && keys[i].hwnd) i++;
    int code = XKeysymToKeycode(dpy, ks), mods = (fsModifiers & 1 ? Mod1Mask : 0) | (fsModifiers & 2 ? ControlMask : 0) | (fsModifiers & 4 ? ShiftMask : 0);
    if (!code || keys[i].hwnd) { pthread_mutex_unlock(&mu); return 0; }
    keys[i].hwnd = hWnd; keys[i].id = id; keys[i].code = code; keys[i].mods = mods; keys[i].lp = vk << 16 | fsModifiers;
    nkeys++;
    XGrabKey(dpy, code, mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    start();
    return 1;
}

int UnregisterHotKey(Window hWnd, int id)
{
    pthread_mutex_lock(&mu);
    for (int i = 0; i < 16; i++)
        if (hWnd && keys[i].hwnd == hWnd && keys[i].id == id) {
            XUngrabKey(dpy, keys[i].code, keys[i].mods, DefaultRootWindow(dpy));
            keys[i].hwnd = 0; nkeys--;
        }
    pthread_mutex_unlock(&mu);
    if (dpy) XFlush(dpy);
    return 1;
}
