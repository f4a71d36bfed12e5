/*
 * Adds MagicaCloth mesh physics to a custom hair mesh and keeps track of the resulting cloths.
 * Modelo loads one game hair that carries a MagicaCloth, once per session, and caches it. Aplicar
 * borrows that hair's simulation parameters. Aplicar skins the vertices to world space, pins the
 * flagged vertices and any vertex close to one of them, attaches the character's colliders and
 * starts the cloth. Every cloth it starts is added to two lists: Passo logs a one-time status
 * report three seconds later, and Empurrar can push all live cloths at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.AssetRegistry.Data;
using MagicaCloth2;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ManagerSuite
{
    internal static class Fisica
    {
        /// <summary>
        /// Read only at the start of Aplicar, so toggling it changes hairs built afterwards and
        /// leaves running cloths untouched.
        /// </summary>
        internal static bool Ligada = true;
        /// <summary>
        /// Pin radius in mesh units: a vertex that is not flagged but lies closer than this to a
        /// flagged vertex is also fixed.
        /// </summary>
        private const float Presa = 0.012f;
        /// <summary>
        /// Cached model hair; null either before the first load or when the search found nothing.
        /// </summary>
        private static GameObject modelo;
        private static MagicaCloth modelClothRef;
        /// <summary>
        /// Set on the first call to Modelo so a failed search is not repeated every time a hair is
        /// applied.
        /// </summary>
        private static bool tentou;

        /// <summary>
        /// Cloths still waiting for their three-second status report, with the realtime clock value
        /// at creation.
        /// </summary>
        private static readonly List<(MagicaCloth cloth, float created)> vivos = new List<(MagicaCloth cloth, float created)>();
        /// <summary>
        /// Every cloth built by Aplicar; destroyed entries compare equal to null under Unity rules
        /// and are pruned before use.
        /// </summary>
        private static readonly List<MagicaCloth> todos = new List<MagicaCloth>();

        /// <summary>
        /// Adds a velocity of 3 along each cloth's own right axis so the hair visibly swings. A
        /// failure on one cloth is logged and the others still get pushed.
        /// </summary>
        internal static void Empurrar()
        {
            todos.RemoveAll(x => x == null);
            foreach (MagicaCloth cloth in todos)
            {
                try
                {
                    cloth.AddForce(cloth.transform.right, 3.0f, ClothForceMode.VelocityAdd);
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogWarning($"fisica: empurrao: {e.Message}");
                }
            }
            Plugin.Registro.LogInfo($"fisica: empurrao em {todos.Count} cabelo(s) (F6)");
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not shift entries that are still unvisited.
        /// Each cloth is reported exactly once, on the first call at least three realtime seconds
        /// after creation.
        /// </summary>
        internal static void Passo()
        {
            for (int i = vivos.Count - 1; i >= 0; i--)
            {
                MagicaCloth cloth = vivos[i].cloth;
                float created = vivos[i].created;
                if (cloth == null)
                {
                    vivos.RemoveAt(i);
                    continue;
                }
                if (Time.realtimeSinceStartup - created < 3.0f)
                {
                    continue;
                }
                // Removed before the report is built, so an exception while logging still drops
                // the entry instead of retrying forever.
                vivos.RemoveAt(i);
                try
                {
                    SkinnedMeshRenderer smr = cloth.GetComponent<SkinnedMeshRenderer>();
                    string viva = "?";
                    try
                    {
                        // The proxy mesh may not exist yet, or the build may have failed; in
                        // either case "?" is logged instead of a count.
                        int count = cloth.Process.ProxyMeshContainer.shareVirtualMesh.VertexCount;
                        viva = count.ToString();
                    }
                    catch
                    {
                    }
                    // The mesh counts as swapped when the renderer's mesh name no longer carries
                    // the prefix given to the custom hair mesh.
                    Plugin.Registro.LogInfo($"fisica: 3 s depois: resultado {cloth.Process.result.Result}, " +
                        $"rodando {cloth.Process.IsRunning()}, pontos na simulacao {viva}, " +
                        $"malha trocada pelo MagicaCloth {(smr != null && smr.sharedMesh != null && !smr.sharedMesh.name.StartsWith("FMManagerSuite_Cabelo") ? "sim" : "nao")} " +
                        $"({smr?.sharedMesh?.name}), timeScale {Time.timeScale:0.00}");
                }
                catch (Exception e)
                {
                    Plugin.Registro.LogInfo($"fisica: 3 s depois: {e.Message}");
                }
            }
        }

        internal static void Alternar()
        {
            Ligada = !Ligada;
            Plugin.Registro.LogInfo($"fisica do cabelo do FC: {(Ligada ? "LIGADA" : "desligada")} (vale ao trocar de cabelo)");
        }

        /// <summary>
        /// Returns the cached model on later calls, even when it is null. Candidates are ordered by
        /// name filter. First come names containing "Long", then "Medium", then "Mid". Last comes
        /// every remaining hair, because the empty filter matches everything. The first one whose
        /// prefab holds a MagicaCloth is kept. The whole search is written to the log as a single
        /// line.
        /// </summary>
        internal static GameObject Modelo()
        {
            if (modelo != null || tentou)
            {
                return modelo;
            }
            tentou = true;
            StringBuilder log = new StringBuilder("fisica: ");
            try
            {
                HairRegistry registro = null;
                foreach (var reg in Resources.FindObjectsOfTypeAll<HairRegistry>())
                {
                    if (reg != null && reg.name == "ManagerMale_HairRegistry")
                    {
                        registro = reg;
                        break;
                    }
                }
                if (registro == null)
                {
                    Plugin.Registro.LogWarning("fisica: registro de cabelos do FM nao encontrado");
                    return null;
                }
                // This local shadows the static field of the same name; inside this method it is
                // the registry's array of hairs.
                Il2CppArrayBase<HeadHairItem> todos = registro.m_headHairs.m_assets;
                var escolhidos = new List<HeadHairItem>();
                foreach (string filtro in new string[] { "Long", "Medium", "Mid", "" })
                {
                    for (int i = 0; i < todos.Length; i++)
                    {
                        HeadHairItem item = todos[i];
                        // Skips bald hair and hairs whose names carry the suite's own prefix, so a
                        // custom hair is never used as its own model.
                        if (item == null || item.m_name == null || item.m_name == "Bald" || item.m_name.StartsWith("FMManagerSuite"))
                        {
                            continue;
                        }
                        // The Contains check keeps a hair matched by "Long" from being added again
                        // by later filters, so it keeps its earliest priority.
                        if (!escolhidos.Contains(item) && (filtro.Length == 0 || item.m_name.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            escolhidos.Add(item);
                        }
                    }
                }
                int tentativas = 0;
                foreach (HeadHairItem item in escolhidos)
                {
                    // At most eight prefabs are loaded, counting ones that come back null or
                    // throw.
                    if (tentativas++ >= 8)
                    {
                        break;
                    }
                    try
                    {
                        // WaitForCompletion blocks the calling thread until the addressable prefab
                        // has loaded.
                        var carga = Addressables.LoadAssetAsync<GameObject>(item.m_assetReference.RuntimeKey);
                        GameObject go = carga.WaitForCompletion();
                        if (go == null)
                        {
                            continue;
                        }
                        // Passing true includes inactive children in the search.
                        MagicaCloth cloth = go.GetComponentInChildren<MagicaCloth>(true);
                        if (cloth == null)
                        {
                            // A prefab that is not kept as the model is released.
                            log.Append($"'{item.m_name}' sem MagicaCloth; ");
                            Addressables.Release(carga);
                            continue;
                        }
                        modelo = go;
                        modelClothRef = cloth;
                        ClothSerializeData dados = cloth.SerializeData;
                        log.Append($"modelo '{item.m_name}' ({go.name}): {dados.clothType}, gravidade {dados.gravity:0.00}, raio de reducao {dados.reductionSetting.simpleDistance:0.000}");
                        break;
                    }
                    catch (Exception e)
                    {
                        log.Append($"'{item.m_name}': {e.Message}; ");
                    }
                }
                if (modelo == null)
                {
                    log.Append("nenhum cabelo do FM com MagicaCloth carregou");
                }
            }
            catch (Exception e)
            {
                log.Append("erro " + e.Message);
            }
            Plugin.Registro.LogInfo(log.ToString());
            return modelo;
        }

        /// <summary>
        /// Returns the first material on the model's renderers, including inactive ones, that
        /// passes the predicate. Returns null when there is no model or nothing matches.
        /// </summary>
        internal static Material MaterialDoModelo(Func<Material, bool> teste)
        {
            GameObject go = Modelo();
            if (go == null)
            {
                return null;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && teste(m))
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// v, pesos and touca are per-vertex arrays of equal length; ossos and bind are parallel
        /// per-bone arrays. Always returns a log line and never throws. Any exception leaves the
        /// hair without physics and is reported in the returned text.
        /// </summary>
        internal static string Aplicar(GameObject dono, SkinnedMeshRenderer smr, Vector3[] v, BoneWeight[] pesos, Transform[] ossos, Matrix4x4[] bind, bool[] touca, Transform raizBoneco)
        {
            if (!Ligada)
            {
                return "fisica: desligada (F7)";
            }
            try
            {
                // Called only for its side effect of filling modelClothRef, which later decides
                // whether parameters are copied.
                Modelo();
                const float vox = 0.03f;
                int n = v.Length;
                Matrix4x4[] mat = new Matrix4x4[ossos.Length];
                for (int b = 0; b < ossos.Length; b++)
                {
                    // Bone matrix times bind pose gives the skinning matrix mapping a bind-pose
                    // vertex to its current world position.
                    mat[b] = ossos[b].localToWorldMatrix * bind[b];
                }
                Vector3[] pos = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    BoneWeight bw = pesos[i];
                    // Standard four-bone linear blend; the result is used only for the selection
                    // positions, while pinning below works on the bind-pose positions in v.
                    pos[i] = mat[bw.boneIndex0].MultiplyPoint3x4(v[i]) * bw.weight0
                           + mat[bw.boneIndex1].MultiplyPoint3x4(v[i]) * bw.weight1
                           + mat[bw.boneIndex2].MultiplyPoint3x4(v[i]) * bw.weight2
                           + mat[bw.boneIndex3].MultiplyPoint3x4(v[i]) * bw.weight3;
                }
                // Packs a cell index into three 21-bit fields after offsetting by 1000000. Cell
                // (0,0,0) becomes 1000000 in each field. Indices from -1000000 up to 1097151 stay
                // inside their field without overlapping.
                long Chave(int x, int y, int z) => ((long)(x + 1000000) << 42) | ((long)(y + 1000000) << 21) | (long)(z + 1000000);
                // Spatial hash of flagged vertices in 0.03-unit cells, so each other vertex checks
                // only nearby candidates.
                var celula = new Dictionary<long, List<int>>();
                for (int i = 0; i < n; i++)
                {
                    if (!touca[i])
                    {
                        continue;
                    }
                    long k = Chave(Rapido.Piso(v[i].x / vox), Rapido.Piso(v[i].y / vox), Rapido.Piso(v[i].z / vox));
                    if (!celula.TryGetValue(k, out List<int> lst))
                    {
                        celula[k] = lst = new List<int>();
                    }
                    lst.Add(i);
                }
                var preso = new bool[n];
                int presos = 0;
                const float raio2 = Presa * Presa;
                for (int i = 0; i < n; i++)
                {
                    if (touca[i])
                    {
                        preso[i] = true;
                        presos++;
                        continue;
                    }
                    Vector3 p = v[i];
                    int cx = Rapido.Piso(p.x / vox), cy = Rapido.Piso(p.y / vox), cz = Rapido.Piso(p.z / vox);
                    // The pin radius of 0.012 is smaller than the 0.03 cell size, so any flagged
                    // vertex within range lies in the 3×3×3 block around the vertex's own cell.
                    // The loop conditions stop the search as soon as a match is found.
                    for (int dx = -1; dx <= 1 && !preso[i]; dx++)
                    {
                        for (int dy = -1; dy <= 1 && !preso[i]; dy++)
                        {
                            for (int dz = -1; dz <= 1 && !preso[i]; dz++)
                            {
                                if (!celula.TryGetValue(Chave(cx + dx, cy + dy, cz + dz), out List<int> lst))
                                {
                                    continue;
                                }
                                foreach (int t in lst)
                                {
                                    Vector3 d = v[t] - p;
                                    if (d.sqrMagnitude < raio2)
                                    {
                                        preso[i] = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (preso[i])
                    {
                        presos++;
                    }
                }
                // With no pinned vertex the cloth would fall away, and with all pinned nothing
                // would move, so no component is added.
                if (presos == 0 || presos == n)
                {
                    return $"fisica: nada a fazer ({presos} de {n} pontos presos)";
                }
                MagicaCloth cloth = dono.AddComponent<MagicaCloth>();
                ClothSerializeData dados = cloth.SerializeData;
                dados.clothType = ClothProcess.ClothType.MeshCloth;
                dados.sourceRenderers.Add(smr);
                // Manual paint mode makes MagicaCloth take the fixed and moving vertices from the
                // selection data assigned below.
                dados.paintMode = ClothSerializeData.PaintMode.Manual;
                string origemParam = "padrao do MagicaCloth";
                // Parameters are copied only from a mesh-type model. Otherwise MagicaCloth's
                // defaults remain. Collider mode and friction are copied individually so the
                // collider list stays empty for this character's own colliders.
                if (modelClothRef != null && modelClothRef.SerializeData.clothType == ClothProcess.ClothType.MeshCloth)
                {
                    ClothSerializeData mf = modelClothRef.SerializeData;
                    dados.updateMode = mf.updateMode;
                    dados.animationPoseRatio = mf.animationPoseRatio;
                    dados.gravity = mf.gravity;
                    dados.gravityDirection = mf.gravityDirection;
                    dados.gravityFalloff = mf.gravityFalloff;
                    dados.damping = mf.damping;
                    dados.radius = mf.radius;
                    dados.inertiaConstraint = mf.inertiaConstraint;
                    dados.tetherConstraint = mf.tetherConstraint;
                    dados.distanceConstraint = mf.distanceConstraint;
                    dados.triangleBendingConstraint = mf.triangleBendingConstraint;
                    dados.angleRestorationConstraint = mf.angleRestorationConstraint;
                    dados.angleLimitConstraint = mf.angleLimitConstraint;
                    dados.motionConstraint = mf.motionConstraint;
                    dados.wind = mf.wind;
                    dados.colliderCollisionConstraint.mode = mf.colliderCollisionConstraint.mode;
                    dados.colliderCollisionConstraint.friction = mf.colliderCollisionConstraint.friction;
                    origemParam = $"do cabelo do FM '{modelClothRef.gameObject.name}' ({mf.clothType})";
                }
                // Reduction distances are always overridden, whatever the model hair specifies.
                dados.reductionSetting.simpleDistance = 0.015f;
                dados.reductionSetting.shapeDistance = 0.02f;
                // Forces point collision when the copied or default mode is None; otherwise the
                // character colliders added below would have no effect.
                if (dados.colliderCollisionConstraint.mode == ColliderCollisionConstraint.Mode.None)
                {
                    dados.colliderCollisionConstraint.mode = ColliderCollisionConstraint.Mode.Point;
                }
                int colisores = 0;
                foreach (ColliderComponent cc in raizBoneco.GetComponentsInChildren<ColliderComponent>(true))
                {
                    if (cc != null)
                    {
                        dados.colliderCollisionConstraint.colliderList.Add(cc);
                        colisores++;
                    }
                }
                var selecao = new SelectionData(n);
                var pos3 = new Il2CppStructArray<Unity.Mathematics.float3>(n);
                var atrs = new Il2CppStructArray<VertexAttribute>(n);
                for (int i = 0; i < n; i++)
                {
                    // Selection positions are stored in the owner's local space, converted from
                    // the skinned world positions.
                    Vector3 q = dono.transform.InverseTransformPoint(pos[i]);
                    pos3[i] = new Unity.Mathematics.float3(q.x, q.y, q.z);
                    atrs[i] = preso[i] ? VertexAttribute.Fixed : VertexAttribute.Move;
                }
                selecao.positions = pos3;
                selecao.attributes = atrs;
                selecao.maxConnectionDistance = 0.03f;
                selecao.userEdit = true;
                cloth.GetSerializeData2().selectionData = selecao;
                // On a failed build the component is destroyed so the hair stays plain rather than
                // carrying a broken cloth.
                if (!cloth.BuildAndRun())
                {
                    UnityEngine.Object.Destroy(cloth);
                    return "fisica: o MagicaCloth recusou montar (cabelo sem fisica)";
                }
                // Registered for both the delayed status report and the push command.
                vivos.Add((cloth, Time.realtimeSinceStartup));
                todos.RemoveAll(x => x == null);
                todos.Add(cloth);
                return $"fisica: MagicaCloth (malha) com parametros {origemParam}; {presos} de {n} pontos presos; {colisores} colisor(es) do boneco; " +
                    $"componente em {dono.transform.position} rot {dono.transform.rotation.eulerAngles} (selecao no espaco local)";
            }
            catch (Exception e)
            {
                return "fisica: ERRO " + e.Message + " (cabelo sem fisica)";
            }
        }
    }
}
