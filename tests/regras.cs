/*
 * Calls the pure rules directly, without starting the helper. It covers app names from an AUMID or
 * a path, PNG encoding and data URLs, the choice of a friendly name, exe matching, request
 * parsing, window choice, the full-screen decision and the JSON reader and writer. Each case
 * asserts an exact result, so a changed rule shows up here before the process tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Prancheta.Notch.Testes {
    // As regras em que os jobs se apoiam, chamadas direto.
    public class Regras {
        [Theory]
        [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify")]   // pacote conhecido
        [InlineData("Contoso.Reprodutor_8wekyb3d8bbwe!App", "Reprodutor")]        // segmento legível mais à direita
        [InlineData("Contoso.0123ABCD_x!App", "Contoso")]                        // segmento hexadecimal pulado
        [InlineData("C:\\Program Files\\VideoLAN\\VLC\\vlc.exe", "VLC")]          // caminho e .exe
        [InlineData("spotify.player", "Spotify")]                                 // prefixo conhecido
        [InlineData("308046B0AF4A39CB", "Firefox")]                               // id fixo do Firefox
        [InlineData("A1B2C3D4E5", null)]                                          // hexadecimal não é nome
        [InlineData("   ", null)]
        public void NomePeloAumid(string aumid, string nome) {
            // A null result means no readable name was found, as with blank or purely hex input.
            Assert.Equal(nome, NomesDeApp.PeloAumid(aumid));
        }

        [Fact]
        public void PngVoltaPeloSystemDrawing() {
            // dois pixels BGRA: azul opaco e vermelho meio transparente
            var img = new Imagem { L = 2, A = 1, Bgra = new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 } };
            // Decoding through System.Drawing proves the output is a valid PNG with the same size
            // and pixels in ARGB.
            using (var bmp = new Bitmap(new MemoryStream(Png.Codificar(img)))) {
                Assert.Equal(2, bmp.Width);
                Assert.Equal(1, bmp.Height);
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), bmp.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(128, 255, 0, 0), bmp.GetPixel(1, 0));
            }
            // The expected prefix is the data URL header followed by the base64 of the PNG
            // signature.
            Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", Capa.ParaDataUrl(img));
        }

        [Fact]
        public void NomeAmigavel() {
            // The first non-blank, non-generic candidate wins in argument order, and the last
            // argument is the fallback.
            Assert.Equal("Spotify", Janelas.EscolherAmigavel("Spotify", "Spotify.exe", null, null, "spotify"));
            // genérico e em branco são pulados, com ou sem caixa
            Assert.Equal("Visual Studio Code", Janelas.EscolherAmigavel(null, "ELECTRON", "Visual Studio Code", null, "Code"));
            // Surrounding spaces are trimmed before a candidate is used.
            Assert.Equal("Calculadora", Janelas.EscolherAmigavel(" ", null, null, " Calculadora ", "calc"));
            // When every candidate is generic or empty, the last argument is returned as given.
            Assert.Equal("Electron", Janelas.EscolherAmigavel(null, "Java(TM) Platform SE binary", "", null, "Electron"));
            // An 83-character name is cut back, here to the 79 letters before the first space.
            Assert.Equal(new string('a', 79), Janelas.EscolherAmigavel(new string('a', 79) + " b c", null, null, null, "x"));
        }

        [Fact]
        public void CombinaExe() {
            // A bare name matches the file name without .exe, ignoring case.
            Assert.True(Janelas.Combina("C:\\x\\Code.exe", "code"));
            Assert.True(Janelas.Combina("C:/x/Code.exe", "CODE.EXE"));
            // Full paths match across slash styles and case, but not across drives.
            Assert.True(Janelas.Combina("C:/x/Code.exe", "c:\\X\\code.exe"));
            Assert.False(Janelas.Combina("C:\\x\\Code.exe", "D:\\x\\Code.exe"));
            // A prefix of the name is not a match.
            Assert.False(Janelas.Combina("C:\\x\\Code.exe", "cod"));
        }

        [Fact]
        public void LerPedido() {
            string erro;
            // Fields that hold only whitespace count as absent.
            Assert.Null(Janelas.LerPedido(Programa.D("exe", "  ", "titulo", " \t "), out erro));
            Assert.Equal("Falta \"exe\", \"titulo\" ou \"hwnd\".", erro);
            // navegadores on its own is rejected, since it needs a titulo.
            Assert.Null(Janelas.LerPedido(Programa.D("navegadores", true), out erro));
            Assert.StartsWith("Falta \"titulo\"", erro);
            // hwnd alone is a complete request, and erro is null on success.
            var pf = Janelas.LerPedido(Programa.D("hwnd", 42L), out erro);
            Assert.Equal(42, pf.Hwnd);
            Assert.Null(erro);
        }

        /// <summary>
        /// The second title has doubled spaces around its dash, which tests how titles are
        /// compared.
        /// </summary>
        static List<InfoJanela> Tres() {
            return new List<InfoJanela> {
                new InfoJanela { H = new IntPtr(1), Exe = "C:\\x\\Code.exe", Titulo = "main.cs - Projeto" },
                new InfoJanela { H = new IntPtr(2), Exe = "C:\\y\\chrome.exe", Titulo = "YouTube  -  Música" },
                new InfoJanela { H = new IntPtr(3), Exe = "C:\\z\\notepad.exe", Titulo = "Música.txt" },
            };
        }

        [Fact]
        public void EscolherJanela() {
            var js = Tres();
            // hwnd takes priority: 3 is returned even though its exe is not code.
            Assert.Equal(3, Janelas.Escolher(js, new PedidoFrente { Hwnd = 3, Exe = "code" }).H.ToInt64());
            // A hwnd that is not in the list gives null with no fallback to exe.
            Assert.Null(Janelas.Escolher(js, new PedidoFrente { Hwnd = 9, Exe = "code" }));
            Assert.Equal(1, Janelas.Escolher(js, new PedidoFrente { Exe = "code" }).H.ToInt64());
            // With both exe and titulo set, both must match the same window.
            Assert.Null(Janelas.Escolher(js, new PedidoFrente { Exe = "code", Titulo = "música" }));
            // sem exe o primeiro título que bate serve; com navegadores, só os de navegador
            Assert.Equal(2, Janelas.Escolher(js, new PedidoFrente { Titulo = "youtube - MÚSICA" }).H.ToInt64());
            Assert.Equal(3, Janelas.Escolher(js, new PedidoFrente { Titulo = "música.txt" }).H.ToInt64());
            // With navegadores set, the notepad window is excluded and nothing is left.
            Assert.Null(Janelas.Escolher(js, new PedidoFrente { Titulo = "música.txt", Navegadores = true }));
        }

        [Theory]
        [InlineData(4, true, true, false, false, false, "apresentacao")]
        [InlineData(3, false, false, true, false, false, "d3d")]
        [InlineData(2, false, false, true, false, false, "ocupado")]
        [InlineData(2, false, false, true, true, true, null)]
        [InlineData(5, false, false, true, true, false, "cobre_o_monitor")]
        [InlineData(3, true, false, true, true, false, null)]
        [InlineData(3, false, true, true, true, false, null)]
        [InlineData(3, false, false, false, true, false, null)]
        public void TelaCheiaDecide(int quns, bool shell, bool proprio, bool principal, bool cobre, bool max, string motivo) {
            // By the rows, 4 gives apresentacao even with shell and proprio set, 3 gives d3d, and
            // 2 gives ocupado unless the window covers and is maximized. 5 with cover and no
            // maximize gives cobre_o_monitor. Shell, proprio or not principal otherwise yields
            // null.
            var d = TelaCheia.Decidir(quns, shell, proprio, principal, cobre, max);
            Assert.Equal(motivo, d["motivo"]);
            Assert.Equal(motivo != null, d["ativa"]);
        }

        [Fact]
        public void JsonIdaEVolta() {
            string s = "{\"a\":[1,-2.5,true,false,null,\"x\\\"\\\\\\n\\u00e9\"],\"b\":{}}";
            var d = (Dictionary<string, object>)Json.Ler(" " + s + " ");
            var a = (List<object>)d["a"];
            Assert.Equal(1L, a[0]);
            Assert.Equal(-2.5, a[1]);
            Assert.Equal("x\"\\\né", a[5]);
            Assert.Equal(s.Replace("\\u00e9", "é"), Json.Escrever(d));
            Assert.Equal("\"\\u0001\"", Json.Escrever("\u0001"));
            // Empty input, trailing commas, a missing colon, unterminated strings, partial
            // literals, two values and unquoted keys all throw ErroDoHelper.
            foreach (string ruim in new[] { "", "{", "[1,]", "{\"a\" 1}", "\"aberta", "tru", "1 2", "{a:1}" })
                Assert.Throws<ErroDoHelper>(() => Json.Ler(ruim));
        }
    }
}
