// placeholder until the issue "Logos: choices, grid, edit panel and placement" replaces it
using System;
using UnityEngine.UIElements;

namespace ManagerSuite;

internal static partial class LogosPainel
{
    private static bool Montar() => throw new NotImplementedException();
    private static void Fixar(VisualElement onde) => throw new NotImplementedException();
    private static void Textos2(Barra b, int i, bool pt) => throw new NotImplementedException();
}
