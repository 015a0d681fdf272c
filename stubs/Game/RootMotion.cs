// Stand-in for the inverse-kinematics library the game ships (RootMotion.FinalIK; host program, not rebuilt here):
// components with solvers that keep their targets and weights. Only what the player rig (Player.PlayerSyncIK) names.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        public Transform transform { get; set; }
        public float IKRotationWeight { get; set; } = 1f;
    }

    public class IK : MonoBehaviour
    {
        public IKSolver solver { get; } = new();
    }

    public class AimIK : IK { }
    public class LookAtIK : IK { }
    public class LimbIK : IK { }
    public class BipedIK : IK { }
    public class FullBodyBipedIK : IK { }
    public class GrounderBipedIK : MonoBehaviour { }
    public class GrounderFBBIK : MonoBehaviour { }
}
