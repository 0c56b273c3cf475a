/* Stand-in do Windows (host): as chamadas de kernel32, user32 e gdi32 que o launcher faz,
   para rodar sob Mono no Linux/Xvfb. stubs/setup compila em stubs/libwin32.so e registra
   no ~/.mono/config como kernel32.dll, user32.dll e gdi32.dll.
   Arquivos: rename/fstat. Processos: /proc. Janelas: X11 no $DISPLAY (pid pela extensao
   X-Resource). Desenho: o HBITMAP do Mono e um GpBitmap* da libgdiplus. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

typedef struct { uint32_t baixo, alto; } FILETIME;
typedef struct
{
    uint32_t atributos;
    FILETIME criado, acessado, escrito;
    uint32_t volume, tamanhoAlto, tamanhoBaixo, links, indiceAlto, indiceBaixo;
} FILEINFO;

/* ---------- texto: UTF-16 (Windows) <-> UTF-8 (Linux) ---------- */

static void para_utf8(const uint16_t *de, char *para, size_t max)
{
    size_t n = 0;
    for (; *de && n + 4 < max; de++)
    {
        uint32_t c = *de;
        if (c >= 0xD800 && c < 0xDC00 && de[1] >= 0xDC00 && de[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++de - 0xDC00);
        if (c < 0x80) para[n++] = c;
        else if (c < 0x800) { para[n++] = 0xC0 | c >> 6; para[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { para[n++] = 0xE0 | c >> 12; para[n++] = 0x80 | (c >> 6 & 0x3F); para[n++] = 0x80 | (c & 0x3F); }
        else { para[n++] = 0xF0 | c >> 18; para[n++] = 0x80 | (c >> 12 & 0x3F); para[n++] = 0x80 | (c >> 6 & 0x3F); para[n++] = 0x80 | (c & 0x3F); }
    }
    para[n] = 0;
}

static int para_utf16(const unsigned char *de, uint16_t *para, int max)
{
    int n = 0;
    while (*de)
    {
        uint32_t c = *de++;
        int resto = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= resto ? 0x3F >> resto : 0x7F;
        for (; resto && *de; resto--) c = c << 6 | (*de++ & 0x3F);
        if (n + 2 >= max) return -1;
        if (c >= 0x10000) { para[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        para[n++] = c;
    }
    para[n] = 0;
    return n;
}

/* ---------- kernel32: arquivos ---------- */

int MoveFileExW(const uint16_t *origem, const uint16_t *destino, int flags)
{
    char de[4096], para[4096];
    para_utf8(origem, de, sizeof de);
    para_utf8(destino, para, sizeof para);
    if (rename(de, para) == 0) return 1;
    /* o ultimo erro do Win32 (o Mono le o errno) */
    errno = errno == ENOENT || errno == ENOTDIR ? 2 : errno == EBUSY || errno == ETXTBSY ? 32 : 5;
    return 0;
}

static FILETIME para_filetime(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    FILETIME f = { (uint32_t)v, (uint32_t)(v >> 32) };
    return f;
}

int GetFileInformationByHandle(intptr_t fd, FILEINFO *info)
{
    struct stat s;
    if (fstat((int)fd, &s) != 0) { errno = 6; return 0; }
    memset(info, 0, sizeof *info);
    info->atributos = S_ISDIR(s.st_mode) ? 0x10 : 0x80;
    info->criado = para_filetime(s.st_ctim);
    info->acessado = para_filetime(s.st_atim);
    info->escrito = para_filetime(s.st_mtim);
    info->volume = (uint32_t)s.st_dev;
    info->tamanhoAlto = (uint32_t)((uint64_t)s.st_size >> 32);
    info->tamanhoBaixo = (uint32_t)s.st_size;
    info->links = (uint32_t)s.st_nlink;
    info->indiceAlto = (uint32_t)((uint64_t)s.st_ino >> 32);
    info->indiceBaixo = (uint32_t)s.st_ino;
    return 1;
}

/* ---------- kernel32: processos (o handle e o proprio pid) ---------- */

intptr_t OpenProcess(int acesso, int herdar, int pid)
{
    if (pid > 0 && (kill(pid, 0) == 0 || errno == EPERM)) return pid;
    errno = 87;
    return 0;
}

int CloseHandle(intptr_t h)
{
    return 1;
}

/* o executavel do processo; para o Mono, o .exe que ele roda (da linha de comando, a partir do cwd) */
int QueryFullProcessImageNameW(intptr_t h, int flags, uint16_t *nome, int *tamanho)
{
    char caminho[64], exe[4096], linha[8192], cwd[4096];
    snprintf(caminho, sizeof caminho, "/proc/%d/exe", (int)h);
    ssize_t n = readlink(caminho, exe, sizeof exe - 1);
    if (n <= 0) { errno = 5; return 0; }
    exe[n] = 0;
    const char *base = strrchr(exe, '/');
    if (strncmp(base ? base + 1 : exe, "mono", 4) == 0)
    {
        snprintf(caminho, sizeof caminho, "/proc/%d/cmdline", (int)h);
        FILE *f = fopen(caminho, "rb");
        if (!f) { errno = 5; return 0; }
        size_t lidos = fread(linha, 1, sizeof linha - 1, f);
        fclose(f);
        linha[lidos] = 0;
        const char *arg = linha + strlen(linha) + 1;   /* depois do argv[0] */
        while (arg < linha + lidos && arg[0] == '-') arg += strlen(arg) + 1;
        if (arg >= linha + lidos) { errno = 5; return 0; }
        snprintf(caminho, sizeof caminho, "/proc/%d/cwd", (int)h);
        ssize_t c = readlink(caminho, cwd, sizeof cwd - 1);
        if (c <= 0) { errno = 5; return 0; }
        cwd[c] = 0;
        if (arg[0] == '/') snprintf(exe, sizeof exe, "%s", arg);
        else snprintf(exe, sizeof exe, "%s/%s", cwd, arg);
    }
    int escritos = para_utf16((const unsigned char *)exe, nome, *tamanho);
    if (escritos < 0) { errno = 122; return 0; }
    *tamanho = escritos;
    return 1;
}

/* ---------- gdi32: um DC de memoria guarda o objeto selecionado ---------- */

typedef struct { void *objeto; } DC;
typedef struct { int x, y, largura, altura; } GpRect;
typedef struct { unsigned largura, altura; int passo, formato; void *pixels; uintptr_t reservado; } GpBitmapData;
extern int GdipDisposeImage(void *imagem);
extern int GdipBitmapLockBits(void *bitmap, const GpRect *rc, unsigned modo, int formato, GpBitmapData *dados);
extern int GdipBitmapUnlockBits(void *bitmap, GpBitmapData *dados);

void *CreateCompatibleDC(void *hdc)
{
    return calloc(1, sizeof(DC));
}

void *SelectObject(DC *dc, void *objeto)
{
    void *antes = dc->objeto;
    dc->objeto = objeto;
    return antes;
}

int DeleteObject(void *objeto)
{
    return objeto && GdipDisposeImage(objeto) == 0;
}

int DeleteDC(DC *dc)
{
    free(dc);
    return 1;
}

/* ---------- user32 ---------- */

static Display *tela(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

void *GetDC(Window janela)
{
    return tela();
}

int ReleaseDC(Window janela, void *dc)
{
    return 1;
}

/* sem gerenciador de janelas no Xvfb: nao ha o que arrastar */
int SendMessage(Window janela, int msg, int wparam, int lparam)
{
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;

/* poe na janela X os pixels do bitmap selecionado em hdcSrc (32bpp ARGB = BGRA na memoria) */
int UpdateLayeredWindow(Window janela, void *hdcDst, POINT *pptDst, SIZE *tamanho, DC *hdcSrc, POINT *pptSrc,
                        int chave, void *mistura, int flags)
{
    Display *d = tela();
    if (!d || !hdcSrc || !hdcSrc->objeto) return 0;
    GpRect rc = { pptSrc ? pptSrc->x : 0, pptSrc ? pptSrc->y : 0, tamanho->cx, tamanho->cy };
    GpBitmapData dados;
    if (GdipBitmapLockBits(hdcSrc->objeto, &rc, 1 /*leitura*/, 0x26200A /*32bppARGB*/, &dados) != 0) return 0;
    int s = DefaultScreen(d);
    XImage *img = XCreateImage(d, DefaultVisual(d, s), DefaultDepth(d, s), ZPixmap, 0, dados.pixels,
                               dados.largura, dados.altura, 32, dados.passo);
    XPutImage(d, janela, DefaultGC(d, s), img, 0, 0, 0, 0, dados.largura, dados.altura);
    img->data = NULL;
    XDestroyImage(img);
    XFlush(d);
    GdipBitmapUnlockBits(hdcSrc->objeto, &dados);
    return 1;
}

typedef int (*EnumWindowsProc)(Window janela, intptr_t parametro);

/* as janelas de topo: filhas da raiz */
int EnumWindows(EnumWindowsProc callback, intptr_t parametro)
{
    Display *d = tela();
    Window raiz, pai, *filhas = NULL;
    unsigned n;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &raiz, &pai, &filhas, &n)) return 0;
    for (unsigned i = 0; i < n && callback(filhas[i], parametro); i++) ;
    if (filhas) XFree(filhas);
    return 1;
}

/* o pid do cliente X dono da janela; o Mono nao poe _NET_WM_PID */
int GetWindowThreadProcessId(Window janela, int *pid)
{
    Display *d = tela();
    XResClientIdSpec spec = { janela, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    int achado = 0;
    if (d && XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n && achado <= 0; i++) achado = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    if (achado < 0) achado = 0;
    if (pid) *pid = achado;
    return achado;
}

int IsWindowVisible(Window janela)
{
    XWindowAttributes a;
    return tela() && XGetWindowAttributes(tela(), janela, &a) && a.map_state == IsViewable;
}

int IsIconic(Window janela)
{
    Display *d = tela();
    Atom estado = XInternAtom(d, "WM_STATE", False), tipo;
    int formato, minimizada = 0;
    unsigned long n, resto;
    unsigned char *valor = NULL;
    if (XGetWindowProperty(d, janela, estado, 0, 1, False, estado, &tipo, &formato, &n, &resto, &valor) == Success && valor)
    {
        minimizada = n == 1 && *(long *)valor == 3 /*IconicState*/;
        XFree(valor);
    }
    return minimizada;
}

int ShowWindow(Window janela, int comando)
{
    int antes = IsWindowVisible(janela);
    if (comando == 0) XUnmapWindow(tela(), janela);
    else XMapRaised(tela(), janela);
    XFlush(tela());
    return antes;
}

int SetForegroundWindow(Window janela)
{
    if (!IsWindowVisible(janela)) return 0;
    XRaiseWindow(tela(), janela);
    XSetInputFocus(tela(), janela, RevertToParent, CurrentTime);
    XFlush(tela());
    return 1;
}
