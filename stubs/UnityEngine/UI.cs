// Stand-in for Unity's uGUI (UnityEngine.UI). Three files import the namespace but use none of its
// types (the project's UI is UI Toolkit), so only its base graphic type is here, for the namespace
// to exist.
namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour { }
}
