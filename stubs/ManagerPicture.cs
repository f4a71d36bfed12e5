// Stand-in for FM Manager Photo, another plug-in that serves its own picture for a manager. The
// suite finds its type ManagerPicture.Fotos by reflection and reads the static Configuracoes: the
// appearance configuration of each manager id it was asked a picture for (its pictures are png
// files <plug-ins folder>/FMManagerPhoto/managers/<id>.png, which the suite looks for itself).
using System.Collections.Generic;
using SI.Match;

namespace ManagerPicture
{
    public static class Fotos
    {
        /// <summary>Per manager id, the appearance configuration it was asked a picture for.</summary>
        public static Dictionary<int, DynamicReference> Configuracoes = new();
    }
}
