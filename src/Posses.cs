/*
 * Keeps a list pairing each root GameObject with the Unity objects registered for it. Guardar adds
 * an object under its root, grouping entries by the root's native pointer. Varrer destroys the
 * objects of every root Unity now reports as destroyed, drops that entry and then always calls
 * Tenis.Varrer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ManagerSuite;

// Meshes and materials the suite creates for a piece, kept by the piece's root object;
//  once the root is destroyed, its leftovers are destroyed too.
internal static class Posses
{
    /// <summary>
    /// Limits the sweep log line to five occurrences so repeated sweeps do not flood the log.
    /// </summary>
    static int avisos;
    static readonly List<(GameObject raiz, List<UnityEngine.Object> objetos)> lista = new();

    internal static void Guardar(GameObject raiz, UnityEngine.Object obj)
    {
        if (raiz == null || obj == null)
        {
            return;
        }
        foreach (var item in lista)
        {
            // Roots are matched by native Pointer, not by wrapper reference; an entry whose root
            // is already destroyed is skipped.
            if (item.raiz != null && item.raiz.Pointer == raiz.Pointer)
            {
                // Registering the same object twice is ignored, so it is destroyed only once.
                if (!item.objetos.Contains(obj))
                {
                    item.objetos.Add(obj);
                }
                return;
            }
        }
        lista.Add((raiz, new List<UnityEngine.Object> { obj }));
    }

    internal static void Varrer()
    {
        int destruidos = 0;
        // Iterates backwards so RemoveAt does not shift entries that have not yet been visited.
        for (int i = lista.Count - 1; i >= 0; i--)
        {
            // Unity's overloaded null check is true once the root is destroyed; live roots keep
            // their objects.
            if (lista[i].raiz != null)
            {
                continue;
            }
            foreach (var obj in lista[i].objetos)
            {
                if (obj != null)
                {
                    UnityEngine.Object.Destroy(obj);
                    destruidos++;
                }
            }
            lista.RemoveAt(i);
        }
        if (destruidos > 0 && avisos++ < 5)
        {
            Plugin.Registro.LogInfo($"posses: {destruidos} malha(s)/material(is) de pecas que sairam destruidos ({lista.Count} peca(s) vivas)");
        }
        Tenis.Varrer();
    }
}
