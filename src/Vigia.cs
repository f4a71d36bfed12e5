// placeholder until the issue "Vigia: the per-frame watcher that drives the suite" replaces it
using System;
using FM.Graphics.CharacterBuilder.AppearanceController;
using UnityEngine;

namespace ManagerSuite;

internal class Vigia : MonoBehaviour
{
    public Vigia(IntPtr ptr) : base(ptr) { }

    internal static Vigia Instancia => throw new NotImplementedException();
    internal static AppearanceController UltimoUsuario => throw new NotImplementedException();
    internal static bool CabecaExterna => throw new NotImplementedException();
    internal static bool RostoAtivo => throw new NotImplementedException();
    internal static bool EhDoUsuario(AppearanceController ac, out string motivo) => throw new NotImplementedException();
    internal static void Chutar() => throw new NotImplementedException();
    internal static void EsconderNaTroca(GameObject peca) => throw new NotImplementedException();
    internal void FotoNoConfirm() => throw new NotImplementedException();
    internal bool RetratoVestido(AppearanceController ac) => throw new NotImplementedException();
    internal void VestirRetrato(AppearanceController ac) => throw new NotImplementedException();
    internal void LimparRetrato(AppearanceController ac) => throw new NotImplementedException();
}
