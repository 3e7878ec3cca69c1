// Stand-in de System.Runtime.WindowsRuntime para o helper rodar no Linux sob o Mono. NÃO é a biblioteca
// do .NET: tem só as duas pontes que o Midia procura por reflexão, sobre os tipos do stand-in Windows.
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System {
    public static class WindowsRuntimeSystemExtensions {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) {
            return Task.FromResult(source.GetResults());
        }
    }
}

namespace System.IO {
    public static class WindowsRuntimeStreamExtensions {
        public static Stream AsStreamForRead(this IInputStream fluxo) {
            return fluxo.Conteudo;
        }
    }
}
