/*
 * Polls from the update loop until a BindingSubsystem exists, then subscribes once to three
 * binding paths: the player's club id, the club name and the manager id. Each subscription goes
 * through a hand-built native Bind call that passes the path as a ReadOnlySpan<char>, and keeps
 * the returned key with its callback. Incoming values are trimmed, empty text becomes null, and
 * the result is logged and forwarded to Saves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Bindable.Mutable;
using SI.Core;
using UnityEngine;

namespace ManagerSuite;

// dado do save: lê Human.Team.UniqueId pelo Bindable do SI.Core e entrega para o Saves.
// o caminho vai ao Bind nativo como ReadOnlySpan<char> montado à mão.
internal static class Clube
{
	/// <summary>
	/// Stays null until the subsystem is found; once it is set, Passo returns at once on every
	/// call.
	/// </summary>
	private static BindingSubsystem? dados;
	private static float proxima;

	internal static string? Id { get; private set; }
	// o nome do clube, para a nota
	internal static string? Nome { get; private set; }

	// chamada do Update; espera o SI.Core inicializar e então pede as chaves uma vez
	internal static void Passo()
	{
		// Throttles attempts: a call at 10.0 s sets proxima to 13.0 s, so calls before then return
		// without trying.
		if (dados is not null || Time.unscaledTime < proxima) return;
		// sem o SI.Core o binding não aparece; nova tentativa depois
		proxima = Time.unscaledTime + 3f;
		try
		{
			var d = GameSubsystems.Get<BindingSubsystem>();
			if (d is null) return;
			dados = d;
			Pedir("Human.Team.UniqueId", v =>
			{
				if (Id != v)
				{
					Id = v;
					Plugin.Registro.LogInfo($"logos: clube do save {v} {Nome}");   // um evento por save
				}
				Saves.Clube(v);                                                             // toda chegada
			});
			Pedir("Human.Team.Name", v => Nome = v);
			Pedir("Human.UniqueId", v => { Plugin.Registro.LogInfo($"saves: treinador do usuario {v ?? "-"}"); Saves.Treinador(v); });
		}
		catch (Exception e)
		{
			Plugin.Registro.LogWarning($"logos: clube do save: {e.Message}");
			// Clearing dados lets a later Passo retry from the start, but only after 30 s instead
			// of 3.
			dados = null;                               // tenta de novo daqui a pouco
			proxima = Time.unscaledTime + 30f;
		}
	}

	// guarda cada inscrição junto com o callback para o coletor não soltá-lo
	private static readonly List<(Bindings.Key no, Bindings.ValueChangedCallback call)> binds = new();

	private static void Pedir(string caminho, Action<string?> fim)
	{
		// o valor chega no callback; texto vazio vira null
		Bindings.ValueChangedCallback callback = new Action<Bindings.Key, TypedValue>((_, valor) =>
		{
			try
			{
				// A value of only spaces trims to empty and reaches fim as null; any exception
				// from conversion or fim is swallowed by the empty catch.
				var texto = valor is null || valor.IsNull ? null : valor.AsString()?.Trim();
				fim(String.IsNullOrEmpty(texto) ? null : texto);
			}
			catch { }
		});
		// dados must already be set, which Passo does before any Pedir call.
		binds.Add((new Bindings.Key(Nativa.Bind(dados!, caminho, callback)), callback));
	}

	private static class Nativa
	{
		private const string MetodoBind = "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0";
		/// <summary>
		/// Resolved on the first Bind and reused afterwards.
		/// </summary>
		private static nint ponteiro;   // Bind(in ReadOnlySpan<char>, object, ValueChangedCallback); lido do campo do Il2CppInterop

		// chama o Bind nativo pelo ponteiro do método, com o caminho montado como ReadOnlySpan<char>
		internal static unsafe ulong Bind(Bindings d, string caminho, Bindings.ValueChangedCallback callback)
		{
			// The unmanaged UTF-16 copy keeps the span's pointer valid during the call and is
			// freed in finally, after Bind returns.
			var uni = Marshal.StringToHGlobalUni(caminho);
			try
			{
				// cabeça de ReadOnlySpan<char>: ponteiro do texto e length
				byte* spanRaw = stackalloc byte[16];
				*(IntPtr*)spanRaw = uni;
				*(int*)(spanRaw + 8) = caminho.Length;
				var baseObj = new Il2CppSystem.Object();
				vivos.Add(baseObj);
				// args após o this: span, Object-base e callback; o retorno é a Key em caixa
				void** args = stackalloc void*[3];
				args[0] = spanRaw;
				args[1] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(baseObj);
				args[2] = (void*)IL2CPP.Il2CppObjectBaseToPtrNotNull(callback);
				if (ponteiro == IntPtr.Zero)
				{
					// A missing field or a zero pointer throws, which Passo catches and turns into
					// a 30 s retry.
					var campo = typeof(Bindings).GetField(MetodoBind, BindingFlags.Static | BindingFlags.NonPublic);
					if (campo is null) throw new MissingFieldException("Bindings", MetodoBind);
					ponteiro = (IntPtr)campo.GetValue(null)!;
					if (ponteiro == IntPtr.Zero) throw new InvalidOperationException($"metodo nativo ausente: {MetodoBind}");
				}
				var excecao = IntPtr.Zero;
				var retorno = IL2CPP.il2cpp_runtime_invoke(ponteiro, IL2CPP.Il2CppObjectBaseToPtrNotNull(d), args, ref excecao);
				Il2CppException.RaiseExceptionIfNecessary(excecao);
				// Reads the boxed Key as a 64-bit value; a null return yields 0.
				return (ulong)(retorno != IntPtr.Zero ? *(long*)IL2CPP.il2cpp_object_unbox(retorno) : 0);
			}
			finally { Marshal.FreeHGlobal(uni); }
		}

		// os objetos ficam aqui para o coletor não libertar os ponteiros passados ao IL2CPP
		private static readonly List<Il2CppSystem.Object> vivos = new();
	}
}
