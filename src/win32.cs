using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Prancheta.Notch
{
    // =====================================================================
    // Chamadas do Win32 (user32, kernel32, dwmapi, shell32), em Unicode
    // =====================================================================

    internal delegate bool EnumProc(IntPtr h, IntPtr l);

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    // Da uniao so o membro de mouse, que e o maior: o tamanho sai o do Windows.
    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT
    {
        public uint type;
        public MOUSEINPUT mi;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    internal static class W
    {
        const string U = "user32.dll", K = "kernel32.dll";
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport(U)] public static extern bool EnumWindows(EnumProc proc, IntPtr l);
        [DllImport(U)] public static extern bool EnumChildWindows(IntPtr pai, EnumProc proc, IntPtr l);
        [DllImport(U)] public static extern bool IsWindow(IntPtr h);
        [DllImport(U)] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport(U)] public static extern bool IsIconic(IntPtr h);
        [DllImport(U)] public static extern bool IsZoomed(IntPtr h);
        [DllImport(U)] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport(U)] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport(U, EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr h, int indice);
        [DllImport(U, EntryPoint = "GetWindowTextLengthW")] public static extern int GetWindowTextLength(IntPtr h);
        [DllImport(U, CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr h, StringBuilder sb, int max);
        [DllImport(U, CharSet = CharSet.Unicode)] static extern int GetClassNameW(IntPtr h, StringBuilder sb, int max);
        [DllImport(U)] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport(U)] public static extern IntPtr GetForegroundWindow();
        [DllImport(U)] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport(U)] public static extern bool AllowSetForegroundWindow(uint pid);
        [DllImport(U)] public static extern bool BringWindowToTop(IntPtr h);
        [DllImport(U)] public static extern IntPtr SetActiveWindow(IntPtr h);
        [DllImport(U)] public static extern void SwitchToThisWindow(IntPtr h, bool altTab);
        [DllImport(U)] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport(U)] public static extern uint SendInput(uint n, INPUT[] entradas, int tamanho);
        [DllImport(U)] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        [DllImport(U)] public static extern bool AttachThreadInput(uint de, uint para, bool ligar);
        [DllImport(U)] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport(U)] public static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport(U, EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO mi);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int atributo, out int valor, int tamanho);
        [DllImport("shell32.dll")] public static extern int SHQueryUserNotificationState(out int estado);
        [DllImport(K)] public static extern uint GetCurrentThreadId();
        [DllImport(K)] static extern IntPtr OpenProcess(uint acesso, bool herda, uint pid);
        [DllImport(K)] static extern bool CloseHandle(IntPtr h);
        [DllImport(K, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(IntPtr hp, int flags, StringBuilder sb, ref int tamanho);
        [DllImport(K, CharSet = CharSet.Unicode)] static extern int GetApplicationUserModelId(IntPtr hp, ref int tamanho, StringBuilder sb);

        public static string Classe(IntPtr h)
        {
            var sb = new StringBuilder(256);
            GetClassNameW(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string Titulo(IntPtr h)
        {
            var sb = new StringBuilder(GetWindowTextLength(h) + 1);
            GetWindowTextW(h, sb, sb.Capacity);
            return sb.ToString();
        }

        // Caminho do exe de um processo; null quando nao da para abri-lo.
        public static string CaminhoDoProcesso(uint pid)
        {
            return DoProcesso(pid, (hp, sb) =>
            {
                int n = sb.Capacity;
                return QueryFullProcessImageNameW(hp, 0, sb, ref n) ? sb.ToString(0, n) : null;
            });
        }

        // O AppUserModelID de um processo de pacote; null nos outros.
        public static string AumidDoProcesso(uint pid)
        {
            return DoProcesso(pid, (hp, sb) =>
            {
                int n = sb.Capacity;
                return GetApplicationUserModelId(hp, ref n, sb) == 0 ? sb.ToString() : null;
            });
        }

        static string DoProcesso(uint pid, Func<IntPtr, StringBuilder, string> ler)
        {
            IntPtr hp = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hp == IntPtr.Zero) return null;
            try { return ler(hp, new StringBuilder(1024)); }
            finally { CloseHandle(hp); }
        }
    }
}
