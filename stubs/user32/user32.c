/* SUBSTITUTO das funções do user32.dll e do dwmapi.dll que o Nat (src/VidraChat.cs) declara, sobre o
   X11 (o Xvfb aqui); não é o do Windows. O build fora do Windows o compila como libuser32.so e
   libdwmapi.so ao lado do Resenha.exe, onde o Mono procura.
   Uma janela é uma janela do X e o seu identificador é o id dela. As chamadas vêm de qualquer thread
   e passam por uma trava; um erro do X numa janela que sumiu vira a resposta do Windows (falso, 0). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xcomposite.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*Enum)(intptr_t h, intptr_t l);
typedef struct { int L, T, Ri, B; } R;

static Display *tela;
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler antigo;
static int errou;

/* erro na nossa conexão: anota; erro na dos outros (o WinForms do Mono): segue para o tratador deles */
static int aoErrar(Display *d, XErrorEvent *e)
{
    if (d == tela) { errou = e->error_code; return 0; }
    return antigo ? antigo(d, e) : 0;
}

static Display *entrar(void)
{
    pthread_mutex_lock(&trava);
    if (!tela && (tela = XOpenDisplay(NULL)))
    {
        /* como o DWM: cada janela desenha fora da tela também, então o que está coberto sai inteiro na
           miniatura e na captura */
        int ev, er;
        if (XCompositeQueryExtension(tela, &ev, &er)) XCompositeRedirectSubwindows(tela, DefaultRootWindow(tela), CompositeRedirectAutomatic);
    }
    XErrorHandler h = XSetErrorHandler(aoErrar);
    if (h != aoErrar) antigo = h;
    errou = 0;
    if (!tela) pthread_mutex_unlock(&trava);
    return tela;
}

static int sair(void)
{
    XSync(tela, False);
    int ok = errou == 0;
    pthread_mutex_unlock(&trava);
    return ok;
}

static int atributos(Window h, XWindowAttributes *a)
{
    memset(a, 0, sizeof *a);
    return h && XGetWindowAttributes(tela, h, a) && errou == 0;
}

/* lê uma propriedade inteira; quem chama libera com XFree */
static unsigned char *propriedade(Window h, const char *nome, Atom tipo, unsigned long *n, Atom *veio)
{
    Atom t; int f; unsigned long resto; unsigned char *v = NULL;
    *n = 0;
    if (XGetWindowProperty(tela, h, XInternAtom(tela, nome, False), 0, 65536, False, tipo, &t, &f, n, &resto, &v) != Success || errou)
    {
        *n = 0;
        return NULL;
    }
    if (veio) *veio = t;
    if (!v) *n = 0;
    return v;
}

int SetProcessDPIAware(void) { return 1; }

/* chama f para cada filho de pai (0: a raiz), fora da trava; o X lista de baixo para cima, o Windows de cima para baixo */
static int filhos(Window pai, Enum f, intptr_t l)
{
    if (!entrar()) return 0;
    Window raiz, avo, *lista = NULL; unsigned int n = 0;
    int ok = XQueryTree(tela, pai ? pai : DefaultRootWindow(tela), &raiz, &avo, &lista, &n) && errou == 0;
    Window *copia = malloc((n + 1) * sizeof(Window));
    if (lista) { memcpy(copia, lista, n * sizeof(Window)); XFree(lista); }
    sair();
    for (unsigned int i = n; ok && i > 0; i--) if (!f((intptr_t)copia[i - 1], l)) break;
    free(copia);
    return ok;
}

int EnumWindows(Enum f, intptr_t l) { return filhos(0, f, l); }
int EnumChildWindows(intptr_t h, Enum f, intptr_t l) { return h ? filhos((Window)h, f, l) : 0; }

int IsWindow(intptr_t h)
{
    if (!entrar()) return 0;
    XWindowAttributes a;
    int ok = atributos((Window)h, &a);
    return sair() && ok;
}

int IsWindowVisible(intptr_t h)
{
    if (!entrar()) return 0;
    XWindowAttributes a;
    int ok = atributos((Window)h, &a) && a.map_state == IsViewable;
    return sair() && ok;
}

