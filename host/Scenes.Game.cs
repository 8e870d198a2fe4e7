// GameScene and the scenery scene of each shipped map, composed as their scene files would hold them.
namespace Elbevo.Host
{
    public static partial class Scenes
    {
        static void RegisterGame()
        {
        }
    }
}
