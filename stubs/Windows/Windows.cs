// Stand-in das APIs WinRT de controle de mídia para o helper rodar no Linux sob o Mono. NÃO é o Windows:
// tem só os tipos e membros que o Midia procura por reflexão. As sessões vêm das linhas sessao| e faixa|
// do arquivo de estado de NOTCH_ESTADO (o formato está no topo de stubs/windows.c e no README), relido
// quando o texto muda; os comandos mudam a sessão em memória até lá.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public interface IAsyncOperation<TResult> {
        TResult GetResults();
    }

    // Toda operação aqui já nasce pronta.
    internal sealed class Pronta<T> : IAsyncOperation<T> {
        private readonly T resultado;
        public Pronta(T resultado) { this.resultado = resultado; }
        public T GetResults() { return resultado; }
    }
}

namespace Windows.Storage.Streams {
    public interface IInputStream : IDisposable {
        Stream Conteudo { get; }
    }

    public interface IRandomAccessStreamReference {
        IAsyncOperation<IInputStream> OpenReadAsync();
    }

    // A capa: um arquivo de imagem, lido inteiro a cada abertura.
    internal sealed class Arquivo : IRandomAccessStreamReference, IInputStream {
        private readonly string caminho;
        public Stream Conteudo { get; private set; }
        public Arquivo(string caminho) { this.caminho = caminho; }
        public IAsyncOperation<IInputStream> OpenReadAsync() {
            return new Pronta<IInputStream>(new Arquivo(caminho) { Conteudo = new MemoryStream(File.ReadAllBytes(caminho)) });
        }
        public void Dispose() { if (Conteudo != null) Conteudo.Dispose(); }
    }
}

namespace Windows.Media.Control {
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        private static readonly object trava = new object();
        private static string lido;
        private static List<GlobalSystemMediaTransportControlsSession> sessoes = new List<GlobalSystemMediaTransportControlsSession>();

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
            return new Pronta<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
        }

        // A atual é a primeira do arquivo.
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() {
            var s = GetSessions();
            return s.Count > 0 ? s[0] : null;
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() {
            lock (trava) {
                string nome = Environment.GetEnvironmentVariable("NOTCH_ESTADO");
                string texto = nome != null && File.Exists(nome) ? File.ReadAllText(nome) : "";
                if (texto != lido) {
                    lido = texto;
                    sessoes = Ler(texto, nome == null ? "" : Path.GetDirectoryName(Path.GetFullPath(nome)));
                }
                return sessoes.AsReadOnly();
            }
        }

        private static List<GlobalSystemMediaTransportControlsSession> Ler(string texto, string pasta) {
            var lista = new List<GlobalSystemMediaTransportControlsSession>();
            foreach (string linha in texto.Split('\n')) {
                string[] c = (linha.TrimEnd('\r') + "||||||").Split('|');
                if (c[0] == "sessao") {
                    lista.Add(new GlobalSystemMediaTransportControlsSession {
                        SourceAppUserModelId = c[1], tocando = c[2] == "tocando",
                        controles = new HashSet<string>(c[3].Split(','))
                    });
                } else if (c[0] == "faixa" && lista.Count > 0) {
                    lista[lista.Count - 1].faixas.Add(new GlobalSystemMediaTransportControlsSessionMediaProperties {
                        Title = c[1], Artist = c[2], AlbumTitle = c[3], AlbumArtist = c[4],
                        Thumbnail = c[5].Length == 0 ? null : new Arquivo(Path.Combine(pasta, c[5]))
                    });
                }
            }
            return lista;
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession {
        internal bool tocando;
        internal HashSet<string> controles;
        internal readonly List<GlobalSystemMediaTransportControlsSessionMediaProperties> faixas =
            new List<GlobalSystemMediaTransportControlsSessionMediaProperties>();
        private int atual;

        public string SourceAppUserModelId { get; internal set; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo {
                PlaybackStatus = tocando ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                                         : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls {
                    IsPlayEnabled = controles.Contains("tocar"), IsPauseEnabled = controles.Contains("pausar"),
                    IsPlayPauseToggleEnabled = controles.Contains("alternar"),
                    IsNextEnabled = controles.Contains("proxima"), IsPreviousEnabled = controles.Contains("anterior")
                }
            };
        }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
            return new Pronta<GlobalSystemMediaTransportControlsSessionMediaProperties>(faixas.Count > 0 ? faixas[atual] : null);
        }

        public IAsyncOperation<bool> TryTogglePlayPauseAsync() {
            return Agir("alternar", () => tocando = !tocando);
        }

        public IAsyncOperation<bool> TrySkipNextAsync() {
            return Agir("proxima", () => atual = (atual + 1) % faixas.Count);
        }

        public IAsyncOperation<bool> TrySkipPreviousAsync() {
            return Agir("anterior", () => atual = (atual + faixas.Count - 1) % faixas.Count);
        }

        // Com o controle desligado, ou sem faixas, nada acontece e a resposta é false.
        private IAsyncOperation<bool> Agir(string controle, Action acao) {
            bool pode = controles.Contains(controle) && faixas.Count > 0;
            if (pode) acao();
            return new Pronta<bool>(pode);
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls {
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPauseEnabled { get; internal set; }
        public bool IsPlayPauseToggleEnabled { get; internal set; }
        public bool IsNextEnabled { get; internal set; }
        public bool IsPreviousEnabled { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public string AlbumTitle { get; internal set; }
        public string AlbumArtist { get; internal set; }
        public IRandomAccessStreamReference Thumbnail { get; internal set; }
    }
}
