/* Stand-in, fora do Windows, das nove funções de user32.dll e kernel32.dll que o MainForm importa,
   fazendo o trabalho delas no X11 (o desktop do Xvfb): janelas de primeiro nível, pid do dono pelo
   X-Resource, título, visibilidade, esconder, e os hooks de teclado e mouse do sistema todo pelos
   eventos crus do XInput2. O build põe libuser32.so ao lado do .exe e o stubs/calldoscria a pré-carrega. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XRes.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>

typedef int (*EnumWindowsProc)(Window, intptr_t);
typedef intptr_t (*HookProc)(int, uintptr_t, void *);

static Display *janelas, *escuta;
static XErrorHandler anterior;
static HookProc hooks[2]; /* WH_KEYBOARD_LL (13) e WH_MOUSE_LL (14) */
static pthread_t thread;

/* uma janela que sumiu no meio do caminho não derruba o processo; os erros do Mono seguem pro handler dele */
static int ignora(Display *d, XErrorEvent *e) { return d == janelas || d == escuta || !anterior ? 0 : anterior(d, e); }

static Display *x(void) {
    if (!janelas && (janelas = XOpenDisplay(NULL))) anterior = XSetErrorHandler(ignora);
    return janelas;
}

int EnumWindows(EnumWindowsProc f, intptr_t l) {
    Window raiz, pai, *filhos = NULL;
    unsigned n = 0;
    if (!x() || !XQueryTree(janelas, DefaultRootWindow(janelas), &raiz, &pai, &filhos, &n)) return 0;
    for (unsigned i = 0; i < n && f(filhos[i], l); i++);
    if (filhos) XFree(filhos);
    return 1;
}

uint32_t GetWindowThreadProcessId(Window w, uint32_t *pid) {
    XResClientIdSpec pedido = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids;
    long n = 0;
    *pid = 0;
    if (w && x() && XResQueryClientIds(janelas, 1, &pedido, &n, &ids) == Success) {
        for (long i = 0; i < n; i++) { pid_t dono = XResGetClientPid(&ids[i]); if (dono > 0) *pid = dono; }
        XResClientIdsDestroy(n, ids);
    }
    return *pid;
}

int GetWindowText(Window w, uint16_t *texto, int max) {
    Atom tipo = None; int formato, latin1 = 0; unsigned long n = 0, resto; unsigned char *s = NULL; size_t len = 0;
    if (max <= 0) return 0;
    /* o _NET_WM_NAME é sempre UTF-8; o WM_NAME, Latin-1 quando é STRING */
    if (x() && XGetWindowProperty(janelas, w, XInternAtom(janelas, "_NET_WM_NAME", False), 0, 1024, False,
                                  AnyPropertyType, &tipo, &formato, &n, &resto, &s) == Success && !s) {
        XGetWindowProperty(janelas, w, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &tipo, &formato, &n, &resto, &s);
        latin1 = tipo == XA_STRING;
    }
    if (s) {
        iconv_t c = iconv_open("UTF-16LE", latin1 ? "ISO-8859-1" : "UTF-8");
        char *de = (char *)s, *para = (char *)texto;
        size_t sobra = (size_t)(max - 1) * 2;
        iconv(c, &de, &n, &para, &sobra);
        iconv_close(c);
        len = (uint16_t *)para - texto;
        XFree(s);
    }
    texto[len] = 0;
    return (int)len;
}

int IsWindowVisible(Window w) {
    XWindowAttributes a;
    return x() && XGetWindowAttributes(janelas, w, &a) && a.map_state != IsUnmapped;
}

int ShowWindow(Window w, int cmd) {
    int visivel = IsWindowVisible(w);
    if (cmd == 0 && visivel) { XUnmapWindow(janelas, w); XFlush(janelas); } /* SW_HIDE */
    return visivel;
}

/* tecla X -> virtual-key do Windows: letras, dígitos, F1-F24, espaço, Shift/Control/Alt de cada lado */
static uint32_t vk(KeySym s) {
    if (s >= XK_a && s <= XK_z) return s - XK_a + 'A';
    if ((s >= XK_0 && s <= XK_9) || s == XK_space) return s;
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + s - XK_F1;
    if (s >= XK_Shift_L && s <= XK_Control_R) return 0xA0 + s - XK_Shift_L;
    if (s == XK_Alt_L || s == XK_Alt_R) return 0xA4 + s - XK_Alt_L;
    return 0;
}

static void *escutar(void *_) {
    int opcode, ev, erro, maior = 2, menor = 2;
    unsigned char mascara[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask m = { XIAllMasterDevices, sizeof mascara, mascara };
    if (!(escuta = XOpenDisplay(NULL)) || !XQueryExtension(escuta, "XInputExtension", &opcode, &ev, &erro)
        || XIQueryVersion(escuta, &maior, &menor) != Success) return NULL;
    XISetMask(mascara, XI_RawKeyPress); XISetMask(mascara, XI_RawKeyRelease);
    XISetMask(mascara, XI_RawButtonPress); XISetMask(mascara, XI_RawButtonRelease);
    XISelectEvents(escuta, DefaultRootWindow(escuta), &m, 1);
    for (XEvent e;;) {
        XNextEvent(escuta, &e);
        if (e.xcookie.type != GenericEvent || e.xcookie.extension != opcode || !XGetEventData(escuta, &e.xcookie)) continue;
        XIRawEvent *r = e.xcookie.data;
        int desce = r->evtype == XI_RawKeyPress || r->evtype == XI_RawButtonPress;
        if (r->evtype == XI_RawKeyPress || r->evtype == XI_RawKeyRelease) {
            uint32_t k[6] = { vk(XkbKeycodeToKeysym(escuta, r->detail, 0, 0)) }; /* KBDLLHOOKSTRUCT */
            HookProc h = hooks[0];
            if (h && k[0]) h(0, desce ? 0x0100 : 0x0101, k); /* WM_KEYDOWN / WM_KEYUP */
        } else if (r->detail == 2 || r->detail == 8 || r->detail == 9) {
            uint32_t b[6] = { 0, 0, r->detail == 2 ? 0 : (r->detail - 7) << 16 }; /* MSLLHOOKSTRUCT: mouseData no 8 */
            HookProc h = hooks[1];
            if (h) h(0, r->detail == 2 ? (desce ? 0x0207 : 0x0208) : (desce ? 0x020B : 0x020C), b);
        }
        XFreeEventData(escuta, &e.xcookie);
    }
}

void *SetWindowsHookEx(int id, HookProc f, void *modulo, uint32_t thread_id) {
    if (id != 13 && id != 14) return NULL;
    hooks[id - 13] = f;
    if (!thread) pthread_create(&thread, NULL, escutar, NULL);
    return (void *)(intptr_t)id;
}

int UnhookWindowsHookEx(void *hook) {
    intptr_t id = (intptr_t)hook;
    if (id == 13 || id == 14) hooks[id - 13] = NULL;
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t w, void *l) { return 0; }

void *GetModuleHandle(const uint16_t *nome) { return (void *)1; }
