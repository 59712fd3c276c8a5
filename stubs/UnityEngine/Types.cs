// Stand-in for the Unity engine (UnityEngine.dll): the declarations of the engine's classes and
// structs that the plug-in uses, with their base types. Members live in the other files of this
// folder, each of which extends these partial declarations.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Example")]
[assembly: InternalsVisibleTo("CameraCull.Tests")]
[assembly: InternalsVisibleTo("assembly_valheim")]

namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public sealed partial class GameObject : Object { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { }
    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction { }

    public partial struct Vector2 { }
    public partial struct Vector2Int { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct Ray { }
    public partial class AnimationCurve { }

    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class CharacterController : Collider { }
    public partial class Rigidbody : Component { }
    public partial struct RaycastHit { }

    public partial class Camera : Behaviour { }
    public partial class Light : Behaviour { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class MeshFilter : Component { }
    public partial class LODGroup : Component { }
    public partial class Animator : Behaviour { }
    public sealed partial class Mesh : Object { }
    public partial struct CombineInstance { }
    public partial class Material : Object { }
    public sealed partial class MaterialPropertyBlock { }
    public sealed partial class Shader : Object { }
    public partial class Texture : Object { }
    public sealed partial class Texture2D : Texture { }
    public sealed partial class Sprite : Object { }
    public sealed partial class Font : Object { }
    public sealed partial class Event { }

    public sealed partial class Canvas : Behaviour { }
    public sealed partial class CanvasGroup : Behaviour { }
    public partial struct UIVertex { }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : EventSystems.UIBehaviour { }
    public abstract partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class RawImage : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Selectable : EventSystems.UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class Toggle : Selectable { }
    public partial class Mask : EventSystems.UIBehaviour { }
    public partial class RectMask2D : EventSystems.UIBehaviour { }
    public abstract partial class BaseMeshEffect : EventSystems.UIBehaviour { }
    public partial class Shadow : BaseMeshEffect { }
    public partial class Outline : Shadow { }
    public partial class VertexHelper { }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene { }
}
