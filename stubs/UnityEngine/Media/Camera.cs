// Stands in for UnityEngine.Camera: nothing is rendered; the player's gameplay camera is a
// component whose transform gives the eye position and the look direction.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
    }
}
