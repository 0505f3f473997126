// Stand-in for Unity's engine: only the MonoBehaviour base that BepInEx plugins derive from.
namespace UnityEngine
{
    public class MonoBehaviour { }
}
