/*
 * Deactivates a GameObject only when it is itself active, so inactive objects get no SetActive
 * call.
 */
using UnityEngine;

namespace GO
{
    public static class GOUtils
    {
        public static void Disable(GameObject gameObject)
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
