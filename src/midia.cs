/*
 * Reports and controls the current Windows media session through Windows.Media.Control, reached
 * only by reflection. Every WinRT call runs in order on one background MTA thread that drains
 * fila. Pedir queues a state read or a transport command and answers through Saida.Ok. Observar
 * starts a timer whose ticks queue Conferir, which sends a "midia" event only when the serialized
 * state differs from the last one sent. Carregar resolves the types and the session manager once,
 * and Esperar turns each async WinRT call into a Task waited on for at most ESPERA_MS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Prancheta.Notch {

    // O que está tocando, pelo controle de mídia do Windows (Windows.Media.Control), tudo por reflexão
    // sobre a API WinRT. As chamadas rodam numa fila com um fio só, uma de cada vez, e as assíncronas
    // esperam cada uma até o seu limite.
    internal static class Midia {
        /// <summary>
        /// Longest wait for any single async WinRT call; past it Esperar throws instead of blocking
        /// the queue.
        /// </summary>
        private const int ESPERA_MS = 2500;
        private const int OBSERVAR_MS = 1000;
        private const int STATUS_TOCANDO = 4;     // PlaybackStatus.Playing

        /// <summary>
        /// Locking fila guards both the queue and the lazy creation of fio; Monitor.Wait and
        /// Monitor.Pulse on it put Laco to sleep and wake it.
        /// </summary>
        private static readonly Queue<Action> fila = new Queue<Action>();
        private static Thread fio;
        /// <summary>
        /// This field and the reflected types below are read and written only from actions run on
        /// the queue thread, so they take no lock.
        /// </summary>
        private static bool carregado;
        private static string falha;              // a última razão de falha já avisada
        private static MethodInfo asTask, asStream;
        private static Type tGerente, tSessao, tProps, tInfo, tControles;
        private static object gerente;

        // A capa da faixa atual, guardada pela chave aumid + título + artista + álbum.
        private static string capaChave, capaValor;
        private static DateTime capaDesde;
        private static int capaTentativas;
        private static readonly object travaObs = new object();
        private static Timer relogio;
        /// <summary>
        /// A 0/1 flag: Tique sets it and the queued check clears it when done, so at most one check
        /// is ever waiting or running.
        /// </summary>
        private static int conferindo;                // nunca mais de uma conferência no ar
        private static long conferencias;             // quantas já passaram, para o diagnóstico
        private static string ultimoEnviado;          // o último estado que saiu como evento

        /// <summary>
        /// Same keys that Estado fills, all empty or false, plus motivo saying why there is no
        /// state.
        /// </summary>
        public static Dictionary<string, object> Vazio(string motivo) {
            return Programa.D(
                "tem", false, "app", null, "titulo", null, "artista", null, "album", null,
                "tocando", false, "capa", null,
                "podeAnterior", false, "podeProxima", false, "podeTocarPausar", false,
                "motivo", motivo);
        }

        /// <summary>
        /// Earliest moment Carregar may try again after a failure; MinValue lets the first call try
        /// at once.
        /// </summary>
        private static DateTime proximaTentativa = DateTime.MinValue;
        private static void Enfileirar(Action a) {
            lock (fila) {
                fila.Enqueue(a);
                // The worker thread is created once, on the first enqueue, as a background thread
                // so it never keeps the process alive.
                if (fio == null) {
                    fio = new Thread(Laco) { IsBackground = true, Name = "midia" };
                    fio.SetApartmentState(ApartmentState.MTA);
                    fio.Start();
                }
                // Pulsing while still holding the lock means a waiting Laco cannot miss the item
                // just added.
                Monitor.Pulse(fila);
            }
        }

        private static void Laco() {
            for (; ; ) {
                Action a;
                lock (fila) {
                    while (fila.Count == 0) Monitor.Wait(fila);
                    a = fila.Dequeue();
                }
                // A throwing action is logged and the loop goes on, so one failure never stops the
                // worker.
                try { a(); }
                catch (Exception e) { Saida.Log("player: " + Programa.Explicar(WinRT.Desembrulhar(e))); }
            }
        }

        public static void Pedir(object id, string op) {
            Enfileirar(() => {
                Dictionary<string, object> r;
                try {
                    // Any op other than midia.estado, midia.tocarPausar or midia.proxima maps to
                    // TrySkipPreviousAsync.
                    if (op == "midia.estado") r = Estado();
                    else r = Comando(op == "midia.tocarPausar" ? "TryTogglePlayPauseAsync"
                                  : op == "midia.proxima" ? "TrySkipNextAsync" : "TrySkipPreviousAsync");
                } catch (Exception e) {
                    Avisar(e);
                    r = Vazio("falhou");
                    // Command answers always carry "feito", so the failure answer gets it as false
                    // too.
                    if (op != "midia.estado") r["feito"] = false;
                }
                Saida.Ok(id, r);
            });
        }

        // Loga uma vez por motivo diferente, para não repetir a mesma falha a cada pedido
        private static void Avisar(Exception e) {
            string motivo = Programa.Explicar(WinRT.Desembrulhar(e));
            // Only a change of reason is logged: the reasons A, A, B, A produce three log lines:
            // A, B, A.
            if (motivo == falha) return;
            falha = motivo;
            Saida.Log("player: " + motivo);
        }

        private static bool Carregar() {
            if (carregado) return true;
            // During the cooldown this returns false without touching WinRT, so callers answer
            // "sem_controle".
            if (DateTime.UtcNow < proximaTentativa) return false;
            try {
                tGerente = WinRT.Tipo("Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager",
                    "Windows.Media.Control", "Windows.Media", "Windows");
                if (tGerente == null) throw new ErroDoHelper(
                    "o Windows não tem o controle de mídia (precisa do Windows 10 1809 ou mais novo)");

                // AsTask é o método genérico que transforma qualquer IAsyncOperation<T> na Task certa,
                // que é a forma de esperar as chamadas assíncronas do WinRT.
                Assembly asm = Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                Type ext = asm.GetType("System.WindowsRuntimeSystemExtensions", true);
                asTask = null;
                foreach (MethodInfo m in ext.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                    // Looks for the open generic AsTask with one type parameter and a single
                    // parameter whose type name is IAsyncOperation`1; the match is by name because
                    // that type is not referenced directly.
                    if (m.Name != "AsTask" || !m.IsGenericMethodDefinition || m.GetGenericArguments().Length != 1) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.Name == "IAsyncOperation`1") { asTask = m; break; }
                }
                if (asTask == null) throw new ErroDoHelper("não achei o AsTask<T>(IAsyncOperation<T>)");

                // AsStreamForRead, se existir, é o que permite ler os bytes da capa.
                asStream = null;
                Type extCamada = asm.GetType("System.IO.WindowsRuntimeStreamExtensions", false);
                if (extCamada != null) {
                    foreach (MethodInfo m in extCamada.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                        if (m.Name == "AsStreamForRead" && m.GetParameters().Length == 1) { asStream = m; break; }
                    }
                }

                // The session, playback info and controls types come from return and property
                // types, so only the manager type needs a name lookup.
                tSessao = WinRT.Metodo(null, tGerente, "GetCurrentSession").ReturnType;
                tInfo = WinRT.Metodo(null, tSessao, "GetPlaybackInfo").ReturnType;
                PropertyInfo pc = tInfo.GetProperty("Controls", BindingFlags.Public | BindingFlags.Instance);
                tControles = pc == null ? null : pc.PropertyType;
                // The media properties type is the T of TryGetMediaPropertiesAsync's
                // IAsyncOperation<T>.
                tProps = WinRT.ResultadoDe(WinRT.Metodo(null, tSessao, "TryGetMediaPropertiesAsync"));

                // RequestAsync is static, so Esperar invokes it with a null target.
                gerente = Esperar(null, tGerente, "RequestAsync");
                if (gerente == null) throw new ErroDoHelper("o Windows não entregou o controle de mídia");
                carregado = true;
                // Clearing falha means the next failure is logged even if it has the same reason
                // as the one before this success.
                falha = null;
                return true;
            } catch (Exception e) {
                Avisar(e);
                carregado = false;
                // After a load failure the next attempt waits 30 seconds.
                proximaTentativa = DateTime.UtcNow.AddSeconds(30);
                return false;
            }
        }

        // Chama o método e espera a Task que o AsTask faz dele, até o limite, para que uma chamada
        // travada no Windows não segure a fila. A que estourou tem a exceção observada quando falhar.
        private static object Esperar(object alvo, Type tipo, string metodo) {
            MethodInfo mi = WinRT.Metodo(alvo, tipo, metodo);
            Type T = WinRT.ResultadoDe(mi);
            // Instance methods run on alvo; static ones get a null target.
            object op = mi.Invoke(mi.IsStatic ? null : alvo, null);
            if (op == null) return null;
            MethodInfo mt = asTask.MakeGenericMethod(T);
            Task t = (Task)mt.Invoke(null, new[] { op });
            if (!t.Wait(ESPERA_MS)) {
                // On timeout this continuation reads the task's Exception if the task later
                // faults, so that fault does not go unobserved; then the timeout is thrown for the
                // caller to report.
                t.ContinueWith(x => { var _ = x.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new ErroDoHelper(metodo + " demorou demais.");
            }
            // Result is read by reflection because the Task<T> type is only known at runtime.
            return t.GetType().GetProperty("Result").GetValue(t, null);
        }

        private static int Status(object sessao) {
            object info = WinRT.Chamar(sessao, tSessao, "GetPlaybackInfo");
            object s = info == null ? null : WinRT.Prop(info, tInfo, "PlaybackStatus");
            // A missing playback info or status gives 0, which never equals STATUS_TOCANDO.
            return s == null ? 0 : Convert.ToInt32(s, CultureInfo.InvariantCulture);
        }

        // A sessão atual; na falta dela, a que está tocando; senão a primeira da lista.
        private static object Sessao() {
            object cur = WinRT.Chamar(gerente, tGerente, "GetCurrentSession");
            if (cur != null) return cur;
            IEnumerable sessoes = WinRT.Chamar(gerente, tGerente, "GetSessions") as IEnumerable;
            if (sessoes == null) return null;
            object primeira = null;
            foreach (object s in sessoes) {
                if (s == null) continue;
                if (primeira == null) primeira = s;
                // A session whose status cannot be read is skipped, but it can still be returned
                // as the first session.
                try { if (Status(s) == STATUS_TOCANDO) return s; }
                catch (Exception) { }
            }
            return primeira;
        }

        private static bool Sim(object alvo, Type tipo, string nome) {
            // Only an actual true counts; a null target, a missing value, a non-bool or a thrown
            // exception all give false.
            try { object v = WinRT.Prop(alvo, tipo, nome); return v is bool && (bool)v; }
            catch (Exception) { return false; }
        }

        // Texto ausente, em branco ou que falhou ao ler vira null.
        private static string TextoDe(object props, string nome) {
            if (props == null) return null;
            try {
                string s = WinRT.Prop(props, tProps, nome) as string;
                if (s == null) return null;
                s = s.Trim();
                return s.Length == 0 ? null : s;
            } catch (Exception) { return null; }
        }

        private static Dictionary<string, object> Estado() {
            if (!Carregar()) return Vazio("sem_controle");
            try {
                object s = Sessao();
                if (s == null) return Vazio("nada_tocando");
                string app = null;
                try { app = WinRT.Prop(s, tSessao, "SourceAppUserModelId") as string; } catch (Exception) { }
                object info = WinRT.Chamar(s, tSessao, "GetPlaybackInfo");
                object st = info == null ? null : WinRT.Prop(info, tInfo, "PlaybackStatus");
                int status = st == null ? 0 : Convert.ToInt32(st, CultureInfo.InvariantCulture);
                object c = info == null ? null : WinRT.Prop(info, tInfo, "Controls");
                bool pTocar = Sim(c, tControles, "IsPlayEnabled"), pPausar = Sim(c, tControles, "IsPauseEnabled");
                bool pToggle = Sim(c, tControles, "IsPlayPauseToggleEnabled");
                object props = null;
                // If the properties cannot be read, the failure is logged and titles come out
                // null, but the state is still returned.
                try { props = Esperar(s, tSessao, "TryGetMediaPropertiesAsync"); }
                catch (Exception e) { Avisar(e); }
                string titulo = TextoDe(props, "Title"), artista = TextoDe(props, "Artist");
                string album = TextoDe(props, "AlbumTitle");
                // The album artist fills in when the track artist is missing or blank.
                if (artista == null) artista = TextoDe(props, "AlbumArtist");
                return Programa.D(
                    "tem", true,
                    "app", NomesDeApp.DoPlayer(app), "titulo", titulo, "artista", artista, "album", album,
                    "tocando", status == STATUS_TOCANDO,
                    "capa", CapaDaFaixa(app, titulo, artista, album, props),
                    "podeAnterior", Sim(c, tControles, "IsPreviousEnabled"),
                    "podeProxima", Sim(c, tControles, "IsNextEnabled"),
                    "podeTocarPausar", pToggle || pTocar || pPausar);
            } catch (Exception e) {
                Avisar(e);
                // Any failure here forces a full reload of the manager on a later request, no
                // sooner than 5 seconds from now.
                carregado = false;
                proximaTentativa = DateTime.UtcNow.AddSeconds(5);
                return Vazio("falhou");
            }
        }

        // Play/Pause/Next/Previous de verdade: o Windows avisa o aplicativo, que muda o estado e devolve True.
        private static Dictionary<string, object> Comando(string metodo) {
            // Every Comando answer, failed or not, carries the "feito" key.
            if (!Carregar()) { Dictionary<string, object> v = Vazio("sem_controle"); v["feito"] = false; return v; }
            object s;
            try { s = Sessao(); } catch (Exception e) {
                Avisar(e);
                Dictionary<string, object> v = Vazio("falhou"); v["feito"] = false; return v;
            }
            if (s == null) { Dictionary<string, object> v = Vazio("nada_tocando"); v["feito"] = false; return v; }
            bool feito = false;
            try { object r = Esperar(s, tSessao, metodo); feito = r is bool && (bool)r; }
            catch (Exception e) { Avisar(e); }
            // Dá um tempo curto para o aplicativo atualizar o estado antes de lê-lo de novo.
            if (feito) Thread.Sleep(300);
            // The state is read after the command, so when feito is true it shows the effect the
            // app reported.
            Dictionary<string, object> r2 = Estado();
            r2["feito"] = feito;
            return r2;
        }

        // Faixa nova zera a cadeia. Enquanto a faixa é recente (CAPA_ASSENTA_MS) a capa é relida a cada
        // pedido; depois, só enquanto não houver capa e restarem tentativas.
        private static string CapaDaFaixa(string aumid, string titulo, string artista, string album, object props) {
            string chave = aumid + "\u0001" + titulo + "\u0001" + artista + "\u0001" + album;
            DateTime agora = DateTime.UtcNow;
            // Worked case: a new track at 0 s is read on every request until 4 s. After that it is
            // read only while no cover is found and fewer than 5 reads have happened; otherwise
            // the cached value is returned.
            if (chave != capaChave) { capaChave = chave; capaValor = null; capaTentativas = 0; capaDesde = agora; }
            else if ((agora - capaDesde).TotalMilliseconds >= CAPA_ASSENTA_MS
                     && (capaValor != null || capaTentativas >= CAPA_TENTATIVAS)) return capaValor;
            // Reads made during the first 4 seconds also count toward the limit of 5.
            capaTentativas++;
            try {
                string url = LerCapa(props);
                // A later read that finds nothing never erases a cover already found.
                if (url != null) capaValor = url;
            } catch (Exception e) { Avisar(e); }
            return capaValor;
        }

        private const int CAPA_ASSENTA_MS = 4000;
        private const int CAPA_TENTATIVAS = 5;
        private const int CAPA_MAX_BYTES = 16 * 1024 * 1024;

        // Lê os bytes do Thumbnail das propriedades e devolve a capa já como data URL.
        private static string LerCapa(object props) {
            // Without AsStreamForRead there is no way to read the bytes, so there is never a
            // cover.
            if (props == null || asStream == null) return null;
            PropertyInfo pTh = tProps.GetProperty("Thumbnail", BindingFlags.Public | BindingFlags.Instance);
            object thumb = pTh == null ? null : pTh.GetValue(props, null);
            if (thumb == null) return null;
            // Opening the thumbnail goes through the same time limit as the other async calls.
            object op = Esperar(thumb, pTh.PropertyType, "OpenReadAsync");
            if (op == null) return null;
            byte[] bytes;
            try {
                using (Stream entrada = (Stream)asStream.Invoke(null, new[] { op })) {
                    using (MemoryStream ms = new MemoryStream()) {
                        byte[] bloco = new byte[64 * 1024];
                        int n;
                        while ((n = entrada.Read(bloco, 0, bloco.Length)) > 0) {
                            ms.Write(bloco, 0, n);
                            // Past 16 MiB the read stops and null is returned; the finally block
                            // still disposes op.
                            if (ms.Length > CAPA_MAX_BYTES) return null;
                        }
                        bytes = ms.ToArray();
                    }
                }
            } finally {
                // The stream returned by OpenReadAsync is disposed when it supports it, and any
                // error from that is ignored.
                IDisposable vivo = op as IDisposable;
                if (vivo != null) { try { vivo.Dispose(); } catch (Exception) { } }
            }
            if (bytes.Length == 0) return null;
            // Decoding is left to CapaGdi.Decodificar and the data URL to Capa.ParaDataUrl.
            return Capa.ParaDataUrl(CapaGdi.Decodificar(bytes));
        }

        // Liga e desliga o observador. Ligando, confere já e a cada OBSERVAR_MS; só escreve quando o estado
        // mudou de verdade.
        public static void Observar(bool ligado) {
            lock (travaObs) {
                // The old timer is always disposed first, so calling Observar(true) twice restarts
                // with one timer. Clearing ultimoEnviado makes the first check after turning on
                // always send.
                if (relogio != null) { relogio.Dispose(); relogio = null; }
                ultimoEnviado = null;
                // A due time of 0 makes the first tick fire right away.
                if (ligado) relogio = new Timer(Tique, null, 0, OBSERVAR_MS);
            }
        }

        private static void Tique(object x) {
            // The flag is set only when it is 0; when a check is already queued or running, this
            // tick is dropped.
            if (Interlocked.CompareExchange(ref conferindo, 1, 0) != 0) return;
            Enfileirar(() => { try { Conferir(); } finally { Interlocked.Exchange(ref conferindo, 0); } });
        }

        private static void Conferir() {
            // Checked again on the queue thread because Observar(false) may have run after this
            // check was queued.
            lock (travaObs) { if (relogio == null) return; }
            Interlocked.Increment(ref conferencias);
            Dictionary<string, object> est;
            try { est = Estado(); }
            catch (Exception e) { Avisar(e); est = Vazio("falhou"); }
            string json = Json.Escrever(est);
            lock (travaObs) {
                // relogio is checked once more after the slow Estado call; equal JSON means
                // nothing changed and nothing is sent.
                if (relogio == null || json == ultimoEnviado) return;
                ultimoEnviado = json;
            }
            Saida.EventoD("midia", est);
        }

        // Se o observador está ligado e quantas conferências já fez.
        public static Dictionary<string, object> Diagnostico() {
            bool w;
            lock (travaObs) { w = relogio != null; }
            // Interlocked.Read gives a whole 64-bit value even while the queue thread increments
            // it.
            return Programa.D("observando", w, "conferencias", Interlocked.Read(ref conferencias));
        }
    }
}
