using UnityEngine;

namespace QuaveLor.Building
{
    /// <summary>
    /// Hält das von BuildingBatcher zusammengefasste Netz; es wird mit seinem Objekt freigegeben.
    /// </summary>
    public class CombinedMesh : MonoBehaviour
    {
        public Mesh Mesh;

        void OnDestroy()
        {
            if (Mesh != null) Destroy(Mesh);
        }
    }
}
