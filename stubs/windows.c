/* Stand-in do Windows para o helper rodar no Linux sob o Mono. NAO e o Windows: e uma biblioteca
 * pequena, instalada com os nomes que o Mono procura (libuser32.so, libkernel32.so, libdwmapi.so,
 * libshell32.so, libole32.so), com as funcoes que o helper declara, respondendo a partir de um
 * arquivo de estado em texto, nomeado pela variavel NOTCH_ESTADO e relido quando muda.
 *
 * O arquivo: um item por linha, campos separados por '|'; linhas vazias e com '#' no comeco nao contam.
 *   janela|hwnd|pid|classe|exe|titulo|marcas|esq,topo,dir,baixo|dono|pai
 *       As janelas em ordem z, a de cima primeiro. marcas, separadas por virgula: visivel,
 *       ferramenta, escondida (cloaked pelo DWM), minimizada, maximizada. O exe com barras normais;
 *       o primeiro exe de um pid e o do processo. dono e pai: hwnd, 0 ou ausente para nenhum; uma
 *       janela com pai e filha dele.
 *   monitor|esq,topo,dir,baixo          o retangulo do monitor principal
 *   notificacao|n                       o que SHQueryUserNotificationState devolve
 *   audio|id|nome|saida ou captura|marcas|volume de 0 a 100      marcas: padrao, mudo
 *   sessao|... e faixa|...              lidas pelo stand-in de WinRT (stubs/Windows)
 *
 * A janela da frente comeca sendo a primeira de topo visivel e muda com SetForegroundWindow e
 * SwitchToThisWindow; ShowWindow(SW_RESTORE) tira a minimizacao. As duas coisas valem ate o arquivo mudar.
 * O Core Audio: CoCreateInstance do MMDeviceEnumerator da objetos com as vtables de
 * IMMDeviceEnumerator, IMMDevice, IPropertyStore e IAudioEndpointVolume; uma thread olha o arquivo e
 * chama os avisos registrados quando o mudo, o volume, o padrao ou a lista de dispositivos mudam. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef struct { int32_t esq, topo, dir, baixo; } RECT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_HANDLE ((HRESULT)0x80070006)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define CLASSE_NAO_REGISTRADA ((HRESULT)0x80040154)
#define DISPOSITIVO_INVALIDO ((HRESULT)0x88890004)

typedef struct {
    uintptr_t h, dono, pai;
    uint32_t pid;
    char classe[128], exe[512], titulo[512];
    int visivel, ferramenta, escondida, minimizada, maximizada;
    RECT r;
} Janela;

typedef struct {
    char id[128], nome[256];
    int captura, padrao, mudo, volume;
} Ponta;

#define MAX_JANELAS 256
#define MAX_PONTAS 32
#define MAX_AVISOS 64

static pthread_mutex_t trava = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Janela janelas[MAX_JANELAS];
static int nj;
static Ponta pontas[MAX_PONTAS];
static int np;
static RECT monitor = {0, 0, 1920, 1080};
static int notificacao = 5;                 /* QUNS_ACCEPTS_NOTIFICATIONS */
static uintptr_t frente;
static struct stat visto;
static int leu;

static int tem_marca(const char *marcas, const char *m) {
    size_t n = strlen(m);
    for (const char *p = marcas; (p = strstr(p, m)) != NULL; p += n)
        if ((p == marcas || p[-1] == ',') && (p[n] == ',' || p[n] == 0)) return 1;
    return 0;
}

static void ler_ret(const char *s, RECT *r) {
    sscanf(s, "%d,%d,%d,%d", &r->esq, &r->topo, &r->dir, &r->baixo);
}

