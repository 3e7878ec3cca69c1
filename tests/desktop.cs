/*
 * Runs the helper's Windows jobs end to end. Each Fact starts an Ajudante with a state text made
 * of monitor, janela, audio, sessao and faixa lines, sends requests and checks the replies and the
 * events the helper writes on its own. Gravar rewrites that state mid-test to simulate a change in
 * the machine, so every event check depends on the helper noticing the new file. Events are
 * awaited with timeouts, so a null from Evento means nothing arrived within the wait.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Prancheta.Notch.Testes {
    // Os jobs que precisam do Windows, pelo helper iniciado com os stand-ins de stubs/.
    public class Desktop {
        // A janela trazida à frente precisa de um pid que exista: o deste processo.
        static readonly int P = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Each janela line carries hwnd, pid, class, exe, title, flags and rect, and some carry
        /// extra trailing fields. ListarETrazerParaFrente expects only four apps, so the remaining
        /// lines are windows the listing leaves out. The notepad rect is a parameter: the default
        /// does not cover the 1920x1080 monitor, while passing the full monitor rect makes the 0x10
        /// window cover it.
        /// </summary>
        static string Janelas(string notepad = "400,300,1300,900") {
            string code = "C:/Apps/VS Code/Code.exe", chrome = "C:/Chrome/chrome.exe", afh = "C:/Windows/ApplicationFrameHost.exe";
            return "monitor|0,0,1920,1080\n"
                + "janela|0x10|4300|Notepad|C:/Windows/notepad.exe|lista.txt - Bloco de Notas|visivel|" + notepad + "\n"
                + "janela|0x20|" + P + "|Chrome_WidgetWin_1|" + code + "|a.cs - Code|visivel,maximizada|0,0,1920,1040\n"
                + "janela|0x21|4200|Chrome_WidgetWin_1|" + chrome + "|Música - YouTube|visivel|0,0,800,600\n"
                + "janela|0x22|" + P + "|Chrome_WidgetWin_1|" + code + "|b.md - Code|visivel,minimizada|0,0,1920,1080\n"
                + "janela|0x30|5100|ApplicationFrameWindow|" + afh + "|Calculadora|visivel|0,0,300,400\n"
                + "janela|0x31|5200|Windows.UI.Core.CoreWindow|C:/WindowsApps/Calc/CalculatorApp.exe|Calculadora|visivel|0,0,300,400|0|0x30\n"
                + "janela|0x40|4300|#32770|C:/Windows/notepad.exe|Salvar|visivel|0,0,10,10|0x10\n"
                + "janela|0x41|4200|Chrome_WidgetWin_1|" + chrome + "|PiP|visivel,ferramenta|0,0,10,10\n"
                + "janela|0x42|4200|Chrome_WidgetWin_0|" + chrome + "||visivel|0,0,10,10\n"
                + "janela|0x43|5300|ApplicationFrameWindow|" + afh + "|Ajustes|visivel,escondida|0,0,10,10\n"
                + "janela|0x44|4300|Notepad|C:/Windows/notepad.exe|oculta.txt||0,0,10,10\n"
                + "janela|0x45|4600|Progman|C:/Windows/explorer.exe|Program Manager|visivel|0,0,1920,1080\n"
                + "janela|0x46|5100|ApplicationFrameWindow|" + afh + "|Fotos|visivel|0,0,10,10\n"
                + "janela|0x47|4|Sistema||Sistema|visivel|0,0,10,10\n";
        }

        /// <summary>
        /// Single throws on a missing or repeated name, so this also asserts that each app name
        /// appears exactly once.
        /// </summary>
        static Dictionary<string, object> App(Dictionary<string, object> listar, string nome) {
            return ((List<object>)listar["apps"]).Cast<Dictionary<string, object>>().Single(a => (string)a["nome"] == nome);
        }

        [Fact]
        public void ListarETrazerParaFrente() {
            using (var h = new Ajudante(Janelas())) {
                var l = h.Dados("janelas.listar");
                // The asserted sequence is the order of the listing, not just its contents.
                Assert.Equal(new[] { "notepad", "Code", "chrome", "CalculatorApp" },
                    ((List<object>)l["apps"]).Cast<Dictionary<string, object>>().Select(a => (string)a["nome"]));
                // 0x20 and 0x22 share one exe, so they count as one app with two windows.
                Assert.Equal(2L, App(l, "Code")["janelas"]);
                Assert.Equal(true, App(l, "notepad")["frente"]);
                var calc = App(l, "CalculatorApp");
                Assert.Equal("Calculadora", calc["amigavel"]);
                Assert.Equal(true, calc["uwp"]);
                // The listing reports the frame window 0x30 rather than 0x31, the window whose
                // last field points at 0x30.
                Assert.Equal(0x30L, ((Dictionary<string, object>)((List<object>)calc["lista"])[0])["hwnd"]);

                // a minimizada volta ao tamanho normal, que cobre o monitor
                Assert.Equal(false, h.Dados("tela_cheia")["ativa"]);
                var f = h.Dados("janelas.frente", "hwnd", 0x22L);
                Assert.Equal(true, f["frente"]);
                Assert.Equal("direto", f["metodo"]);
                Assert.Equal("b.md - Code", f["titulo"]);
                Assert.Equal("cobre_o_monitor", h.Dados("tela_cheia")["motivo"]);
                // The foreground now belongs to pid P, so frente can report that process and its
                // window title.
                var fr = h.Dados("frente");
                Assert.Equal((long)P, fr["pid"]);
                Assert.Equal("b.md - Code", fr["titulo_janela"]);
                Assert.Equal(true, App(h.Dados("janelas.listar"), "Code")["frente"]);

                // The title match ignores case, and navegadores limits the search to browser
                // windows, leaving 0x21 as the only hit.
                Assert.Equal(0x21L, h.Dados("janelas.frente", "titulo", "música", "navegadores", true)["hwnd"]);
                Assert.Equal(false, App(h.Dados("janelas.listar"), "Code")["frente"]);
                // Exe matching ignores case, and the full file name works as well as the bare
                // name.
                Assert.Equal(0x10L, h.Dados("janelas.frente", "exe", "NOTEPAD.exe")["hwnd"]);
                // 0x44 has an empty flags field with no visivel, so the search finds nothing.
                Assert.Equal(false, h.Dados("janelas.frente", "exe", "notepad", "titulo", "oculta")["achou"]);
                Assert.Equal(false, h.Dados("frente")["achou"]);   // o pid 4300 não existe aqui
            }
        }

        [Fact]
        public void EventoDeTelaCheiaQuandoOEstadoMuda() {
            // The first wait checks that no tela_cheia event fires at startup while the front
            // window does not cover the monitor.
            using (var h = new Ajudante(Janelas())) {
                Assert.Null(h.Evento("tela_cheia", 1500));
                // Giving 0x10 the full monitor rect makes the state change, so the next event
                // reports ativa true with cobre_o_monitor.
                h.Gravar(Janelas("0,0,1920,1080"));
                var e = h.Evento("tela_cheia");
                Assert.Equal(true, e["ativa"]);
                Assert.Equal("cobre_o_monitor", e["motivo"]);
            }
        }

        /// <summary>
        /// Each prefix holds id, name and kind; a test appends a flags field (padrao, mudo) and a
        /// volume.
        /// </summary>
        const string MIC = "audio|{mic}|Microfone USB|captura|", ALTO = "audio|{alto}|Alto-falantes|saida|",
                     FONE = "audio|{fone}|Fones|saida|";

        [Fact]
        public void EventosDeMicrofoneESom() {
            // The default capture device is muted at 80 and the default output is at 65, and these
            // produce the first microfone and som events.
            using (var h = new Ajudante(MIC + "padrao,mudo|80\n" + ALTO + "padrao|65\n" + FONE + "|40\n")) {
                Assert.Equal(Programa.D("tem", true, "nome", "Microfone USB", "mudo", true, "volume", 80L), h.Evento("microfone"));
                Assert.Equal(Programa.D("tem", true, "nome", "Alto-falantes", "mudo", false, "volume", 65L), h.Evento("som"));
                // Moving padrao to the 30 volume device yields a som event naming that device.
                h.Gravar(MIC + "padrao|80\n" + ALTO + "|65\n" + FONE + "padrao|30\n");
                Assert.Equal(false, h.Evento("microfone")["mudo"]);
                var som = h.Evento("som");
                Assert.Equal("Fones", som["nome"]);
                Assert.Equal(30L, som["volume"]);
                // A comment line plus unchanged devices must emit nothing. The 1500 ms wait for
                // microfone already covers the same period for som, so 100 ms is enough there.
                h.Gravar("# nada que conte mudou\n" + MIC + "padrao|80\n" + ALTO + "|65\n" + FONE + "padrao|30\n");
                Assert.Null(h.Evento("microfone", 1500));
                Assert.Null(h.Evento("som", 100));
                // A one-point volume change (30 to 31) is enough to fire som again.
                h.Gravar(MIC + "padrao|80\n" + ALTO + "|65\n" + FONE + "padrao|31\n");
                Assert.Equal(31L, h.Evento("som")["volume"]);
            }
        }

        /// <summary>
        /// The two faixa lines are the tracks the session steps through. The second leaves its
        /// artist field empty and fills the next field, which MidiaEstadoEComandos expects back as
        /// artista. Only the first gives a cover path.
        /// </summary>
        static string Sessao(string controles) {
            string capa = Path.Combine(Ajudante.Raiz, "stubs", "capa.png");
            return "sessao|SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify|tocando|" + controles + "\n"
                + "faixa|Águas de Março|Elis Regina|Elis & Tom||" + capa + "\n"
                + "faixa|Wave||Wave|Tom Jobim|\n";
        }

        [Fact]
        public void MidiaEstadoEComandos() {
            // The control list has no anterior, which drives podeAnterior false here and feito
            // false for midia.anterior below.
            using (var h = new Ajudante(Sessao("tocar,pausar,alternar,proxima"))) {
                var e = h.Dados("midia.estado");
                Assert.Equal("Spotify", e["app"]);
                Assert.Equal("Águas de Março", e["titulo"]);
                Assert.Equal("Elis Regina", e["artista"]);
                Assert.Equal("Elis & Tom", e["album"]);
                Assert.Equal(true, e["tocando"]);
                Assert.Equal(true, e["podeProxima"]);
                Assert.Equal(false, e["podeAnterior"]);
                string capa = (string)e["capa"];
                // capa is a data URL. Everything after the first comma is base64, and decoding it
                // must give a valid 6x4 image.
                using (var bmp = new Bitmap(new MemoryStream(System.Convert.FromBase64String(capa.Substring(capa.IndexOf(',') + 1))))) {
                    Assert.Equal(new Size(6, 4), bmp.Size);
                    Assert.Equal(Color.FromArgb(255, 40, 60, 200), bmp.GetPixel(1, 1));
                }

                e = h.Dados("midia.tocarPausar");
                Assert.Equal(true, e["feito"]);
                Assert.Equal(false, e["tocando"]);
                e = h.Dados("midia.proxima");
                Assert.Equal(true, e["feito"]);
                Assert.Equal("Wave", e["titulo"]);
                Assert.Equal("Tom Jobim", e["artista"]);
                // The second track has no cover path, so capa comes back null.
                Assert.Null(e["capa"]);
                e = h.Dados("midia.anterior");
                Assert.Equal(false, e["feito"]);
                Assert.Equal("Wave", e["titulo"]);

                // An empty state has no session, and midia.estado answers nada_tocando instead of
                // failing.
                h.Gravar("");
                Assert.Equal("nada_tocando", h.Dados("midia.estado")["motivo"]);
            }
        }

        [Fact]
        public void ObservadorDeMidia() {
            // Only proxima and anterior are allowed, so tocarPausar reports feito false.
            using (var h = new Ajudante(Sessao("proxima,anterior"))) {
                Assert.Equal(true, h.Dados("midia.observar", "ligado", true)["observando"]);
                Assert.Equal("Águas de Março", h.Evento("midia")["titulo"]);
                // Turning the observer on emits one event for the current track, and nothing more
                // follows while nothing changes.
                Assert.Null(h.Evento("midia", 1500));
                Assert.Equal(false, h.Dados("midia.tocarPausar")["feito"]);
                h.Dados("midia.anterior");
                Assert.Equal("Wave", h.Evento("midia")["titulo"]);
                Assert.Equal(false, h.Dados("midia.observar", "ligado", false)["observando"]);
            }
        }
    }
}
