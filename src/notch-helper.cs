using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Prancheta.Notch
{
    // =====================================================================
    // Janelas do usuario + forca-las ao primeiro plano
    // =====================================================================

    internal static class Janelas
    {
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x80;
        const uint GW_OWNER = 4;
        const int DWMWA_CLOAKED = 14;
        const string CLASSE_UWP = "Windows.UI.Core.CoreWindow";

        // Estas classes sao da casca do Windows: o fundo da area de trabalho,
        // a barra de tarefas e o visor da Visao de Tarefas.
        public static readonly string[] CLASSES_DO_SHELL =
        {
            "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
            CLASSE_UWP, "MultitaskingViewFrame",
            "XamlExplorerHostIslandWindow", "ForegroundStaging",
            "TaskSwitcherWnd", "NotifyIconOverflowWindow"
        };

        static string exeDoPai;
        static bool leuPai;

        // A propria Prancheta e o processo pai dela nao entram na lista; o
        // exe do pai e lido uma vez so.
        public static bool EhDoPrancheta(uint pid, string exe)
        {
            if (pid == Programa.MeuPid) return true;
            if (Programa.PidDoPai != 0 && pid == Programa.PidDoPai) return true;

            // Reads the parent's path once, and only when a parent pid is known; if the read
            // returns null, it is not retried and no exe will match the parent by path.
            if (!leuPai && Programa.PidDoPai != 0)
            {
                exeDoPai = W.CaminhoDoProcesso(Programa.PidDoPai);
                leuPai = true;
            }
            // Matching by path also excludes other instances of the parent's exe, not only the
            // parent process itself.
            return exeDoPai != null && exe != null
                && string.Equals(exe, exeDoPai, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------
        // Janelas de topo visiveis do usuario. Ficam de fora as pop-ups (que
        // tem dono), as de ferramenta, as sem titulo, as escondidas pelo DWM
        // e as da casca do Windows. Para os apps de loja o PID e o do app de
        // verdade, nao o da Application Frame Host.
        // ------------------------------------------------------------------
        public static List<InfoJanela> Visiveis()
        {
            var lista = new List<InfoJanela>();

            // Built on first need and at most once per call of Visiveis, even when several
            // store-app frames need it.
            Dictionary<string, uint> uwpPorTitulo = null;

            EnumProc proc = (h, l) =>
            {
                // Any failure on one window skips only that window; returning true keeps the
                // enumeration going.
                try
                {
                    if (!W.IsWindowVisible(h)) return true;
                    if (W.GetWindow(h, GW_OWNER) != IntPtr.Zero) return true; // janela pop-up
                    int estilo = W.GetWindowLong(h, GWL_EXSTYLE);
                    if ((estilo & WS_EX_TOOLWINDOW) != 0) return true;        // janela de ferramenta
                    if (W.GetWindowTextLength(h) <= 0) return true;          // janela sem titulo
                    int cloaked;                                            // em outro desktop virtual, escondida pelo shell etc.
                    // The cloaked flag is trusted only when the DWM call succeeds; if the call
                    // fails, the window stays in the list.
                    if (W.DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0)
                        return true;
                    if (Array.IndexOf(CLASSES_DO_SHELL, W.Classe(h)) >= 0) return true; // fundo da area de trabalho / visor de tarefas
                    uint pid; W.GetWindowThreadProcessId(h, out pid);
                    string exe = W.CaminhoDoProcesso(pid);
                    string titulo = W.Titulo(h);

                    // A moldura da Application Frame Host nao diz qual app de loja
                    // mora por baixo: o PID certo e o da CoreWindow do app.
                    bool uwp = false;
                    if (exe != null && Path.GetFileName(exe).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        uint dentro = PidDeDentro(h, pid);
                        if (dentro == 0)
                        {
                            // A CoreWindow nem sempre e filha da moldura: procura
                            // entre as de topo pelo titulo, uma varredura por chamada.
                            if (uwpPorTitulo == null) uwpPorTitulo = CoreWindowsDeTopo();
                            uwpPorTitulo.TryGetValue(titulo, out dentro);
                        }
                        if (dentro == 0) return true;           // moldura sem app nenhum
                        // From here on, pid and exe describe the store app, so the exclusion
                        // checks and the name lookup refer to the app and not to the frame host.
                        pid = dentro; exe = W.CaminhoDoProcesso(pid); uwp = true;
                    }
                    if (exe == null) return true;               // processo sem caminho legivel
                    if (EhDoPrancheta(pid, exe)) return true;   // a propria dupla nao e janela do usuario

                    lista.Add(new InfoJanela { H = h, Pid = pid, Exe = exe, Titulo = titulo, Uwp = uwp });
                }
                catch { }
                return true;
            };

            // The delegate is kept alive until EnumWindows returns, so the collector cannot
            // reclaim it while native code still calls back into it.
            W.EnumWindows(proc, IntPtr.Zero);
            GC.KeepAlive(proc);
            return lista;
        }

        // A moldura tem a CoreWindow do app como filha, e a CoreWindow carrega
        // o PID real do processo da loja.
        static uint PidDeDentro(IntPtr moldura, uint pidMoldura)
        {
            uint achado = 0;
            EnumProc filhos = (h, l) =>
            {
                uint p; W.GetWindowThreadProcessId(h, out p);
                // The frame's own children share the frame's pid; only a CoreWindow from another
                // process identifies the hosted app.
                if (p != pidMoldura && W.Classe(h) == CLASSE_UWP) { achado = p; return false; }
                return true;
            };
            W.EnumChildWindows(moldura, filhos, IntPtr.Zero);
            GC.KeepAlive(filhos);
            return achado;
        }

        // CoreWindows de topo, por titulo, recolhidas da area de trabalho
        // inteira de uma vez.
        static Dictionary<string, uint> CoreWindowsDeTopo()
        {
            var achado = new Dictionary<string, uint>();
            EnumProc proc = (h, l) =>
            {
                try
                {
                    if (W.Classe(h) != CLASSE_UWP) return true;
                    string t = W.Titulo(h);
                    // An empty title cannot be matched, and for duplicate titles the first window
                    // in z-order wins.
                    if (t.Length == 0 || achado.ContainsKey(t)) return true; // a primeira vence
                    uint p; W.GetWindowThreadProcessId(h, out p);
                    if (p != 0) achado[t] = p;
                }
                catch { }
                return true;
            };
            W.EnumWindows(proc, IntPtr.Zero);
            GC.KeepAlive(proc);
            return achado;
        }

        // Nome "bonito" de um exe. Do mais fiel ao mais pobre:
        //   1. como a Microsoft Store chama o pacote  (Spotify, Calculadora...)
        //   2. a descricao que o proprio exe traz     ("Visual Studio Code")
        //   3. o nome do produto                       ("Microsoft Visual Studio Code")
        //   4. o titulo da janela UWP
        //   5. o nome do arquivo                       ("spotify")
        public static string EscolherAmigavel(string loja, string descricao,
                                              string produto, string tituloUwp, string nome)
        {
            string[] ordem = { loja, descricao, produto, tituloUwp, nome };
            foreach (var cand in ordem)
            {
                if (cand == null) continue;
                string t = cand.Trim();
                if (t.Length == 0) continue;
                if (Array.IndexOf(GENERICOS, t.ToLowerInvariant()) >= 0) continue;
                // Long names are cut to 80 characters; trailing spaces left by the cut are
                // removed.
                if (t.Length > MAX_AMIGAVEL) t = t.Substring(0, MAX_AMIGAVEL).TrimEnd();
                return t;
            }
            // Reached only when every candidate is null, blank or generic; the file name is then
            // returned as it was given, even if it is empty or generic.
            return nome;
        }

        // Os nomes sao guardados por exe: abrir o .exe a cada janela custa caro.
        static string Amigavel(InfoJanela j)
        {
            NomesDoExe c;
            lock (cacheNomes)
            {
                if (!cacheNomes.TryGetValue(j.Exe, out c))
                {
                    c = new NomesDoExe();

                    // Para um app de loja o nome certo vem do pacote do processo.
                    if (j.Uwp) c.Loja = NomesDeApp.PeloWindows(W.AumidDoProcesso(j.Pid));

                    try
                    {
                        var v = FileVersionInfo.GetVersionInfo(j.Exe);
                        c.Descricao = v.FileDescription;
                        c.Produto = v.ProductName;
                    }
                    catch { /* exe ilegivel: vale so o nome do arquivo */ }
                    // Excedeu: zera e preenche de novo.
                    if (cacheNomes.Count > 256) cacheNomes.Clear();
                    cacheNomes[j.Exe] = c;
                }
            }

            // The UWP window title is a candidate only for store apps; for other apps it would
            // just be a document title.
            return EscolherAmigavel(c.Loja, c.Descricao, c.Produto, j.Uwp ? j.Titulo : null,
                                    NomeDoExe(j.Exe));
        }

        // Limite de janelas listadas por app.
        const int MAX_LISTA = 50;
        // Tamanho maximo do nome amigavel.
        const int MAX_AMIGAVEL = 80;

        // Nomes que nao dizem nada: a janela do Java carrega "Java(TM)
        // Platform SE binary" e a do Electron se chama "Electron".
        static readonly string[] GENERICOS =
        {
            "electron", "java(tm) platform se binary", "openjdk platform binary",
            "application frame host"
        };

        static readonly Dictionary<string, NomesDoExe> cacheNomes =
            new Dictionary<string, NomesDoExe>(StringComparer.OrdinalIgnoreCase);

        class NomesDoExe
        {
            public string Loja;
            public string Descricao;
            public string Produto;
        }

        // Agrupa as janelas por exe, na ordem em que a primeira apareceu (que
        // ja e a do empilhamento).
        public static List<object> Listar()
        {
            IntPtr fg = W.GetForegroundWindow();
            var janelas = Visiveis();
            foreach (var j in janelas) j.Amigavel = Amigavel(j);
            return Agrupar(janelas, fg);
        }

        public static List<object> Agrupar(List<InfoJanela> js, IntPtr fg)
        {
            var apps = new List<object>();
            // Keyed by full path, case-insensitive: two different exes with the same file name
            // become separate apps.
            var porExe = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            foreach (var j in js)
            {
                string nome = NomeDoExe(j.Exe);
                Dictionary<string, object> app;
                if (!porExe.TryGetValue(j.Exe, out app))
                {
                    app = Programa.D("exe", j.Exe, "nome", nome, "amigavel", j.Amigavel ?? nome,
                            "janelas", 0, "titulo", j.Titulo, "frente", false,
                            "lista", new List<object>());
                    if (j.Uwp) app["uwp"] = true;
                    porExe[j.Exe] = app;
                    apps.Add(app);
                }
                // The count includes every window, even those beyond the 50 kept in the list.
                app["janelas"] = (int)app["janelas"] + 1;
                var lista = (List<object>)app["lista"];
                if (lista.Count < MAX_LISTA)
                    lista.Add(Programa.D("titulo", j.Titulo, "hwnd", j.H.ToInt64()));
                // IntPtr.Zero means there is no foreground window, so a window entry with hwnd 0
                // is never marked as being in front.
                if (j.H == fg && fg != IntPtr.Zero) app["frente"] = true;
            }
            return apps;
        }

        // Com separador (\ /) no pedido, o caminho inteiro tem que bater; sem
        // ele, bate o nome do arquivo, com ou sem o .exe.
        public static bool Combina(string exeDaJanela, string pedido)
        {
            string jan = exeDaJanela.Replace('/', '\\');
            string ped = pedido.Replace('/', '\\');
            if (ped.IndexOf('\\') >= 0)
                return jan.Equals(ped, StringComparison.OrdinalIgnoreCase);

            // Without a separator, LastIndexOf returns -1, so the substring starts at 0 and uses
            // the whole string; "code" and "code.exe" both match "C:\x\Code.exe".
            string nomeJan = jan.Substring(jan.LastIndexOf('\\') + 1);
            return nomeJan.Equals(ped, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileNameWithoutExtension(nomeJan).Equals(ped, StringComparison.OrdinalIgnoreCase);
        }

        public static string NomeDoExe(string exe)
        {
            string s = (exe ?? "").Replace('/', '\\');
            s = s.Substring(s.LastIndexOf('\\') + 1);
            // "C:\x\Code.exe" becomes "Code"; only a final .exe extension is removed.
            return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s;
        }

        // ------------------------------------------------------------------
        // Leitura do pedido + foco
        // ------------------------------------------------------------------

        public static readonly string[] NAVEGADORES = { "msedge", "chrome", "firefox", "brave", "opera" };

        public static bool EhNavegador(string exe)
        {
            return Array.IndexOf(NAVEGADORES, NomeDoExe(exe).ToLowerInvariant()) >= 0;
        }

        // O retorno de LerPedido e exclusivo: ou um pedido utilizavel, ou a
        // descricao do que faltou.
        public static PedidoFrente LerPedido(Dictionary<string, object> p, out string erro)
        {
            erro = null;
            var pf = new PedidoFrente();
            pf.Hwnd = Arg.Longo(p, "hwnd", 0);
            pf.Exe = Arg.Texto(p, "exe");
            pf.Titulo = Arg.Texto(p, "titulo");
            pf.Navegadores = Arg.Sim(p, "navegadores");
            // Blank strings count as missing, so a request made only of spaces fails instead of
            // matching everything.
            if (pf.Exe != null && pf.Exe.Trim().Length == 0) pf.Exe = null;
            // Puramente espacos nao e titulo nenhum.
            if (pf.Titulo != null && Texto.Normalizar(pf.Titulo).Length == 0) pf.Titulo = null;

            if (pf.Hwnd != 0 || pf.Exe != null || pf.Titulo != null) return pf;

            erro = pf.Navegadores
                ? "Falta \"titulo\" (o trecho do título da janela do navegador)."
                : "Falta \"exe\", \"titulo\" ou \"hwnd\".";
            return null;
        }

        public static InfoJanela Escolher(List<InfoJanela> js, PedidoFrente pf)
        {
            // A nonzero hwnd takes priority: exe and title are ignored, and an hwnd that is not
            // found gives null with no fallback.
            if (pf.Hwnd != 0)
            {
                foreach (var j in js) if (j.H.ToInt64() == pf.Hwnd) return j;
                return null;
            }
            foreach (var j in js)
            {
                if (pf.Exe != null)
                {
                    if (!Combina(j.Exe, pf.Exe)) continue;
                }
                else if (pf.Navegadores && !EhNavegador(j.Exe))
                    continue;
                if (Texto.Contem(j.Titulo, pf.Titulo)) return j;
            }
            return null;
        }

        // Escolhe a janela do pedido e a traz para a frente, dizendo se achou,
        // se chegou a frente e por qual metodo.
        public static Dictionary<string, object> Frente(PedidoFrente pf)
        {
            var j = Escolher(Visiveis(), pf);
            if (j == null) return Programa.D("achou", false, "frente", false, "metodo", null);

            string met = Foco.TrazerParaFrente(j.H, j.Pid);
            return Programa.D("achou", true, "frente", met != null, "metodo", met,
                     "titulo", j.Titulo, "hwnd", j.H.ToInt64(), "exe", j.Exe);
        }

        // Diagnostico: agrupa e escolhe sobre as janelas que vem no proprio
        // pedido, sem olhar a tela.
        public static Dictionary<string, object> Diagnostico(Dictionary<string, object> p)
        {
            var js = new List<InfoJanela>();
            object jj;
            if (p.TryGetValue("janelas", out jj) && jj is List<object>)
            {
                foreach (var it in (List<object>)jj)
                {
                    var d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    js.Add(new InfoJanela
                    {
                        Exe       = Arg.Texto(d, "exe")     ?? "",
                        Titulo    = Arg.Texto(d, "titulo")  ?? "",
                        H         = new IntPtr(Arg.Longo(d, "hwnd", 0)),
                        Uwp       = Arg.Sim(d, "uwp"),
                        Amigavel  = Arg.Texto(d, "amigavel")
                    });
                }
            }

            // fg comes from the request, so the front flag can be checked without the real screen.
            var o = Programa.D("apps", Agrupar(js, new IntPtr(Arg.Longo(p, "fg", 0))));

            object pp;
            if (p.TryGetValue("pedido", out pp) && pp is Dictionary<string, object>)
            {
                string erro;
                var pf = LerPedido((Dictionary<string, object>)pp, out erro);
                if (pf == null) o["erro"] = erro;
                else { var j = Escolher(js, pf); o["escolhida"] = j == null ? null : (object)j.H.ToInt64(); }
            }
            return o;
        }
    }

    internal static class Foco
    {
        // ------------------------------------------------------------------
        // Foco
        // ------------------------------------------------------------------

        const int SW_RESTORE = 9;
        const byte VK_MENU = 0x12;
        const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        const uint KEYEVENTF_KEYUP = 0x0002;
        const uint ASFW_ANY = 0xFFFFFFFF;
        const uint GA_ROOTOWNER = 3;

        // Tenta, do jeito mais brando ao mais forcado, trazer a janela para a
        // frente. Devolve o metodo que funcionou, ou null.
        public static string TrazerParaFrente(IntPtr h, uint pidAlvo)
        {
            if (!W.IsWindow(h)) return null;
            // A minimized window is restored first; bringing it to the foreground alone would
            // leave it minimized.
            if (W.IsIconic(h)) W.ShowWindow(h, SW_RESTORE);

            try { W.AllowSetForegroundWindow(ASFW_ANY); } catch { }
            if (pidAlvo != 0) { try { W.AllowSetForegroundWindow(pidAlvo); } catch { } }

            W.SetForegroundWindow(h);
            // The first plain SetForegroundWindow can be refused when this process does not own
            // the foreground; each later method is tried only after Chegou confirms the earlier
            // one failed, so a success returns at once and never triggers Alt presses or input
            // attachment.
            if (Chegou(h, 60)) return "direto";

            // Uma entrada de mouse vazia conta como acao do usuario e libera
            // o primeiro plano; o cursor nao se move.
            try
            {
                var entrada = new INPUT[1];
                // An all-zero mouse input carries no movement and no button flags, so it counts as
                // input without moving the cursor or clicking.
                entrada[0].type = 0;                                // entrada de mouse
                W.SendInput(1, entrada, Marshal.SizeOf(typeof(INPUT)));
                W.SetForegroundWindow(h);
                if (Chegou(h, 60)) return "entrada";
            }
            catch { }

            // Com as filas de entrada ligadas, o SetForegroundWindow passa.
            Grudado(h, () => { W.BringWindowToTop(h); W.SetForegroundWindow(h); W.SetActiveWindow(h); });
            if (Chegou(h, 80)) return "attach";

            // Dois toques de Alt antes de tentar de novo.
            Grudado(h, () => { AltDuplo(); W.BringWindowToTop(h); W.SetForegroundWindow(h); });
            if (Chegou(h, 120)) return "alt";

            W.SwitchToThisWindow(h, true);
            if (Chegou(h, 250)) return "switch";

            return null;
        }

        // Espera ate esperaMs a janela chegar a frente: ela mesma, ou a dona
        // raiz da que esta na frente.
        static bool Chegou(IntPtr h, int esperaMs)
        {
            // Polls every 15 ms and checks once more after the deadline is passed, so Chegou(h,
            // 60) looks at most five times, at 0, 15, 30, 45 and 60 ms, before giving up.
            for (int t = 0; ; t += 15)
            {
                var fg = W.GetForegroundWindow();
                // A dialog or owned pop-up of the target may take the foreground instead of the
                // target itself; its root owner being the target still counts as success.
                if (fg == h || (fg != IntPtr.Zero && W.GetAncestor(fg, GA_ROOTOWNER) == h))
                    return true;
                if (t >= esperaMs) return false;
                Thread.Sleep(15);
            }
        }

        // Dois toques de Alt.
        static void AltDuplo()
        {
            // Each press is followed by its release, so no Alt stays held down once the method
            // returns.
            for (int i = 0; i < 2; i++)
            {
                W.keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY, UIntPtr.Zero);
                W.keybd_event(VK_MENU, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
        }

        // Liga a fila de entrada desta thread as da janela da frente e do
        // alvo durante a acao, e desliga em seguida.
        static void Grudado(IntPtr h, Action a)
        {
            uint eu = W.GetCurrentThreadId();
            uint pidDaFrente, pidAlvo;
            uint threadDaFrente = W.GetWindowThreadProcessId(W.GetForegroundWindow(), out pidDaFrente);
            uint threadAlvo = W.GetWindowThreadProcessId(h, out pidAlvo);

            // Attaching a thread's input to itself is skipped, and so is a thread of zero, which
            // means the window is gone; only attachments that succeeded are detached in the
            // finally block.
            bool grudouFrente = threadDaFrente != 0 && threadDaFrente != eu
                             && W.AttachThreadInput(eu, threadDaFrente, true);
            // When the target already owns the foreground thread, it was attached just above;
            // attaching it a second time would leave a second link that the finally block never
            // removes.
            bool grudouAlvo = threadAlvo != 0 && threadAlvo != eu && threadAlvo != threadDaFrente
                           && W.AttachThreadInput(eu, threadAlvo, true);

            try { a(); }
            finally
            {
                if (grudouFrente) W.AttachThreadInput(eu, threadDaFrente, false);
                if (grudouAlvo) W.AttachThreadInput(eu, threadAlvo, false);
            }
        }

    }
    internal static class TelaCheia
    {
        // UserNotificationState:
        //   Busy                  2  um app em tela cheia
        //   RunningD3DFullScreen  3  um app em D3D em tela cheia plena
        //   PresentationMode      4  modo de apresentação do Windows
        const int QUNS_BUSY = 2;
        const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
        const int QUNS_PRESENTATION_MODE = 4;

        const uint MONITOR_DEFAULTTONEAREST = 2;
        const uint MONITORINFOF_PRIMARY = 1;

        static Timer relogio;
        static bool ultima;                 // so o que MUDA vai para a saida
        static int ocupado;                 // o Timer reentra se a avaliacao demorar mais que 1s
        static bool avisouErro;             // o erro vai para o log uma vez so

        public static void Iniciar()
        {
            relogio = new Timer(Tique, null, 1000, 1000);
        }

        static void Tique(object _)
        {
            // Only one evaluation runs at a time; a tick that arrives while the previous one is
            // still running is dropped, not queued.
            if (Interlocked.Exchange(ref ocupado, 1) == 1) return;
            try
            {
                var v = Avaliar();
                bool ativa = (bool)v["ativa"];
                // Only a change is reported: the first event goes out only when the state first
                // becomes active, because ultima starts as false.
                if (ativa != ultima)
                {
                    ultima = ativa;
                    Saida.Evento("tela_cheia", "ativa", ativa, "motivo", v["motivo"]);
                }
            }
            catch (DllNotFoundException)
            {
                // Sem a DLL nao ha o que avaliar: para o relogio.
                relogio.Dispose();
            }
            catch (Exception e)
            {
                if (!avisouErro)
                {
                    avisouErro = true;
                    Saida.Log ("tela cheia: " + e.Message);
                }
            }
            finally
            {
                Interlocked.Exchange(ref ocupado, 0);
            }
        }

        public static Dictionary<string, object> Avaliar()
        {
            // -1 matches none of the QUNS values, so when the query is missing or fails, only the
            // window geometry can set a motive.
            int quns = -1;
            try
            {
                int t;
                if (W.SHQueryUserNotificationState(out t) == 0)
                    quns = t;
            }
            catch (EntryPointNotFoundException)
            {
                // Sem SHQueryUserNotificationState segue so com a geometria.
            }

            IntPtr fg = W.GetForegroundWindow();
            string classeFg = fg == IntPtr.Zero ? "" : W.Classe(fg);

            // No foreground window, or a shell window such as the desktop or taskbar, never counts
            // as full screen, except through presentation mode.
            bool daShell = fg == IntPtr.Zero || Array.IndexOf(Janelas.CLASSES_DO_SHELL, classeFg) >= 0;
            bool deMim = false, noPrincipal = false, cobre = false, maximizada = false;
            if (!daShell)
            {
                uint pid; W.GetWindowThreadProcessId(fg, out pid);
                // Janela da propria Prancheta nao e "tela cheia".
                deMim = pid == Programa.MeuPid || (Programa.PidDoPai != 0 && pid == Programa.PidDoPai);

                var mi = new MONITORINFO();
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                IntPtr monitor = W.MonitorFromWindow(fg, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero && W.GetMonitorInfo(monitor, ref mi))
                {
                    noPrincipal = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0;
                    RECT r;
                    if (W.GetWindowRect(fg, out r))
                    {
                        // Greater-or-equal comparisons let a borderless window that spills past
                        // the monitor edges still count as covering it.
                        cobre = r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
                             && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
                    }
                }
                maximizada = W.IsZoomed(fg);
            }

            return Decidir(quns, daShell, deMim, noPrincipal, cobre, maximizada);
        }

        // A politica, isolada das chamadas de SO.
        public static Dictionary<string, object> Decidir(int quns, bool shell, bool proprio,
            bool noPrincipal, bool cobre, bool maximizada)
        {
            string motivo = null;
            // Presentation mode applies whatever window is in front, including shell windows and
            // the assistant's own windows.
            if (quns == QUNS_PRESENTATION_MODE) motivo = "apresentacao";
            else if (!shell && !proprio && noPrincipal)
            {
                if (quns == QUNS_RUNNING_D3D_FULL_SCREEN) motivo = "d3d";
                else if (quns == QUNS_BUSY && !maximizada) motivo = "ocupado";
                // Uma janela maximizada tambem cobre o monitor, mas nao conta.
                else if (cobre && !maximizada) motivo = "cobre_o_monitor";
            }

            return Programa.D("ativa", motivo != null, "motivo", motivo, "quns", quns);
        }
    }
    internal static class Frente
    {
        // Processo e titulos da janela que esta em foco. ProcessName sai sem
        // o .exe.
        public static Dictionary<string, object> Ler()
        {
            IntPtr fg = W.GetForegroundWindow();
            if (fg == IntPtr.Zero) return Programa.D("achou", false);
            uint pid; W.GetWindowThreadProcessId(fg, out pid);
            try
            {
                // The pid is read before the process is opened, so the process may already be
                // gone; that case goes to the catch below.
                using (var proc = Process.GetProcessById((int)pid))
                    return Programa.D("achou", true,
                             "processo", proc.ProcessName,
                             "titulo", proc.MainWindowTitle,
                             "pid", (long)pid,
                             "titulo_janela", W.Titulo(fg));
            }
            catch
            {
                // Processo sumiu no meio, ou pertence a outra sessao.
                return Programa.D("achou", false);
            }
        }
    }

    // ==================================================================
    // Avisos de volume e de dispositivos de audio
    // ==================================================================

    [ComVisible(true)]
    class AvisoVolume : IAudioEndpointVolumeCallback
    {
        public int OnNotify(IntPtr dados)
        {
            Microfone.Agendar(false);
            return 0;
        }
    }

    [ComVisible(true)]
    class AvisoDispositivos : IMMNotificationClient
    {
        public int OnDeviceStateChanged(string id, int estado) { Microfone.Agendar(true); return 0; }
        public int OnDeviceAdded(string id) { Microfone.Agendar(true); return 0; }
        public int OnDeviceRemoved(string id) { Microfone.Agendar(true); return 0; }
        public int OnDefaultDeviceChanged(int fluxo, int papel, string id)
        {                          // 1 = eCapture: o aviso que interessa
            if (fluxo == 1) Microfone.Agendar(true);
            return 0;
        }
        public int OnPropertyValueChanged(string id, PROPERTYKEY chave) { return 0; }
    }

    class Ponta
    {
        public string Id, Nome;
        public IAudioEndpointVolume Vol;
        public IAudioEndpointVolumeCallback Aviso;
    }

    [ComVisible(true)]
    class AvisoVolumeSom : IAudioEndpointVolumeCallback
    {
        public int OnNotify(IntPtr dados)
        {
            Som.Agendar(false);
            return 0;
        }
    }

    [ComVisible(true)]
    class AvisoDispositivosSom : IMMNotificationClient
    {
        public int OnDeviceStateChanged(string id, int estado) { Som.Agendar(true); return 0; }
        public int OnDeviceAdded(string id) { Som.Agendar(true); return 0; }
        public int OnDeviceRemoved(string id) { Som.Agendar(true); return 0; }
        public int OnDefaultDeviceChanged(int fluxo, int papel, string id)
        {                          // 0 = eRender: o aviso que interessa
            if (fluxo == 0) Som.Agendar(true);
            return 0;
        }
        public int OnPropertyValueChanged(string id, PROPERTYKEY chave) { return 0; }
    }
}