/* Rele o arquivo se ele mudou desde a ultima leitura. Chamada com a trava. */
static void recarregar(void) {
    const char *nome = getenv("NOTCH_ESTADO");
    struct stat st;
    if (nome == NULL || stat(nome, &st) != 0) memset(&st, 0, sizeof st);
    if (leu && st.st_ino == visto.st_ino && st.st_size == visto.st_size
        && st.st_mtim.tv_sec == visto.st_mtim.tv_sec && st.st_mtim.tv_nsec == visto.st_mtim.tv_nsec) return;
    leu = 1;
    visto = st;
    nj = np = 0;
    monitor = (RECT){0, 0, 1920, 1080};
    notificacao = 5;
    FILE *f = nome ? fopen(nome, "r") : NULL;
    if (f == NULL) return;
    char linha[2048];
    while (fgets(linha, sizeof linha, f)) {
        linha[strcspn(linha, "\r\n")] = 0;
        if (linha[0] == '#' || linha[0] == 0) continue;
        char *c[12] = {0};
        int n = 0;
        for (char *p = linha; p != NULL && n < 12; n++) {
            c[n] = p;
            p = strchr(p, '|');
            if (p) *p++ = 0;
        }
        for (int i = n; i < 12; i++) c[i] = "";
        if (strcmp(c[0], "janela") == 0 && nj < MAX_JANELAS) {
            Janela *j = &janelas[nj++];
            memset(j, 0, sizeof *j);
            j->h = strtoull(c[1], NULL, 0);
            j->pid = strtoul(c[2], NULL, 0);
            snprintf(j->classe, sizeof j->classe, "%s", c[3]);
            snprintf(j->exe, sizeof j->exe, "%s", c[4]);
            snprintf(j->titulo, sizeof j->titulo, "%s", c[5]);
            j->visivel = tem_marca(c[6], "visivel");
            j->ferramenta = tem_marca(c[6], "ferramenta");
            j->escondida = tem_marca(c[6], "escondida");
            j->minimizada = tem_marca(c[6], "minimizada");
            j->maximizada = tem_marca(c[6], "maximizada");
            ler_ret(c[7], &j->r);
            j->dono = strtoull(c[8], NULL, 0);
            j->pai = strtoull(c[9], NULL, 0);
        } else if (strcmp(c[0], "monitor") == 0) {
            ler_ret(c[1], &monitor);
        } else if (strcmp(c[0], "notificacao") == 0) {
            notificacao = atoi(c[1]);
        } else if (strcmp(c[0], "audio") == 0 && np < MAX_PONTAS) {
            Ponta *p = &pontas[np++];
            snprintf(p->id, sizeof p->id, "%s", c[1]);
            snprintf(p->nome, sizeof p->nome, "%s", c[2]);
            p->captura = strcmp(c[3], "captura") == 0;
            p->padrao = tem_marca(c[4], "padrao");
            p->mudo = tem_marca(c[4], "mudo");
            p->volume = atoi(c[5]);
        }
    }
    fclose(f);
}

static Janela *achar(uintptr_t h) {
    recarregar();
    for (int i = 0; h != 0 && i < nj; i++)
        if (janelas[i].h == h) return &janelas[i];
    return NULL;
}