int IsIconic(intptr_t h)
{
    if (!entrar()) return 0;
    unsigned long n; Atom t;
    unsigned char *v = propriedade((Window)h, "WM_STATE", AnyPropertyType, &n, &t);
    int ok = v && n > 0 && ((long *)v)[0] == IconicState;
    if (v) XFree(v);
    return sair() && ok;
}

/* só o GW_OWNER (4): o WM_TRANSIENT_FOR */
intptr_t GetWindow(intptr_t h, unsigned int cmd)
{
    if (!entrar()) return 0;
    Window dono = 0;
    if (cmd == 4 && !XGetTransientForHint(tela, (Window)h, &dono)) dono = 0;
    return sair() ? (intptr_t)dono : 0;
}

/* só o GWL_EXSTYLE (-20): WS_EX_TOOLWINDOW para o que não é janela normal */
intptr_t GetWindowLongPtrW(intptr_t h, int i)
{
    static const char *ferramentas[] = { "_NET_WM_WINDOW_TYPE_TOOLTIP", "_NET_WM_WINDOW_TYPE_MENU", "_NET_WM_WINDOW_TYPE_DROPDOWN_MENU",
        "_NET_WM_WINDOW_TYPE_POPUP_MENU", "_NET_WM_WINDOW_TYPE_DOCK", "_NET_WM_WINDOW_TYPE_NOTIFICATION", "_NET_WM_WINDOW_TYPE_UTILITY" };
    if (i != -20 || !entrar()) return 0;
    unsigned long n; intptr_t ex = 0;
    unsigned char *v = propriedade((Window)h, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n, NULL);
    for (unsigned long k = 0; k < n; k++)
        for (unsigned int j = 0; j < sizeof ferramentas / sizeof *ferramentas; j++)
            if (((Atom *)v)[k] == XInternAtom(tela, ferramentas[j], False)) ex = 0x80;
    if (v) XFree(v);
    return sair() ? ex : 0;
}

int GetWindowRect(intptr_t h, R *r)
{
    memset(r, 0, sizeof *r);
    if (!entrar()) return 0;
    XWindowAttributes a; int x = 0, y = 0; Window filho;
    int ok = atributos((Window)h, &a) && XTranslateCoordinates(tela, (Window)h, a.root, 0, 0, &x, &y, &filho);
    if (ok) { r->L = x; r->T = y; r->Ri = x + a.width; r->B = y + a.height; }
    return sair() && ok;
}

