// Stand-in for the legacy post-processing stack (UnityEngine.PostProcessing): a camera behaviour
// holding a profile whose motion blur model can be switched on and off.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public class PostProcessingProfile
    {
        public MotionBlurModel motionBlur = new MotionBlurModel();
    }

    public class MotionBlurModel
    {
        public bool enabled { get; set; }
    }
}
