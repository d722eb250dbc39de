/*
 * On Awake, compares the screen's width-to-height ratio with each serialized breakpoint, toggles a
 * USS class named after the breakpoint on the UIDocument root, and records the same result in
 * Breakpoints. The check runs once, and Instance points to the most recently awakened component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Libraries.UIToolkit
{
    [RequireComponent(typeof(UIDocument))]
    public class ResponsiveBreakpoints : MonoBehaviour
    {
        [SerializeField] private Breakpoint[] _breakpoints;
        public static ResponsiveBreakpoints Instance { get; private set; }
        public Dictionary<string, bool> Breakpoints { get; private set; } = new();
        public bool IsMobile { get; private set; } = false;
        
        void Awake()
        {
            Instance = this;
            Initialize();
        }
        
        private void Initialize()
        {
            var document = GetComponent<UIDocument>();
            var root = document.rootVisualElement;

            // For example, 1080x1920 gives 0.5625, so a breakpoint with aspectRatio 0.5 is enabled
            // and one with 1.0 is not.
            float currentAspect = (float)Screen.width / Screen.height;
            
            foreach (var breakpoint in _breakpoints)
            {
                root.EnableInClassList(breakpoint.name, currentAspect >= breakpoint.aspectRatio);
            
                // A duplicate name overwrites the earlier result, both here and in the class list,
                // so the last breakpoint with that name wins.
                Breakpoints[breakpoint.name] = (currentAspect >= breakpoint.aspectRatio);

                // Only the breakpoint named "mobile" decides IsMobile.
                if (breakpoint.name == "mobile")
                    IsMobile = currentAspect >= breakpoint.aspectRatio;
            }
        }

        [System.Serializable]
        private struct Breakpoint
        {
            public string name;
            public float aspectRatio;
        }
    }
}
