/*
 * Lets a team chest instance report its side, and caches the answer once the ZDO's prefab hash is
 * available.
 */
using UnityEngine;

namespace CaptureTheFlag
{
    /// <summary>
    /// Works out which team a chest instance belongs to from the prefab on its
    /// own ZDO, falling back to the instance's name.
    /// </summary>
    public class TeamChestPiece : MonoBehaviour
    {
        private bool _known;
        private Side _side;

        internal Side Side
        {
            get
            {
                if (_known) return _side;
                var view = GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetPrefab() != 0)
                {
                    // Any prefab other than the blue chest's hash counts as Red.
                    _side = zdo.GetPrefab() == BlueHash ? Side.Blue : Side.Red;
                    _known = true;
                    return _side;
                }
                // No prefab on the ZDO yet, so go by the name the instance keeps.
                if (!name.StartsWith(Ids.BlueChest)) return Side.Red;
                return Side.Blue;
            }
        }

        private static readonly int BlueHash = Ids.BlueChest.GetStableHashCode();
    }
}
