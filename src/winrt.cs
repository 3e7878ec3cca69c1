/*
 * Reflection helpers that let Midia and NomesDeApp call WinRT without compile-time references.
 * Tipo finds a type by name in WindowsRuntime assemblies. Prop, Metodo and Chamar look up public
 * members on the given type, then on the object's runtime type, and throw ErroDoHelper when
 * neither has the member. ResultadoDe reads the T of an IAsyncOperation<T>, and Desembrulhar
 * removes the exception layers that reflection and tasks add.
 */
using System;
using System.Reflection;

namespace Prancheta.Notch {
    // Ferramentas para falar com a API WinRT do Windows pela reflexão.
    internal static class WinRT {
        // O tipo pelo nome, procurando nas montagens dadas, na ordem
        public static Type Tipo(string nome, params string[] montagens) {
            // Assemblies are tried in order and the first hit wins; an exception from a name is
            // swallowed so the next one is still tried.
            foreach (string m in montagens) {
                try {
                    Type t = Type.GetType(nome + ", " + m + ", ContentType=WindowsRuntime", false);
                    if (t != null) return t;
                } catch (Exception) { }
            }
            return null;
        }

        public static object Prop(object alvo, Type tipo, string nome) {
            // A null target gives null instead of throwing, so chains like playback info, then
            // Controls, then a flag degrade to null.
            if (alvo == null) return null;
            PropertyInfo pi = tipo == null ? null : tipo.GetProperty(nome, BindingFlags.Instance | BindingFlags.Public);
            if (pi == null) pi = alvo.GetType().GetProperty(nome, BindingFlags.Instance | BindingFlags.Public);
            if (pi == null) throw new ErroDoHelper("Sem a propriedade " + nome + ".");
            return pi.GetValue(alvo, null);
        }

        public static MethodInfo Metodo(object alvo, Type tipo, string nome) {
            // Only parameterless overloads match; the given type is searched for static and
            // instance methods, the runtime type for instance methods only.
            MethodInfo mi = tipo == null ? null : tipo.GetMethod(nome,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (mi == null && alvo != null) mi = alvo.GetType().GetMethod(nome,
                BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (mi == null) throw new ErroDoHelper("Sem o método " + nome + ".");
            return mi;
        }

        public static object Chamar(object alvo, Type tipo, string nome) {
            MethodInfo mi = Metodo(alvo, tipo, nome);
            return mi.Invoke(mi.IsStatic ? null : alvo, null);
        }

        // Qual é o T de um método que devolve IAsyncOperation<T>
        public static Type ResultadoDe(MethodInfo mi) {
            Type rt = mi.ReturnType;
            // The match is by generic type name, so no reference to the WinRT interface is needed.
            if (!rt.IsGenericType || rt.GetGenericArguments().Length != 1 || rt.Name != "IAsyncOperation`1")
                throw new ErroDoHelper(mi.Name + " não devolve IAsyncOperation<T>.");
            return rt.GetGenericArguments()[0];
        }

        // A reflexão envelopa a exceção de dentro nas de fora, e é a de dentro que diz o que houve
        public static Exception Desembrulhar(Exception e) {
            // A TargetInvocationException holding an AggregateException with one inner exception
            // unwraps down to that inner one; an AggregateException with two or more inner
            // exceptions is returned as is.
            for (; ; ) {
                TargetInvocationException t = e as TargetInvocationException;
                if (t != null && t.InnerException != null) { e = t.InnerException; continue; }
                AggregateException a = e as AggregateException;
                if (a != null && a.InnerExceptions.Count == 1) { e = a.InnerExceptions[0]; continue; }
                break;
            }
            return e;
        }
    }
}
