/*
 * Drives the helper's line protocol with an empty state file. Malformed lines and bad requests get
 * ok false replies while the same process keeps answering. janelas.diagnostico runs the window
 * rules on a list sent in the request.
 */
using System.Collections.Generic;
using Xunit;

namespace Prancheta.Notch.Testes {
    // O protocolo pelo helper iniciado: as respostas de erro e o janelas.diagnostico.
    public class Protocolo {
        [Fact]
        public void ErrosNaoDerrubamOHelper() {
            using (var h = new Ajudante()) {
                // Each bad line gets a reply with a null id, so the reply is read with Proxima
                // rather than matched by id.
                foreach (string ruim in new[] { "isto não é json", "[1,2]", "{\"id\":7,\"op\":" }) {
                    h.Escrever(ruim);
                    var e = h.Proxima();
                    Assert.False((bool)e["ok"]);
                    Assert.Null(e["id"]);
                    Assert.NotEmpty((string)e["erro"]);
                }
                var r = h.Pedir("nenhuma");
                Assert.False((bool)r["ok"]);
                Assert.Equal("Op desconhecida: nenhuma.", r["erro"]);
                // A titulo made only of spaces counts as missing.
                r = h.Pedir("janelas.frente", "titulo", "  ");
                Assert.Equal("Falta \"exe\", \"titulo\" ou \"hwnd\".", r["erro"]);
                var d = h.Dados("midia.diagnostico");
                Assert.Equal(false, d["observando"]);
            }
        }

        [Fact]
        public void DiagnosticoDeJanelas() {
            using (var h = new Ajudante()) {
                // Windows 10 and 12 differ only in path case, so they group into one app with two
                // windows, and fg 12 marks it frente. The pedido picks 11 by title among browsers.
                var js = new List<object> {
                    Programa.D("exe", "C:\\a\\Code.exe", "titulo", "um", "hwnd", 10L, "amigavel", "VS Code"),
                    Programa.D("exe", "C:\\b\\chrome.exe", "titulo", "YouTube", "hwnd", 11L),
                    Programa.D("exe", "c:\\A\\code.EXE", "titulo", "dois", "hwnd", 12L),
                };
                var d = h.Dados("janelas.diagnostico", "janelas", js, "fg", 12L,
                                "pedido", Programa.D("titulo", "youtube", "navegadores", true));
                var apps = (List<object>)d["apps"];
                Assert.Equal(2, apps.Count);
                var code = (Dictionary<string, object>)apps[0];
                Assert.Equal("VS Code", code["amigavel"]);
                Assert.Equal(2L, code["janelas"]);
                Assert.Equal(true, code["frente"]);
                Assert.Equal("chrome", ((Dictionary<string, object>)apps[1])["nome"]);
                Assert.Equal(11L, d["escolhida"]);
                // This error comes inside dados, not as ok false, since Dados did not throw.
                d = h.Dados("janelas.diagnostico", "janelas", js, "pedido", Programa.D("exe", " "));
                Assert.Equal("Falta \"exe\", \"titulo\" ou \"hwnd\".", d["erro"]);
            }
        }
    }
}
