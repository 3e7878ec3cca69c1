using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Prancheta.Notch {

    // O começo: lê um pedido JSON por linha da entrada padrão e entrega cada op à parte que a faz.
    // Respostas e eventos saem como uma linha JSON cada na saída padrão; o log vai para a de erro.
    internal static class Programa {
        public static readonly bool NoWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static readonly uint MeuPid = (uint)Process.GetCurrentProcess().Id;
        // O pid do processo pai vem no primeiro argumento; 0 quando não veio.
        public static uint PidDoPai;

        public static void Main(string[] args) {
            uint pai;
            if (args.Length > 0 && uint.TryParse(args[0], out pai)) PidDoPai = pai;

            Iniciar("tela cheia", TelaCheia.Iniciar);
            Iniciar("microfone", Microfone.Iniciar);
            Iniciar("som", Som.Iniciar);

            var entrada = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string linha;
            while ((linha = entrada.ReadLine()) != null) {
                if (linha.Trim().Length > 0) Atender(linha);
            }
        }

        // Uma parte sem a API do Windows avisa no log e as outras seguem.
        private static void Iniciar(string parte, Action iniciar) {
            try { iniciar(); }
            catch (Exception e) { Saida.Log(parte + ": " + Explicar(e)); }
        }

        public static void Atender(string linha) {
            object id = null;
            try {
                var p = Json.Ler(linha) as Dictionary<string, object>;
                if (p == null) throw new ErroDoHelper("O pedido não é um objeto JSON.");
                p.TryGetValue("id", out id);
                string op = Arg.Texto(p, "op");
                switch (op) {
                    case "midia.estado":
                    case "midia.tocarPausar":
                    case "midia.proxima":
                    case "midia.anterior":
                        Midia.Pedir(id, op);     // responde ela mesma, da sua fila
                        return;
                    case "midia.observar":
                        Midia.Observar(Arg.Sim(p, "ligado"));
                        Saida.Ok(id, Midia.Diagnostico());
                        return;
                    case "midia.diagnostico": Saida.Ok(id, Midia.Diagnostico()); return;
                    case "janelas.listar": Saida.Ok(id, D("apps", Janelas.Listar())); return;
                    case "janelas.frente": {
                        string erro;
                        var pf = Janelas.LerPedido(p, out erro);
                        if (pf == null) throw new ErroDoHelper(erro);
                        Saida.Ok(id, Janelas.Frente(pf));
                        return;
                    }
                    case "janelas.diagnostico": Saida.Ok(id, Janelas.Diagnostico(p)); return;
                    case "frente": Saida.Ok(id, Frente.Ler()); return;
                    case "tela_cheia": Saida.Ok(id, TelaCheia.Avaliar()); return;
                    default: throw new ErroDoHelper("Op desconhecida: " + (op ?? "(nenhuma)") + ".");
                }
            } catch (Exception e) {
                Saida.Erro(id, Explicar(e));
            }
        }

        // Dicionário a partir de pares chave, valor.
        public static Dictionary<string, object> D(params object[] pares) {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pares.Length; i += 2) d[(string)pares[i]] = pares[i + 1];
            return d;
        }

        // A razão legível: a mensagem do próprio helper como está, as outras com o tipo na frente.
        public static string Explicar(Exception e) {
            if (e is ErroDoHelper) return e.Message;
            return e.GetType().Name + ": " + e.Message;
        }
    }

    // Erro cuja mensagem vai como está para quem pediu.
    internal class ErroDoHelper : Exception {
        public ErroDoHelper(string mensagem) : base(mensagem) { }
    }

    // Cada linha sai inteira, sob uma trava só: a fila da mídia, os relógios e o laço principal escrevem.
    internal static class Saida {
        private static readonly object trava = new object();
        private static readonly TextWriter saida =
            new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        private static void Escrever(Dictionary<string, object> d) {
            string s = Json.Escrever(d) + "\n";
            lock (trava) saida.Write(s);
        }

        public static void Ok(object id, object dados) {
            Escrever(Programa.D("id", id, "ok", true, "dados", dados));
        }

        public static void Erro(object id, string erro) {
            Escrever(Programa.D("id", id, "ok", false, "erro", erro));
        }

        public static void Evento(string nome, params object[] pares) {
            EventoD(nome, Programa.D(pares));
        }

        public static void EventoD(string nome, Dictionary<string, object> dados) {
            Escrever(Programa.D("evento", nome, "dados", dados));
        }

        public static void Log(string texto) {
            lock (trava) Console.Error.WriteLine(texto);
        }
    }

    // JSON: objetos viram Dictionary<string, object>, listas List<object>, números long ou double.
    internal static class Json {
        public static string Escrever(object v) {
            var sb = new StringBuilder();
            Escrever(sb, v);
            return sb.ToString();
        }

        private static void Escrever(StringBuilder sb, object v) {
            if (v == null) sb.Append("null");
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is string) Texto(sb, (string)v);
            else if (v is double || v is float)
                sb.Append(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IDictionary<string, object>) {
                sb.Append('{');
                bool primeiro = true;
                foreach (var kv in (IDictionary<string, object>)v) {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    Texto(sb, kv.Key);
                    sb.Append(':');
                    Escrever(sb, kv.Value);
                }
                sb.Append('}');
            } else if (v is IEnumerable) {
                sb.Append('[');
                bool primeiro = true;
                foreach (object o in (IEnumerable)v) {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    Escrever(sb, o);
                }
                sb.Append(']');
            } else sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void Texto(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static object Ler(string s) {
            int i = 0;
            object v = Valor(s, ref i);
            Espacos(s, ref i);
            if (i != s.Length) throw Ruim(i);
            return v;
        }

        private static ErroDoHelper Ruim(int i) {
            return new ErroDoHelper("JSON inválido na posição " + i + ".");
        }

        private static void Espacos(string s, ref int i) {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        private static object Valor(string s, ref int i) {
            Espacos(s, ref i);
            if (i >= s.Length) throw Ruim(i);
            char c = s[i];
            if (c == '{') {
                var d = new Dictionary<string, object>();
                i++;
                Espacos(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                for (; ; ) {
                    Espacos(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Ruim(i);
                    string chave = Cadeia(s, ref i);
                    Espacos(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Ruim(i);
                    i++;
                    d[chave] = Valor(s, ref i);
                    Espacos(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Ruim(i);
                }
            }
            if (c == '[') {
                var l = new List<object>();
                i++;
                Espacos(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                for (; ; ) {
                    l.Add(Valor(s, ref i));
                    Espacos(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Ruim(i);
                }
            }
            if (c == '"') return Cadeia(s, ref i);
            if (Palavra(s, ref i, "true")) return true;
            if (Palavra(s, ref i, "false")) return false;
            if (Palavra(s, ref i, "null")) return null;
            int ini = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(ini, i - ini);
            long n;
            double x;
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            if (num.Length > 0 && double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return x;
            throw Ruim(ini);
        }

        private static bool Palavra(string s, ref int i, string p) {
            if (string.CompareOrdinal(s, i, p, 0, p.Length) != 0) return false;
            i += p.Length;
            return true;
        }

        private static string Cadeia(string s, ref int i) {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length) {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int u;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out u)) throw Ruim(i);
                        sb.Append((char)u);
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw Ruim(i);
        }
    }

    // Leitura dos campos do pedido: o que não veio, ou veio com outro tipo, fica no padrão.
    internal static class Arg {
        public static string Texto(Dictionary<string, object> d, string chave) {
            object v;
            return d.TryGetValue(chave, out v) ? v as string : null;
        }

        public static long Longo(Dictionary<string, object> d, string chave, long padrao) {
            object v;
            if (!d.TryGetValue(chave, out v)) return padrao;
            if (v is long) return (long)v;
            if (v is double) return (long)(double)v;
            return padrao;
        }

        public static bool Sim(Dictionary<string, object> d, string chave) {
            object v;
            return d.TryGetValue(chave, out v) && v is bool && (bool)v;
        }
    }

    // Comparação de títulos: espaços juntados, sem caixa.
    internal static class Texto {
        public static string Normalizar(string s) {
            var sb = new StringBuilder();
            bool espaco = false;
            foreach (char c in s ?? "") {
                if (char.IsWhiteSpace(c)) { espaco = sb.Length > 0; continue; }
                if (espaco) sb.Append(' ');
                espaco = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        // Um trecho nulo serve para qualquer título.
        public static bool Contem(string titulo, string trecho) {
            if (trecho == null) return true;
            return Normalizar(titulo).IndexOf(Normalizar(trecho), StringComparison.Ordinal) >= 0;
        }
    }

    internal class InfoJanela {
        public IntPtr H;
        public uint Pid;
        public string Exe, Titulo, Amigavel;
        public bool Uwp;
    }

    internal class PedidoFrente {
        public long Hwnd;
        public string Exe, Titulo;
        public bool Navegadores;
    }
}
