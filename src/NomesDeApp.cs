/*
 * Turns a media session's app user model id into a readable app name. DoPlayer asks PeloWindows
 * first and falls back to PeloAumid when that gives null. PeloWindows only handles packaged ids
 * (with '!' after at least one character) and asks WinRT through reflection. It keeps the
 * reflected members and a bounded cache under one lock, so it can be called from any thread.
 * PeloAumid keeps no state: it parses the text and checks it against the CONHECIDOS map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prancheta.Notch {

    // Nome legível do aplicativo que toca a mídia. Para aplicativo de pacote pergunta ao Windows pelo
    // WinRT; fora disso o nome sai do aumid por um mapa curto e, na última instância, do próprio texto.
    internal static class NomesDeApp {
        /// <summary>
        /// Longest name ever returned; Curto cuts anything past this many characters.
        /// </summary>
        private const int MAX = 60;

        /// <summary>
        /// Lookups ignore case, so "VLC" and "vlc" both hit; keys cover both bare executable names
        /// and the prefixes of package names.
        /// </summary>
        private static readonly Dictionary<string, string> CONHECIDOS =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "msedge", "Microsoft Edge" }, { "chrome", "Google Chrome" }, { "firefox", "Firefox" },
            { "brave", "Brave" }, { "opera", "Opera" }, { "vivaldi", "Vivaldi" },
            { "spotify", "Spotify" }, { "vlc", "VLC" }, { "wmplayer", "Windows Media Player" },
            { "itunes", "iTunes" }, { "foobar2000", "foobar2000" }, { "aimp", "AIMP" },
            { "musicbee", "MusicBee" }, { "winamp", "Winamp" }, { "deezer", "Deezer" },
            { "tidal", "TIDAL" }, { "discord", "Discord" }, { "teams", "Microsoft Teams" },
            { "ms-teams", "Microsoft Teams" }, { "zoom", "Zoom" }, { "whatsapp", "WhatsApp" },
            { "potplayermini64", "PotPlayer" }, { "potplayermini", "PotPlayer" },
            { "spotifyab.spotifymusic", "Spotify" }, { "microsoft.zunemusic", "Groove Música" },
            { "microsoft.zunevideo", "Filmes e TV" }, { "5319275a.whatsappdesktop", "WhatsApp" },
            { "appleinc.itunes", "iTunes" }, { "amazonmobilellc.amazonmusic", "Amazon Music" },
            { "microsoftteams", "Microsoft Teams" }, { "msteams", "Microsoft Teams" }
        };
        /// <summary>
        /// Compared against the whole lowercased executable-less name, after both map lookups fail.
        /// </summary>
        private static readonly string[] FIREFOX = { "308046b0af4a39cb", "e7cf176e110c211b" };

        /// <summary>
        /// Rejects null or empty text, text with no letter ("12345"), text that is all hex digits
        /// and at least 8 long ("0a1b2c3d"), and text starting with '{'. "abc" and "abc123" pass.
        /// </summary>
        private static bool Legivel(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            bool temLetra = false, hex = true;
            foreach (char c in s) {
                if (char.IsLetter(c)) temLetra = true;
                if (!Uri.IsHexDigit(c)) hex = false;
            }
            if (!temLetra) return false;
            if (hex && s.Length >= 8) return false;
            if (s.StartsWith("{", StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Trims first, then keeps at most MAX characters and trims again any trailing space the
        /// cut leaves.
        /// </summary>
        private static string Curto(string s) {
            s = s.Trim();
            return s.Length <= MAX ? s : s.Substring(0, MAX).TrimEnd();
        }

        // Com pacote (aumid com '!'): o nome do pacote na lista de conhecidos, senão o segmento mais à
        // direita que pareça texto. Sem pacote: o nome do executável na lista, o prefixo dele, o Firefox
        // pelo seu id e, por fim, o próprio texto se for legível.
        public static string PeloAumid(string aumid) {
            if (aumid == null) return null;
            string app = aumid.Trim();
            if (app.Length == 0) return null;
            string hit;

            // bang > 0 needs at least one character before '!', so "!App" takes the unpackaged
            // path below.
            int bang = app.IndexOf('!');
            if (bang > 0) {
                string pkg = app.Substring(0, bang);
                // Everything from the first '_' is dropped. For example, "Foo.Bar_xyz!App" becomes
                // "Foo.Bar", which is looked up whole before being split.
                int u = pkg.IndexOf('_');
                if (u > 0) pkg = pkg.Substring(0, u);
                if (CONHECIDOS.TryGetValue(pkg, out hit)) return hit;
                string[] segs = pkg.Split('.');
                // Walks the dot segments right to left. For "Foo.Bar" the first readable one,
                // "Bar", wins: its mapped name if known, else "Bar" itself, shortened.
                for (int i = segs.Length - 1; i >= 0; i--) {
                    string k = segs[i].Trim();
                    if (!Legivel(k)) continue;
                    return CONHECIDOS.TryGetValue(k, out hit) ? hit : Curto(k);
                }
                // If no segment is readable the answer is null; the raw package text is never
                // returned.
                return null;
            }
            // Keeps only the part after the last '\\' or '/'. When neither is present both indexes
            // are -1 and the text stays whole.
            int barra = Math.Max(app.LastIndexOf('\\'), app.LastIndexOf('/'));
            if (barra >= 0) app = app.Substring(barra + 1);
            // The suffix match ignores case: "C:\\Apps\\VLC.EXE" becomes "VLC", which the map
            // turns into "VLC".
            if (app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) app = app.Substring(0, app.Length - 4);
            app = app.Trim();
            if (app.Length == 0) return null;
            if (CONHECIDOS.TryGetValue(app, out hit)) return hit;
            // Tries the prefix before the first '.' or '_', so "spotify.launcher" maps to
            // "Spotify". ponto > 0 avoids looking up an empty prefix.
            int ponto = app.IndexOfAny(new[] { '.', '_' });
            if (ponto > 0 && CONHECIDOS.TryGetValue(app.Substring(0, ponto), out hit)) return hit;
            if (Array.IndexOf(FIREFOX, app.ToLowerInvariant()) >= 0) return "Firefox";
            return Legivel(app) ? Curto(app) : null;
        }

        // O nome de exibição de um aplicativo de pacote pelo WinRT (AppInfo.GetFromAppUserModelId),
        // tudo por reflexão e guardado em cache. Qualquer falha devolve nada.
        private static readonly object trava = new object();
        /// <summary>
        /// Maps each packaged id to its answer, null included, so a failed lookup is not retried
        /// until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<string, string> cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before any reflection happens, so the AppInfo lookup runs once per process. If that
        /// lookup fails, the members stay null and every later call yields null.
        /// </summary>
        private static bool tentou;
        private static MethodInfo deAumid;
        private static PropertyInfo pDisplay, pNome;

        public static string PeloWindows(string aumid) {
            // Returns null at once unless Programa.NoWindows is true or when the id is null or
            // empty.
            if (!Programa.NoWindows || string.IsNullOrEmpty(aumid)) return null;
            if (aumid.IndexOf('!') <= 0) return null;     // sem pacote não tem o que perguntar
            lock (trava) {
                string hit;
                // TryGetValue also succeeds for a cached null, so a known failure is answered from
                // the cache without calling WinRT.
                if (cache.TryGetValue(aumid, out hit)) return hit;
                string nome = null;
                try {
                    if (!tentou) {
                        tentou = true;
                        Type tInfo = WinRT.Tipo("Windows.ApplicationModel.AppInfo",
                            "Windows.ApplicationModel", "Windows");
                        if (tInfo != null) {
                            deAumid = tInfo.GetMethod("GetFromAppUserModelId",
                                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                            pDisplay = tInfo.GetProperty("DisplayInfo", BindingFlags.Instance | BindingFlags.Public);
                            if (pDisplay != null) pNome = pDisplay.PropertyType.GetProperty("DisplayName",
                                BindingFlags.Instance | BindingFlags.Public);
                        }
                    }
                    // All three members must be resolved; otherwise nome stays null and that null
                    // is cached.
                    if (deAumid != null && pDisplay != null && pNome != null) {
                        object info = deAumid.Invoke(null, new object[] { aumid });
                        object disp = info == null ? null : pDisplay.GetValue(info, null);
                        nome = disp == null ? null : pNome.GetValue(disp, null) as string;
                        if (nome != null) {
                            // A display name that is blank after trimming counts as no answer, so
                            // DoPlayer falls back to parsing the id.
                            nome = Curto(nome);
                            if (nome.Length == 0) nome = null;
                        }
                    }
                } catch (Exception) { nome = null; }
                // Past 128 entries the whole cache is dropped instead of evicting single entries;
                // the entry just computed is then stored.
                if (cache.Count > 128) cache.Clear();
                cache[aumid] = nome;
                return nome;
            }
        }

        public static string DoPlayer(string aumid) {
            // The Windows display name takes priority; the parsed guess is used only when it is
            // null.
            return PeloWindows(aumid) ?? PeloAumid(aumid);
        }
    }
}