/* UTF-8 do arquivo para o UTF-16 do Windows; devolve quantas unidades cabem (sem o fim). */
static int utf16(const char *s, WCHAR *saida, int max) {
    const unsigned char *u = (const unsigned char *)s;
    int n = 0;
    while (*u) {
        uint32_t c = *u++;
        int mais = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (mais) c &= 0x3F >> mais;
        while (mais-- > 0 && (*u & 0xC0) == 0x80) c = (c << 6) | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (saida && n + 1 < max) { saida[n] = 0xD800 | ((c - 0x10000) >> 10); saida[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (saida && n < max) saida[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/* Copia o texto para o buffer do chamador, cortado em max-1 e terminado; devolve o tamanho copiado. */
static int copiar(const char *s, WCHAR *buf, int max) {
    if (buf == NULL || max <= 0) return 0;
    int n = utf16(s, buf, max - 1);
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    return n;
}

/* ------------------------------------------------------------------ user32 */

typedef int (*EnumProc)(uintptr_t h, intptr_t l);

static int enumerar(uintptr_t pai, EnumProc proc, intptr_t l) {
    uintptr_t hs[MAX_JANELAS];
    int n = 0;
    pthread_mutex_lock(&trava);
    recarregar();
    for (int i = 0; i < nj; i++)
        if (janelas[i].pai == pai) hs[n++] = janelas[i].h;
    pthread_mutex_unlock(&trava);
    for (int i = 0; i < n; i++)
        if (!proc(hs[i], l)) break;
    return 1;
}

int EnumWindows(EnumProc proc, intptr_t l) { return enumerar(0, proc, l); }
int EnumChildWindows(uintptr_t pai, EnumProc proc, intptr_t l) { return pai ? enumerar(pai, proc, l) : 1; }

/* Le um campo inteiro de uma janela com a trava; o padrao quando a janela nao existe. */
#define CAMPO(h, expr, padrao) ({ pthread_mutex_lock(&trava); Janela *j = achar(h); \
    intptr_t v_ = j ? (intptr_t)(expr) : (padrao); pthread_mutex_unlock(&trava); v_; })

int IsWindow(uintptr_t h) { return CAMPO(h, 1, 0); }
int IsWindowVisible(uintptr_t h) { return CAMPO(h, j->visivel, 0); }
int IsIconic(uintptr_t h) { return CAMPO(h, j->minimizada, 0); }
int IsZoomed(uintptr_t h) { return CAMPO(h, j->maximizada && !j->minimizada, 0); }
int GetWindowLongW(uintptr_t h, int indice) {
    return CAMPO(h, indice == -20 && j->ferramenta ? 0x80 : 0, 0);   /* GWL_EXSTYLE, WS_EX_TOOLWINDOW */
}
uintptr_t GetWindow(uintptr_t h, unsigned cmd) { return CAMPO(h, cmd == 4 ? j->dono : 0, 0); }  /* GW_OWNER */
int GetWindowTextLengthW(uintptr_t h) { return CAMPO(h, utf16(j->titulo, NULL, 0), 0); }
int GetWindowTextW(uintptr_t h, WCHAR *buf, int max) { return CAMPO(h, copiar(j->titulo, buf, max), 0); }
int GetClassNameW(uintptr_t h, WCHAR *buf, int max) { return CAMPO(h, copiar(j->classe, buf, max), 0); }

/* O thread de uma janela e inventado a partir do pid: nao e zero enquanto a janela existe. */
uint32_t GetWindowThreadProcessId(uintptr_t h, uint32_t *pid) {
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    if (pid) *pid = j ? j->pid : 0;
    pthread_mutex_unlock(&trava);
    return j ? j->pid + 100000 : 0;
}

/* GA_PARENT (1) sobe um pai; GA_ROOT (2) ate a de topo; GA_ROOTOWNER (3) segue tambem os donos. */
uintptr_t GetAncestor(uintptr_t h, unsigned flags) {
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    uintptr_t r = 0;
    if (j && flags == 1) r = j->pai;
    else if (j) {
        for (int k = 0; k < MAX_JANELAS && j->pai && achar(j->pai); k++) j = achar(j->pai);
        for (int k = 0; flags == 3 && k < MAX_JANELAS && j->dono && achar(j->dono); k++) j = achar(j->dono);
        r = j->h;
    }
    pthread_mutex_unlock(&trava);
    return r;
}

uintptr_t GetForegroundWindow(void) {
    pthread_mutex_lock(&trava);
    recarregar();
    Janela *j = achar(frente);
    uintptr_t r = j && j->pai == 0 ? j->h : 0;
    for (int i = 0; r == 0 && i < nj; i++)
        if (janelas[i].pai == 0 && janelas[i].visivel) r = janelas[i].h;
    pthread_mutex_unlock(&trava);
    return r;
}

int SetForegroundWindow(uintptr_t h) {
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    if (j && j->pai == 0) frente = h;
    pthread_mutex_unlock(&trava);
    return j && j->pai == 0;
}

int ShowWindow(uintptr_t h, int cmd) {
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    int antes = j && j->visivel;
    if (j && (cmd == 9 || cmd == 1)) j->minimizada = 0;            /* SW_RESTORE, SW_SHOWNORMAL */
    pthread_mutex_unlock(&trava);
    return antes;
}

void SwitchToThisWindow(uintptr_t h, int altTab) {
    (void)altTab;
    ShowWindow(h, 9);
    SetForegroundWindow(h);
}

uintptr_t SetActiveWindow(uintptr_t h) { (void)h; return GetForegroundWindow(); }
int BringWindowToTop(uintptr_t h) { return IsWindow(h); }
int AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }
int AttachThreadInput(uint32_t de, uint32_t para, int ligar) { (void)de; (void)para; (void)ligar; return 1; }
uint32_t SendInput(uint32_t n, void *entradas, int tamanho) { (void)entradas; (void)tamanho; return n; }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { (void)vk; (void)scan; (void)flags; (void)extra; }

/* Minimizada, o Windows poe a janela em -32000. */
int GetWindowRect(uintptr_t h, RECT *r) {
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    if (j) *r = j->minimizada ? (RECT){-32000, -32000, -31840, -31972} : j->r;
    pthread_mutex_unlock(&trava);
    return j != NULL;
}

/* Um monitor so, o principal, de handle 1. */
uintptr_t MonitorFromWindow(uintptr_t h, uint32_t flags) { (void)h; (void)flags; return 1; }

typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;

int GetMonitorInfoW(uintptr_t m, MONITORINFO *mi) {
    if (m != 1 || mi == NULL) return 0;
    pthread_mutex_lock(&trava);
    recarregar();
    mi->rcMonitor = mi->rcWork = monitor;
    mi->dwFlags = 1;                                                /* MONITORINFOF_PRIMARY */
    pthread_mutex_unlock(&trava);
    return 1;
}

/* ------------------------------------------------------------------ dwmapi, shell32 */

HRESULT DwmGetWindowAttribute(uintptr_t h, int atributo, void *valor, int tamanho) {
    if (atributo != 14 || tamanho < 4) return E_INVALIDARG;         /* DWMWA_CLOAKED */
    pthread_mutex_lock(&trava);
    Janela *j = achar(h);
    if (j) *(int32_t *)valor = j->escondida ? 2 : 0;               /* DWM_CLOAKED_SHELL */
    pthread_mutex_unlock(&trava);
    return j ? S_OK : E_HANDLE;
}

HRESULT SHQueryUserNotificationState(int32_t *estado) {
    pthread_mutex_lock(&trava);
    recarregar();
    *estado = notificacao;
    pthread_mutex_unlock(&trava);
    return S_OK;
}

/* ------------------------------------------------------------------ kernel32 */

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* O handle de um processo e o proprio pid, para os pids que tem janela no arquivo. */
uintptr_t OpenProcess(uint32_t acesso, int herda, uint32_t pid) {
    (void)acesso; (void)herda;
    pthread_mutex_lock(&trava);
    recarregar();
    uintptr_t r = 0;
    for (int i = 0; i < nj && r == 0; i++)
        if (pid != 0 && janelas[i].pid == pid) r = pid;
    pthread_mutex_unlock(&trava);
    return r;
}

int CloseHandle(uintptr_t h) { return h != 0; }

int QueryFullProcessImageNameW(uintptr_t hp, uint32_t flags, WCHAR *buf, uint32_t *tamanho) {
    (void)flags;
    pthread_mutex_lock(&trava);
    recarregar();
    int ok = 0;
    for (int i = 0; i < nj && !ok; i++) {
        if (hp == 0 || janelas[i].pid != hp) continue;
        if (janelas[i].exe[0] == 0) break;                          /* processo sem caminho legivel */
        int n = utf16(janelas[i].exe, NULL, 0);
        if (n >= (int)*tamanho) break;                              /* ERROR_INSUFFICIENT_BUFFER */
        *tamanho = copiar(janelas[i].exe, buf, n + 1);
        ok = 1;
    }
    pthread_mutex_unlock(&trava);
    return ok;
}

/* Nenhum processo daqui e de pacote. */
int32_t GetApplicationUserModelId(uintptr_t hp, uint32_t *tamanho, WCHAR *buf) {
    (void)hp; (void)tamanho; (void)buf;
    return 15703;                                                   /* APPMODEL_ERROR_NO_APPLICATION */
}

/* ------------------------------------------------------------------ ole32: Core Audio */

typedef struct Obj { void **vtbl; char id[128]; } Obj;
typedef struct { uint16_t vt, r1, r2, r3; void *p, *p2; } PROPVARIANT;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef HRESULT (*Metodo)();

static const GUID CLSID_ENUMERADOR = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_VOLUME = {0x5CDF2C82, 0x841E, 0x4546, {0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A}};
static const GUID PKEY_NOME = {0xA45C254E, 0xDF1C, 0x4EFD, {0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0}};
static void *vt_enumerador[], *vt_dispositivo[], *vt_propriedades[], *vt_volume[];

/* Os avisos registrados: os de dispositivos (id vazio) e os de volume, pelo id do dispositivo. */
static struct { char id[128]; void *aviso; } avisos[MAX_AVISOS];
static int na;

static Metodo metodo(void *com, int i) { return (Metodo)(*(void ***)com)[i]; }

static Obj *novo(void **vtbl, const char *id) {
    Obj *o = calloc(1, sizeof *o);
    o->vtbl = vtbl;
    snprintf(o->id, sizeof o->id, "%s", id);
    return o;
}

static WCHAR *texto_com(const char *s) {
    int n = utf16(s, NULL, 0);
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    copiar(s, w, n + 1);
    return w;
}

static Ponta *ponta(const char *id) {
    recarregar();
    for (int i = 0; i < np; i++)
        if (strcmp(pontas[i].id, id) == 0) return &pontas[i];
    return NULL;
}

/* Responde pelo IUnknown e pela interface do proprio objeto, conferindo so o primeiro campo do IID. */
static HRESULT qi(Obj *o, const GUID *iid, void **saida) {
    uint32_t meu = o->vtbl == vt_enumerador ? 0xA95664D2 : o->vtbl == vt_dispositivo ? 0xD666063F
                 : o->vtbl == vt_propriedades ? 0x886D8EEB : IID_VOLUME.d1;
    *saida = iid->d1 == 0 || iid->d1 == meu ? o : NULL;
    return *saida ? S_OK : E_NOINTERFACE;
}
static uint32_t ref_mais(Obj *o) { (void)o; return 1; }
static uint32_t ref_menos(Obj *o) { (void)o; return 1; }
static HRESULT nao_feito(void) { return E_NOTIMPL; }

static void *observar(void *x);

static HRESULT registrar(const char *id, void *aviso) {
    pthread_mutex_lock(&trava);
    HRESULT r = E_INVALIDARG;
    if (aviso && na < MAX_AVISOS) {
        snprintf(avisos[na].id, sizeof avisos[na].id, "%s", id);
        avisos[na++].aviso = aviso;
        metodo(aviso, 1)(aviso);
        r = S_OK;
    }
    pthread_mutex_unlock(&trava);
    return r;
}

static HRESULT desregistrar(void *aviso) {
    pthread_mutex_lock(&trava);
    HRESULT r = E_INVALIDARG;
    for (int i = 0; i < na; i++) {
        if (avisos[i].aviso != aviso) continue;
        avisos[i] = avisos[--na];
        metodo(aviso, 2)(aviso);
        r = S_OK;
        break;
    }
    pthread_mutex_unlock(&trava);
    return r;
}

/* IMMDeviceEnumerator */
static HRESULT padrao(Obj *o, int fluxo, int papel, Obj **saida) {
    (void)o; (void)papel;
    pthread_mutex_lock(&trava);
    recarregar();
    *saida = NULL;
    for (int i = 0; i < np && !*saida; i++)
        if (pontas[i].padrao && pontas[i].captura == (fluxo == 1)) *saida = novo(vt_dispositivo, pontas[i].id);
    pthread_mutex_unlock(&trava);
    return *saida ? S_OK : E_NOTFOUND;
}
static HRESULT registrar_cliente(Obj *o, void *cliente) { (void)o; return registrar("", cliente); }
static HRESULT desregistrar_cliente(Obj *o, void *cliente) { (void)o; return desregistrar(cliente); }

/* IMMDevice */
static HRESULT ativar(Obj *o, const GUID *iid, uint32_t ctx, void *params, void **saida) {
    (void)ctx; (void)params;
    if (memcmp(iid, &IID_VOLUME, sizeof(GUID)) != 0) { *saida = NULL; return E_NOINTERFACE; }
    *saida = novo(vt_volume, o->id);
    return S_OK;
}
static HRESULT abrir_propriedades(Obj *o, uint32_t acesso, void **saida) {
    (void)acesso;
    *saida = novo(vt_propriedades, o->id);
    return S_OK;
}
static HRESULT pegar_id(Obj *o, WCHAR **saida) { *saida = texto_com(o->id); return S_OK; }

/* IPropertyStore: so o nome amigavel (PKEY_Device_FriendlyName) */
static HRESULT valor(Obj *o, const PROPERTYKEY *chave, PROPVARIANT *v) {
    memset(v, 0, sizeof *v);
    pthread_mutex_lock(&trava);
    Ponta *p = ponta(o->id);
    if (p && chave->pid == 14 && memcmp(&chave->fmtid, &PKEY_NOME, sizeof(GUID)) == 0) {
        v->vt = 31;                                                 /* VT_LPWSTR */
        v->p = texto_com(p->nome);
    }
    pthread_mutex_unlock(&trava);
    return p ? S_OK : DISPOSITIVO_INVALIDO;
}

/* IAudioEndpointVolume */
static HRESULT registrar_volume(Obj *o, void *aviso) { return registrar(o->id, aviso); }
static HRESULT desregistrar_volume(Obj *o, void *aviso) { (void)o; return desregistrar(aviso); }
static HRESULT nivel(Obj *o, float *v) {
    pthread_mutex_lock(&trava);
    Ponta *p = ponta(o->id);
    if (p) *v = p->volume / 100.0f;
    pthread_mutex_unlock(&trava);
    return p ? S_OK : DISPOSITIVO_INVALIDO;
}
static HRESULT mudo(Obj *o, int32_t *v) {
    pthread_mutex_lock(&trava);
    Ponta *p = ponta(o->id);
    if (p) *v = p->mudo;
    pthread_mutex_unlock(&trava);
    return p ? S_OK : DISPOSITIVO_INVALIDO;
}

#define IUNKNOWN (void *)qi, (void *)ref_mais, (void *)ref_menos
#define NF (void *)nao_feito
static void *vt_enumerador[] = {IUNKNOWN, NF, (void *)padrao, NF, (void *)registrar_cliente, (void *)desregistrar_cliente};
static void *vt_dispositivo[] = {IUNKNOWN, (void *)ativar, (void *)abrir_propriedades, (void *)pegar_id, NF};
static void *vt_propriedades[] = {IUNKNOWN, NF, NF, (void *)valor, NF, NF};
static void *vt_volume[] = {IUNKNOWN, (void *)registrar_volume, (void *)desregistrar_volume, NF, NF, NF, NF,
                            (void *)nivel, NF, NF, NF, NF, NF, (void *)mudo, NF, NF, NF, NF, NF};

static void iniciar_observador(void) {
    pthread_t fio;
    pthread_create(&fio, NULL, observar, NULL);
}

HRESULT CoCreateInstance(const GUID *clsid, void *externo, uint32_t ctx, const GUID *iid, void **saida) {
    static pthread_once_t uma = PTHREAD_ONCE_INIT;
    (void)externo; (void)ctx;
    *saida = NULL;
    if (memcmp(clsid, &CLSID_ENUMERADOR, sizeof(GUID)) != 0) return CLASSE_NAO_REGISTRADA;
    pthread_once(&uma, iniciar_observador);
    return qi(novo(vt_enumerador, ""), iid, saida);
}

HRESULT PropVariantClear(PROPVARIANT *v) {
    if (v->vt == 31) free(v->p);
    memset(v, 0, sizeof *v);
    return S_OK;
}

/* A thread que olha o arquivo e avisa quem se registrou do que mudou no audio. */
static void *observar(void *x) {
    (void)x;
    Ponta antes[MAX_PONTAS];
    int nantes;
    pthread_mutex_lock(&trava);
    recarregar();
    memcpy(antes, pontas, sizeof antes);
    nantes = np;
    pthread_mutex_unlock(&trava);
    for (;;) {
        usleep(100 * 1000);
        /* Cada aviso a dar: quem, qual metodo, e os argumentos. */
        struct { void *aviso; int m, fluxo; char id[128]; } dar[MAX_AVISOS * 4];
        int nd = 0;
        pthread_mutex_lock(&trava);
        recarregar();
#define DAR(a, mm, fl, i) do { if (nd < MAX_AVISOS * 4) { dar[nd].aviso = (a); dar[nd].m = (mm); dar[nd].fluxo = (fl); \
        snprintf(dar[nd].id, sizeof dar[nd].id, "%s", (i)); metodo((a), 1)(a); nd++; } } while (0)
        for (int k = 0; k < na; k++) {
            void *a = avisos[k].aviso;
            if (avisos[k].id[0] != 0) {                             /* IAudioEndpointVolumeCallback */
                Ponta *agora = ponta(avisos[k].id);
                for (int i = 0; i < nantes && agora; i++)
                    if (strcmp(antes[i].id, agora->id) == 0 && (antes[i].mudo != agora->mudo || antes[i].volume != agora->volume))
                        DAR(a, 3, 0, agora->id);                    /* OnNotify */
                continue;
            }
            for (int i = 0; i < nantes; i++)                        /* IMMNotificationClient */
                if (!ponta(antes[i].id)) DAR(a, 5, 0, antes[i].id); /* OnDeviceRemoved */
            for (int i = 0; i < np; i++) {
                int novo_ = 1;
                for (int j = 0; j < nantes; j++) if (strcmp(antes[j].id, pontas[i].id) == 0) novo_ = 0;
                if (novo_) DAR(a, 4, 0, pontas[i].id);              /* OnDeviceAdded */
            }
            for (int fluxo = 0; fluxo < 2; fluxo++) {
                const char *era = "", *e = "";
                for (int i = 0; i < nantes; i++) if (antes[i].padrao && antes[i].captura == fluxo) era = antes[i].id;
                for (int i = 0; i < np; i++) if (pontas[i].padrao && pontas[i].captura == fluxo) e = pontas[i].id;
                if (strcmp(era, e) != 0) DAR(a, 6, fluxo, e);       /* OnDefaultDeviceChanged */
            }
        }
        memcpy(antes, pontas, sizeof antes);
        nantes = np;
        pthread_mutex_unlock(&trava);
        for (int i = 0; i < nd; i++) {
            void *a = dar[i].aviso;
            WCHAR *id = texto_com(dar[i].id);
            if (dar[i].m == 3) metodo(a, 3)(a, NULL);
            else if (dar[i].m == 6) metodo(a, 6)(a, dar[i].fluxo, 0, dar[i].id[0] ? id : NULL);
            else metodo(a, dar[i].m)(a, id);
            free(id);
            metodo(a, 2)(a);
        }
    }
    return NULL;
}
