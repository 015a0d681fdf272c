// Stand-in for the game's CellMenu namespace (host program, not rebuilt here): the main menu's pages as plain
// components; the main menu layer (GlobalB.cs) holds them by page kind.
using UnityEngine;

namespace CellMenu
{
    public class CM_PageBase : MonoBehaviour { }

    public class CM_PageSettings : CM_PageBase { }
}
