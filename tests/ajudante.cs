using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Prancheta.Notch.Testes {
    // O helper iniciado como o app pai o inicia, com os stand-ins de stubs/bin e um arquivo de estado só seu.
    internal sealed class Ajudante : IDisposable {
        public static readonly string Raiz = AcharRaiz();
        public readonly string Estado = Path.GetTempFileName();
        private readonly Process proc;
        private readonly BlockingCollection<Dictionary<string, object>> linhas = new BlockingCollection<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> guardadas = new List<Dictionary<string, object>>();
        private long proximoId;
        public readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();

        public Ajudante(string estado = "") {
            Gravar(estado);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notch-helper.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            string bin = Path.Combine(Raiz, "stubs", "bin");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = bin;
            psi.EnvironmentVariables["MONO_PATH"] = bin;
            psi.EnvironmentVariables["NOTCH_ESTADO"] = Estado;
            proc = Process.Start(psi);
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.AppendLine(e.Data); };
            proc.BeginErrorReadLine();
            new Thread(() => {
                string l;
                while ((l = proc.StandardOutput.ReadLine()) != null) linhas.Add((Dictionary<string, object>)Json.Ler(l));
            }) { IsBackground = true }.Start();
        }

        private static string AcharRaiz() {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        // Troca o arquivo de estado de uma vez, para os stand-ins nunca lerem um arquivo pela metade.
        public void Gravar(string estado) {
            string novo = Estado + ".novo";
            File.WriteAllText(novo, estado);
            File.Replace(novo, Estado, null);
        }

        public void Escrever(string linha) {
            proc.StandardInput.WriteLine(linha);
            proc.StandardInput.Flush();
        }

        // Manda o pedido e devolve a resposta com o mesmo id; os eventos que chegam antes ficam guardados.
        public Dictionary<string, object> Pedir(string op, params object[] campos) {
            long id = ++proximoId;
            var p = Programa.D(campos);
            p["id"] = id;
            p["op"] = op;
            Escrever(Json.Escrever(p));
            return Esperar(d => Equals(d.ContainsKey("id") ? d["id"] : null, id), 15000);
        }

        // Os dados de uma resposta que tem que ter dado certo.
        public Dictionary<string, object> Dados(string op, params object[] campos) {
            var r = Pedir(op, campos);
            if (r == null) throw new Exception(op + ": sem resposta. " + Log);
            if (!(bool)r["ok"]) throw new Exception(op + ": " + r["erro"]);
            return (Dictionary<string, object>)r["dados"];
        }

        // A próxima linha que o helper escrever, seja qual for.
        public Dictionary<string, object> Proxima() {
            return Esperar(d => true, 15000);
        }

        // Os dados do próximo evento com esse nome, ou null se não veio a tempo.
        public Dictionary<string, object> Evento(string nome, int ms = 5000) {
            Func<Dictionary<string, object>, bool> eh = d => Equals(d.ContainsKey("evento") ? d["evento"] : null, nome);
            int i = guardadas.FindIndex(d => eh(d));
            Dictionary<string, object> r;
            if (i >= 0) { r = guardadas[i]; guardadas.RemoveAt(i); } else r = Esperar(eh, ms);
            return r == null ? null : (Dictionary<string, object>)r["dados"];
        }

        private Dictionary<string, object> Esperar(Func<Dictionary<string, object>, bool> serve, int ms) {
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            for (; ; ) {
                TimeSpan resta = fim - DateTime.UtcNow;
                Dictionary<string, object> d;
                if (resta <= TimeSpan.Zero || !linhas.TryTake(out d, resta)) return null;
                if (serve(d)) return d;
                guardadas.Add(d);
            }
        }

        public void Dispose() {
            try { proc.StandardInput.Close(); } catch (Exception) { }
            if (!proc.WaitForExit(5000)) proc.Kill();
            File.Delete(Estado);
        }
    }
}