/* texto em UTF-8 (ou Latin-1) para UTF-16, no máximo n-1 unidades e o zero no fim */
static int paraUtf16(const unsigned char *s, unsigned long tam, int latin1, uint16_t *d, int n)
{
    int k = 0;
    for (unsigned long i = 0; i < tam && s[i] && k < n - 1;)
    {
        uint32_t c = s[i++];
        if (!latin1 && c >= 0xC0)
        {
            int mais = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> mais;
            while (mais-- > 0 && i < tam) c = (c << 6) | (s[i++] & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (k + 2 > n - 1) break;
            c -= 0x10000;
            d[k++] = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        d[k++] = (uint16_t)c;
    }
    if (n > 0) d[k] = 0;
    return k;
}

int GetWindowTextW(intptr_t h, uint16_t *s, int n)
{
    if (n > 0) s[0] = 0;
    if (!entrar()) return 0;
    unsigned long tam; Atom t; int k = 0;
    unsigned char *v = propriedade((Window)h, "_NET_WM_NAME", AnyPropertyType, &tam, &t);
    if (!v || tam == 0) { if (v) XFree(v); v = propriedade((Window)h, "WM_NAME", AnyPropertyType, &tam, &t); }
    if (v) { k = paraUtf16(v, tam, t == XA_STRING, s, n); XFree(v); }
    return sair() ? k : 0;
}

int GetClassNameW(intptr_t h, uint16_t *s, int n)
{
    if (n > 0) s[0] = 0;
    if (!entrar()) return 0;
    XClassHint c = { 0 }; int k = 0;
    if (XGetClassHint(tela, (Window)h, &c) && errou == 0 && c.res_class)
        k = paraUtf16((unsigned char *)c.res_class, strlen(c.res_class), 0, s, n);
    if (c.res_name) XFree(c.res_name);
    if (c.res_class) XFree(c.res_class);
    return sair() ? k : 0;
}

/* o pid do cliente do X dono da janela (extensão X-Resource); a thread é a principal, de mesmo número */
unsigned int GetWindowThreadProcessId(intptr_t h, unsigned int *pid)
{
    if (pid) *pid = 0;
    if (!entrar()) return 0;
    XResClientIdSpec pede = { (XID)h, XRES_CLIENT_ID_PID_MASK };
    long num = 0; XResClientIdValue *ids = NULL; pid_t p = -1;
    if (XResQueryClientIds(tela, 1, &pede, &num, &ids) == Success && errou == 0)
        for (long i = 0; i < num && p < 0; i++) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(num, ids);
    if (!sair() || p < 0) return 0;
    if (pid) *pid = (unsigned int)p;
    return (unsigned int)p;
}

/* nada fica escondido (DWMWA_CLOAKED e o resto: 0) */
int DwmGetWindowAttribute(intptr_t h, int a, void *v, int tam)
{
    if (v && tam > 0) memset(v, 0, tam);
    return 0;
}

/* um canal do pixel do X em 0..255 */
static uint32_t canal(unsigned long p, unsigned long mascara) { return mascara ? (uint32_t)((p & mascara) * 255 / mascara) : 0; }

/* Desenha o que a janela mostra agora no HDC dado. No Mono o HDC do Graphics.GetHdc é o próprio
   GpGraphics do libgdiplus, então o desenho vai por ele: solta o HDC, desenha e pega de novo. */
int PrintWindow(intptr_t h, void *hdc, unsigned int flags)
{
    static void *gdip;
    if (!gdip) gdip = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (!gdip) gdip = dlopen("libgdiplus.so", RTLD_LAZY);
    int (*criar)(int, int, int, int, void *, void **) = gdip ? dlsym(gdip, "GdipCreateBitmapFromScan0") : NULL;
    int (*desenhar)(void *, void *, int, int, int, int) = gdip ? dlsym(gdip, "GdipDrawImageRectI") : NULL;
    int (*descartar)(void *) = gdip ? dlsym(gdip, "GdipDisposeImage") : NULL;
    int (*soltar)(void *, void *) = gdip ? dlsym(gdip, "GdipReleaseDC") : NULL;
    int (*pegar)(void *, void **) = gdip ? dlsym(gdip, "GdipGetDC") : NULL;
    if (!criar || !desenhar || !descartar || !soltar || !pegar || !hdc || !entrar()) return 0;
    XWindowAttributes a; XImage *img = NULL;
    if (atributos((Window)h, &a) && a.map_state == IsViewable)
        img = XGetImage(tela, (Window)h, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
    uint32_t *px = NULL;
    if (img && errou == 0)
    {
        px = malloc((size_t)a.width * a.height * 4);
        for (int y = 0; y < a.height; y++)
            for (int x = 0; x < a.width; x++)
            {
                unsigned long p = XGetPixel(img, x, y);
                px[(size_t)y * a.width + x] = 0xFF000000u | canal(p, img->red_mask) << 16 | canal(p, img->green_mask) << 8 | canal(p, img->blue_mask);
            }
    }
    if (img) XDestroyImage(img);
    int ok = sair() && px;
    if (ok)
    {
        void *bmp = NULL, *outro = NULL;
        ok = criar(a.width, a.height, a.width * 4, 0x0026200A /* 32bppARGB */, px, &bmp) == 0;
        if (ok)
        {
            soltar(hdc, hdc);
            ok = desenhar(hdc, bmp, 0, 0, a.width, a.height) == 0;
            pegar(hdc, &outro);
            descartar(bmp);
        }
    }
    free(px);
    return ok;
}

/* ShowWindow e SetForegroundWindow: sobe e dá o foco */
static int subir(intptr_t h)
{
    if (!entrar()) return 0;
    XWindowAttributes a;
    if (atributos((Window)h, &a))
    {
        XMapRaised(tela, (Window)h);
        XSetInputFocus(tela, (Window)h, RevertToParent, CurrentTime);
    }
    return sair();
}

int ShowWindow(intptr_t h, int c) { return subir(h); }
int SetForegroundWindow(intptr_t h) { return subir(h); }
