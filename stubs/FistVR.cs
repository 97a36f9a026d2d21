// Stand-in for the game's own types that the plugin reads: the player rig, hands and firearms (FistVR), and the
// optical scope and its cameras (global namespace). Plain data; the host sets it.
using UnityEngine;

namespace FistVR
{
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRMovementManager CurrentMovementManager;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Camera EyeCam;
        public Transform Head, LeftHand, RightHand;
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public Transform Head, LeftHand, RightHand;
        public FVRViveHand[] Hands;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRInteractiveObject CurrentInteractable;
        public Transform Head;
        public FVRMovementManager MovementManager;
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
    }

    public class FVRFireArm : FVRInteractiveObject
    {
        public Transform MuzzlePos;
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRInteractiveObject PrimaryObject;
    }
}

public class PIPScope : MonoBehaviour
{
    public Renderer lensRenderer, biocularSecondaryLensRenderer;
}

public class PIPScope_MainCamera : MonoBehaviour { }

public class PIPScope_Camera : MonoBehaviour { }
