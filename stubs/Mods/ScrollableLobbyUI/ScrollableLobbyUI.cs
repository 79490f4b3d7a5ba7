// Stand-in for the lobby mod ScrollableLobbyUI (not the real mod): its loadout grid makes its
// button prefab from a copy of the game's loadout button.
using BepInEx;
using RoR2.UI;
using UnityEngine;

namespace ScrollableLobbyUI
{
    [BepInPlugin("com.KingEnderBrine.ScrollableLobbyUI", "ScrollableLobbyUI", "1.0.0")]
    public partial class ScrollableLobbyUIPlugin : BaseUnityPlugin { }

    public partial class LoadoutSkillGridController : MonoBehaviour
    {
        public GameObject buttonPrefab;
        public void MakeButtonPrefab() { buttonPrefab = Instantiate(LoadoutPanelController.loadoutButtonPrefab); }
    }
}
