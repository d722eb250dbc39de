/*
 * Base component for UI controllers, each set up through Initialize.
 */
using UnityEngine;

namespace UI.Widgets
{
    public abstract class UIController : MonoBehaviour
    {
        public abstract void Initialize();
    }
}
