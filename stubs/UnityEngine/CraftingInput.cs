// Stand-in for Unity's key codes: the keys the game's input (ZInput) is asked about.
namespace UnityEngine
{
    public enum KeyCode { Escape = 27 }
}
